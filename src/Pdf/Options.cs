/*
 * Holds the option and result types for rendering, font optimization and redaction. It also holds
 * internal bookkeeping classes that group images by usage and record where each image is
 * referenced, so a reference can be pointed at another image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using GrapeCity.Documents.Drawing;
using GrapeCity.Documents.Imaging;
using GrapeCity.Documents.Pdf.Annotations;
using GrapeCity.Documents.Pdf.Graphics.Images;
using GrapeCity.Documents.Pdf.Spec;
using GrapeCity.Documents.Pdf.Text;
using GDText = GrapeCity.Documents.Text;

namespace GrapeCity.Documents.Pdf
{
	public delegate void SaveAsImageDelegate(GcBitmap bitmap, int pageIndex, int index);

	public class SavingDocumentEventArgs : EventArgs
	{
		public float Progress { get; set; }

		public bool Cancel { get; set; }
	}

	public class SaveAsImageOptions
	{
		/// <summary>
		/// Each read returns a new instance, so changing it never alters another caller's defaults;
		/// the other Default properties behave the same way.
		/// </summary>
		public static SaveAsImageOptions Default => new SaveAsImageOptions();

		public bool Print { get; set; }

		public bool UseRenderingCache { get; set; } = true;

		public bool UseGlyphBitmapCache { get; set; }

		public bool AllowFontSbits { get; set; }

		public float Zoom { get; set; } = 1;

		public float Resolution { get; set; } = 96;

		public Color BackColor { get; set; } = Color.White;

		public InterpolationMode InterpolationMode { get; set; }

		public bool DrawAnnotations { get; set; } = true;

		public bool DrawFormFields { get; set; } = true;

		public bool IgnoreErrors { get; set; }

		public Func<AnnotationBase, bool> DrawAnnotationFilter { get; set; }

		public CancellationToken CancellationToken { get; set; }
	}

	public class OptimizeFontsOptions
	{
		public static OptimizeFontsOptions Default => new OptimizeFontsOptions();

		public bool MergeSubsets { get; set; }

		public bool RemoveUnusedGlyphs { get; set; }
	}

	public class RedactOptions
	{
		public static RedactOptions Default => new RedactOptions();

		public float Precision { get; set; } = 0.5f;

		public bool IgnoreUnreadableObjects { get; set; } = true;

		public bool CopyImagesOnRedact { get; set; }

		/// <summary>
		/// Redaction renders with its own settings, at 150 rather than the usual 96 resolution.
		/// </summary>
		public SaveAsImageOptions RenderOptions { get; set; } = new SaveAsImageOptions { Resolution = 150 };
	}

	public class FontsUsageStats
	{
		public List<FontInfo> Fonts { get; } = new List<FontInfo>();

		public List<Tuple<FontSubsetInfo, FontSubsetInfo>> FontReplacements { get; } = new List<Tuple<FontSubsetInfo, FontSubsetInfo>>();

		public class FontInfo
		{
			public string Name { get; set; }

			public List<FontSubsetInfo> Subsets { get; } = new List<FontSubsetInfo>();

			public List<MergeInfo> MergeInfos { get; } = new List<MergeInfo>();
		}

		public class FontSubsetInfo
		{
			public string SubsetName { get; set; }

			Text.Font font;

			public Text.Font Font
			{
				get => font;
				// Setting the font also snapshots its glyph count, which is 0 when the font has no
				// recorded usage. Later usage changes are not reflected until the font is set
				// again.
				set
				{
					font = value;
					GlyphCount = value.GlyphUsage?.Glyphs.Count ?? 0;
				}
			}

			public int GlyphCount { get; private set; }

			public List<FontSubsetInfo> Contains { get; } = new List<FontSubsetInfo>();

			public List<FontSubsetInfo> Same { get; } = new List<FontSubsetInfo>();
		}

		public class MergeInfo
		{
			/// <summary>
			/// Raw font data as a byte array, kept alongside the fonts listed in MergedFonts.
			/// </summary>
			public byte[] NewFont { get; set; }

			public List<Text.Font> MergedFonts { get; } = new List<Text.Font>();
		}
	}

	/// <summary>
	/// Collects fonts together with one font file and one loaded native font.
	/// </summary>
	internal class MergedFontGroup
	{
		public FontFile FontFile;
		public GDText.Font NativeFont;
		public readonly List<Text.Font> Fonts = new List<Text.Font>();
	}

	internal class ImageGroupCollection
	{
		/// <summary>
		/// Images are grouped in two levels: each group lists usages, and each usage lists the
		/// references to one image object.
		/// </summary>
		public readonly List<ImageGroup> Groups = new List<ImageGroup>();
	}

	internal class ImageGroup
	{
		public readonly List<ImageUsage> Usages = new List<ImageUsage>();
	}

	internal class ImageUsage
	{
		public readonly PdfImageObjectBase Image;
		public readonly List<ImageReference> References = new List<ImageReference>();

		public ImageUsage(PdfImageObjectBase image)
		{
			Image = image;
		}
	}

	internal class ImageReference
	{
		/// <summary>
		/// Keeps a dictionary and the key under which an image is stored, so Replace can point that
		/// same key at another image object without touching other keys.
		/// </summary>
		readonly IPdfDict dict;
		readonly PdfName name;

		public ImageReference(IPdfDict dict, PdfName name)
		{
			this.dict = dict;
			this.name = name;
		}

		public void Replace(PdfImageObjectBase image) => dict.Set(name, image);
	}
}
