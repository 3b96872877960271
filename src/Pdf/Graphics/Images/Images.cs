/*
 * Handles image XObjects in both directions. PdfImage decodes stored samples into a GcBitmap.
 * PdfImageHandler encodes a GcBitmap as an 8-bit DeviceRGB stream with an optional DeviceGray soft
 * mask, and ImageHandlerCollection gives out one handler per bitmap. ImageColorSpace reduces a
 * colour-space object to a component count and an ARGB conversion, following Indexed lookups to
 * their base space. PdfInlineImage holds a BI...EI image from content: it expands the abbreviated
 * keys so PdfImage can decode it, and writes the original short form back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using GrapeCity.Documents.Imaging;
using GrapeCity.Documents.Parsing;
using GrapeCity.Documents.Pdf.Spec;

namespace GrapeCity.Documents.Pdf.Graphics.Images
{
	public abstract class PdfImageObjectBase : PdfStreamObject, IXObject
	{
		protected PdfImageObjectBase(PdfStreamObject source) : base(source)
		{
		}

		public int Width => this.GetInt(PdfName.Std.Width, 0);

		public int Height => this.GetInt(PdfName.Std.Height, 0);

		/// <summary>
		/// Tells whether both images have the same dictionary entries (but /Length) and the same stream bytes.
		/// </summary>
		public bool IsDuplicateOf(PdfImageObjectBase other)
		{
			// One table serves both Synopsis calls and compares by identity, so references match
			// only when they point to the same object instances in the same order of appearance.
			var numbers = new Dictionary<PdfIndirectObjectBase, int>(ReferenceEqualityComparer.Instance);
			byte[] Synopsis(PdfImageObjectBase image)
			{
				var output = new MemoryStream();
				var dict = new PdfDict();
				// Ordinal key sorting makes the comparison independent of insertion order, and
				// /Length is excluded.
				foreach (var entry in image.Dict.Where(e => e.Key != PdfName.Std.Length).OrderBy(e => e.Key.Name, StringComparer.Ordinal))
				{
					dict.Add(entry.Key, entry.Value);
				}
				new ContentWriter(Doc, output, null, false) { Numbers = numbers }.Write(dict);
				return output.ToArray();
			}
			// Compares stream data as stored, so the same pixels under different encodings are not
			// duplicates.
			return Synopsis(this).AsSpan().SequenceEqual(Synopsis(other)) && Data.AsSpan().SequenceEqual(other.Data);
		}
	}

	public class PdfImage : PdfImageObjectBase
	{
		internal PageResources Resources;

		internal PdfImage(PdfStreamObject source) : base(source)
		{
		}

		public GcBitmap GetNativeImage(Color foreColor, Color backColor)
		{
			using (var stream = Decode(out var imageFilter))
			{
				var data = (stream as MemoryStream)?.ToArray();
				// A remaining DCTDecode filter goes to the JPEG loader. Any other remaining
				// filter, or a stream that is not a MemoryStream, throws.
				if (imageFilter == PdfName.Std.DCTDecode)
				{
					return GcBitmap.FromJpeg(data);
				}
				if (imageFilter != null || data == null)
				{
					throw new PdfException("Unsupported image data " + imageFilter);
				}
				// A Decode array that starts with 1 inverts a stencil mask, so sample 0 paints
				// backColor instead of foreColor.
				bool mask = this.GetBool(PdfName.Std.ImageMask, false), inverted = this.GetObject(PdfName.Std.Decode).ToNumbers().FirstOrDefault() == 1;
				var colorSpace = mask ? null : new ImageColorSpace(this.GetObject(PdfName.Std.ColorSpace), Resources);
				// Rows are padded to whole bytes. For example, width 10 in RGB at 8 bits gives 30
				// bytes, and width 10 with one 1-bit component gives (10+7)/8 = 2.
				int bits = mask ? 1 : this.GetInt(PdfName.Std.BitsPerComponent, 8), count = mask ? 1 : colorSpace.ComponentCount, rowBytes = (Width * count * bits + 7) / 8;
				// ComponentCount stays 0 when the colour-space family is not recognized.
				if (count == 0)
				{
					throw new PdfException("Unsupported color space");
				}
				var bitmap = new GcBitmap(Width, Height);
				var samples = new int[count];
				for (int y = 0; y < Height; y++)
				{
					for (int x = 0; x < Width; x++)
					{
						for (int k = 0; k < count; k++)
						{
							// Bit offset of component k of pixel (x,y). For example, with 1-bit
							// gray, rowBytes 2 and pixel (3,1), the bit is 16+3=19, in byte 2.
							int bit = y * rowBytes * 8 + (x * count + k) * bits, index = bit >> 3;
							// Sub-byte samples are read most significant bit first; in the example
							// above, the shift is 8-1-3=4. Samples of 8 bits or more read only the
							// byte at their start, and samples past the data read as 0.
							int v = index >= data.Length ? 0 : bits >= 8 ? data[index] : data[index] >> 8 - bits - (bit & 7) & (1 << bits) - 1;
							// Scales n-bit values to 0–255: a 4-bit 15 becomes 255 and 5 becomes
							// 85. Indexed samples stay raw palette indices.
							samples[k] = bits >= 8 || colorSpace?.IsIndexed == true ? v : v * 255 / ((1 << bits) - 1);
						}
						bitmap[x, y] = mask ? (uint)((samples[0] == 0) != inverted ? foreColor : backColor).ToArgb() : colorSpace.ToArgb(samples);
					}
				}
				return bitmap;
			}
		}
	}

	public class PdfImageHandler : PdfImageObjectBase
	{
		GcBitmap image;

		internal PdfImageHandler(GcPdfDocument doc, GcBitmap bitmap) : base(new PdfStreamObject(new Dictionary<PdfName, IPdfObject>(), null, new byte[0]))
		{
			Doc = doc;
			Image = bitmap;
		}

		public GcBitmap Image
		{
			get => image;
			set
			{
				image = value;
				// Splits each ARGB pixel into three packed RGB bytes and one alpha byte, row by
				// row: i % width is x and i / width is y.
				int width = value.PixelWidth, height = value.PixelHeight;
				var rgb = new byte[width * height * 3];
				var alpha = new byte[width * height];
				for (int i = 0; i < alpha.Length; i++)
				{
					uint p = value[i % width, i / width];
					(rgb[3 * i], rgb[3 * i + 1], rgb[3 * i + 2], alpha[i]) = ((byte)(p >> 16), (byte)(p >> 8), (byte)p, (byte)(p >> 24));
				}
				Dictionary<PdfName, IPdfObject> Header(PdfName colorSpace) => new Dictionary<PdfName, IPdfObject>
				{
					[PdfName.Std.Type] = PdfName.Std.XObject,
					[PdfName.Std.Subtype] = PdfName.Std.Image,
					[PdfName.Std.Width] = PdfNumber.GetOrCreate(width),
					[PdfName.Std.Height] = PdfNumber.GetOrCreate(height),
					[PdfName.Std.ColorSpace] = colorSpace,
					[PdfName.Std.BitsPerComponent] = PdfNumber.GetOrCreate(8),
				};
				foreach (var entry in Header(PdfName.Std.DeviceRGB))
				{
					Dict[entry.Key] = entry.Value;
				}
				SetContent(rgb);
				// Removed first, so replacing the image with a fully opaque one drops the earlier
				// mask.
				Dict.Remove(PdfName.Std.SMask);
				// A soft mask is added only when at least one pixel is not fully opaque.
				if (alpha.Any(a => a != 255))
				{
					Dict[PdfName.Std.SMask] = new PdfStreamObject(Header(PdfName.Std.DeviceGray), null, alpha);
				}
			}
		}

		public GcBitmap ToGcBitmap(out bool created)
		{
			created = false;
			// Returns the held bitmap itself, which is why created is false.
			return image;
		}
	}

	internal class ImageHandlerCollection
	{
		readonly GcPdfDocument doc;
		readonly Dictionary<GcBitmap, PdfImageHandler> handlers = new Dictionary<GcBitmap, PdfImageHandler>();

		internal ImageHandlerCollection(GcPdfDocument doc)
		{
			this.doc = doc;
		}

		/// <summary>
		/// The handler is built and encoded once per bitmap key. Drawing the same bitmap again
		/// reuses it, and later pixel changes are not re-encoded.
		/// </summary>
		internal PdfImageHandler GetImageHandler(GcBitmap bitmap) => handlers.TryGetValue(bitmap, out var handler) ? handler : handlers[bitmap] = new PdfImageHandler(doc, bitmap);
	}

	internal class PdfInlineImage : IPdfObject
	{
		/// <summary>
		/// Pairs each abbreviation with its full key. Only even indexes are abbreviations, so a
		/// full name found at an odd index is kept as is.
		/// </summary>
		static readonly string[] abbreviations = "BPC BitsPerComponent CS ColorSpace D Decode DP DecodeParms F Filter H Height IM ImageMask I Interpolate W Width L Length".Split(' ');
		internal PdfDict Dict;
		internal byte[] Data;
		internal PdfImage Image;

		public PdfObjID ObjID => default;

		internal static PdfInlineImage Create(GcPdfDocument doc, PdfDict dict, Stream input, long length, PageResources resources)
		{
			// A negative length reads nothing, and a short read returns null instead of a partial
			// image.
			var data = new byte[Math.Max(0, length)];
			if (input.ReadAtLeast(data, data.Length, false) < data.Length)
			{
				return null;
			}
			var expanded = new Dictionary<PdfName, IPdfObject>();
			foreach (var entry in dict.Dict)
			{
				int index = Array.IndexOf(abbreviations, entry.Key.Name);
				// For example, /W becomes /Width and /BPC becomes /BitsPerComponent, while unknown
				// keys pass through. If both a short and a full key appear, the later entry wins.
				expanded[index >= 0 && index % 2 == 0 ? PdfName.Get(abbreviations[index + 1]) : entry.Key] = entry.Value;
			}
			// Dict keeps the original short keys for writing back, and the expanded copy backs the
			// decodable PdfImage.
			return new PdfInlineImage { Dict = dict, Data = data, Image = new PdfImage(new PdfStreamObject(expanded, data, null)) { Doc = doc, Resources = resources } };
		}

		/// <summary>
		/// Prefers the abbreviated /CS key over /ColorSpace.
		/// </summary>
		internal static ImageColorSpace GetColorSpace(PdfDict dict, GcPdfDocument doc, PageResources resources) => new ImageColorSpace(dict[PdfName.Std.CS] ?? dict[PdfName.Std.ColorSpace], resources);

		internal void Write(ContentWriter writer)
		{
			writer.Write("BI ");
			foreach (var entry in Dict.Dict)
			{
				// Writes each entry as key, space, value, space, newline.
				writer.WriteOperator(new[] { entry.Key, entry.Value }, "");
			}
			writer.Write("ID ");
			writer.Write(Data);
			// After a simple filter's data a newline is inserted before EI; otherwise EI follows
			// the data directly.
			writer.Write(Image.TryGetNameArray(PdfName.Std.Filter, out var filters, true) && ImageFilters.IsSimpleFilter(filters[0]) ? "\nEI\n" : "EI\n");
		}
	}

	internal class ImageColorSpace
	{
		internal int ComponentCount;
		readonly ImageColorSpace indexedBase;
		readonly byte[] lookup;

		internal ImageColorSpace(IPdfObject colorSpace, PageResources resources)
		{
			var cs = colorSpace?.Deref();
			// A name defined in the resources' ColorSpace dictionary is replaced by its
			// definition. Other names stay as names.
			if (cs is PdfName named && resources?.GetResource(PdfName.Std.ColorSpace, named) is IPdfObject resource)
			{
				cs = resource;
			}
			var array = cs as IPdfArray;
			// The family is the array's first item, or the object itself when it is a name.
			// Unknown families leave ComponentCount at 0.
			switch (((array?.Items[0].Deref() ?? cs) as PdfName)?.Name)
			{
				case "DeviceGray":
				case "G":
				case "CalGray":
				case "Separation":
					ComponentCount = 1;
					break;
				case "DeviceRGB":
				case "RGB":
				case "CalRGB":
					ComponentCount = 3;
					break;
				case "DeviceCMYK":
				case "CMYK":
					ComponentCount = 4;
					break;
				case "ICCBased":
					// ICCBased reads /N from the profile dictionary, defaulting to 3.
					ComponentCount = (array.Items[1].Deref() as IPdfDict).GetInt(PdfName.Std.N, 3);
					break;
				case "Indexed":
				case "I":
					ComponentCount = 1;
					// The Indexed array is [/Indexed base hival lookup], and the table comes from
					// either a string or a stream.
					indexedBase = new ImageColorSpace(array.Items[1], resources);
					var table = array.Items[3].Deref();
					lookup = (table as PdfString)?.Bytes ?? (table as PdfStreamObject)?.GetBytes();
					break;
			}
		}

		internal bool IsIndexed => lookup != null;

		internal uint ToArgb(int[] samples)
		{
			if (IsIndexed)
			{
				// Palette entry i starts at i times the base component count. For example, with an
				// RGB base, index 2 reads table bytes 6–8, and bytes past the table read as 0.
				int start = samples[0] * indexedBase.ComponentCount;
				return indexedBase.ToArgb(Enumerable.Range(start, indexedBase.ComponentCount).Select(i => i < lookup.Length ? lookup[i] : 0).ToArray());
			}
			// CMYK gives each channel (255-c)*(255-k)/255, so C=0, M=255, Y=255, K=0 gives red
			// (255,0,0). Spaces with fewer than three components repeat the first sample as gray,
			// and alpha is always opaque.
			int k = ComponentCount == 4 ? 255 - samples[3] : 255;
			var (r, g, b) = ComponentCount >= 3 ? (samples[0], samples[1], samples[2]) : (samples[0], samples[0], samples[0]);
			return ComponentCount == 4 ? 0xFF000000 | (uint)((255 - r) * k / 255) << 16 | (uint)((255 - g) * k / 255) << 8 | (uint)((255 - b) * k / 255) : 0xFF000000 | (uint)r << 16 | (uint)g << 8 | (uint)b;
		}
	}
}
