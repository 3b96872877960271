/*
 * Load copies the input into memory, reads the cross-reference data and builds the page list; if
 * either step fails, it falls back to a full recovery scan. Save first flushes pending page
 * graphics. It then renumbers every object reachable from Root and Info through the writer's queue
 * and writes a classic cross-reference table. The remaining helpers walk the resources of pages,
 * nested forms and annotation appearances to gather fonts and images, visiting each resource
 * dictionary once.
 */
namespace GrapeCity.Documents.Pdf
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using GrapeCity.Documents.Imaging;
	using GrapeCity.Documents.Parsing;
	using GrapeCity.Documents.Pdf.AcroForms;
	using GrapeCity.Documents.Pdf.Annotations;
	using GrapeCity.Documents.Pdf.Graphics;
	using GrapeCity.Documents.Pdf.Graphics.Images;
	using GrapeCity.Documents.Pdf.Localization;
	using GrapeCity.Documents.Pdf.Log;
	using GrapeCity.Documents.Pdf.Spec;
	using Font = GrapeCity.Documents.Pdf.Text.Font;

	public partial class GcPdfDocument
	{
		private delegate void ImageFormatSaver(GcBitmap bitmap, string path);

		/// <summary>
		/// Receives the warnings and errors that the parsers, stream filters and recovery scan write; null writes none.
		/// </summary>
		public static ILogItem ParserLog { get; set; }

		/// <summary>
		/// Replaced on each Load, along with the object cache and wrappers it holds.
		/// </summary>
		internal DocumentContext Core { get; private set; }

		/// <summary>
		/// 1 while Save runs, and reset to 0 in its finally block.
		/// </summary>
		internal int State { get; private set; }

		internal ImageHandlerCollection ImageHandlers { get; }

		/// <summary>
		/// Occurs while the document is saved as images, once a page; set <see cref="SavingDocumentEventArgs.Cancel"/> to stop.
		/// </summary>
		public event EventHandler<SavingDocumentEventArgs> SavingDocument;

		/// <summary>
		/// Creates an empty document; call <see cref="Load"/> to read a PDF into it.
		/// </summary>
		public GcPdfDocument()
		{
			Core = new DocumentContext(this, null);
			ImageHandlers = new ImageHandlerCollection(this);
		}

		/// <summary>
		/// Gets the pages of the document.
		/// </summary>
		public PageCollection Pages => Core.Pages;

		/// <summary>
		/// Gets the interactive form of the document, or null when it has none.
		/// </summary>
		public AcroForm AcroForm => Core.Wrap(Catalog?.Get<IPdfDict>(PdfName.Std.AcroForm, true), () => new AcroForm(this, Catalog.Get<IPdfDict>(PdfName.Std.AcroForm, true)));

		internal IPdfDict Catalog => Core.Trailer?.GetObject(PdfName.Std.Root) as IPdfDict;

		/// <summary>
		/// Loads a PDF from a stream; objects are read as they are used.
		/// </summary>
		public void Load(Stream stream)
		{
			var data = new MemoryStream();
			// Copies from the stream's current position to its end.
			stream.CopyTo(data);
			Core = new DocumentContext(this, data.ToArray());
			bool read = Core.ReadXref();
			// Encrypted files are rejected before any page is built.
			if (read && Core.Trailer.Dict.ContainsKey(PdfName.Std.Encrypt))
			{
				throw new PdfException(Strings.EncryptedDocument);
			}
			// Recovery runs when the cross-reference data cannot be read or the page tree cannot
			// be walked.
			if (!read || !Core.BuildPages())
			{
				Core.Recover();
				Core.BuildPages();
			}
		}

		/// <summary>
		/// Saves the document to a file.
		/// </summary>
		public void Save(string path)
		{
			using (var stream = File.Create(path))
			{
				Save(stream);
			}
		}

		/// <summary>
		/// Saves the document: every object reachable from the catalog, renumbered, with a classic cross-reference table.
		/// </summary>
		public void Save(Stream stream)
		{
			Rasterize();
			State = 1;
			try
			{
				var output = new MemoryStream();
				var writer = new ContentWriter(this, output, null, false) { Numbers = new Dictionary<PdfIndirectObjectBase, int>(ReferenceEqualityComparer.Instance) };
				// The second line is a comment with bytes above 127, marking the file as binary.
				writer.Write("%PDF-1.7\n%\u00E2\u00E3\u00CF\u00D3\n");
				var trailer = new PdfDict();
				foreach (var key in new[] { PdfName.Std.Root, PdfName.Std.Info })
				{
					// Root and Info are kept only when they resolve to indirect objects; Number
					// queues each target for writing.
					if (Core.Trailer.TryGetValue(key, out var value) && ((value as PdfRef)?.Resolve() ?? value) is PdfIndirectObjectBase target)
					{
						trailer[key] = value;
						writer.Number(target);
					}
				}
				var offsets = new List<long>();
				// The loop runs until the queue is empty, so objects queued while bodies are
				// written are also output.
				while (writer.Pending.Count > 0)
				{
					var obj = writer.Pending.Dequeue();
					offsets.Add(output.Position);
					// The object number is the 1-based position in offsets, with generation 0.
					writer.Write($"{offsets.Count} 0 obj\n");
					writer.WriteBody(obj);
					writer.Write("\nendobj\n");
				}
				long xref = output.Position;
				// Entry 0 heads the free list with generation 65535; each entry, CR LF included,
				// is 20 bytes.
				writer.Write($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f\r\n");
				foreach (var offset in offsets)
				{
					writer.Write($"{offset:D10} 00000 n\r\n");
				}
				// Size counts the written objects plus the free entry 0.
				trailer[PdfName.Std.Size] = PdfNumber.GetOrCreate(offsets.Count + 1);
				writer.Write("trailer\n");
				writer.Write(trailer);
				writer.Write($"\nstartxref\n{xref}\n%%EOF\n");
				// The file is built in memory first, so the target stream receives nothing if
				// writing fails.
				output.WriteTo(stream);
			}
			finally
			{
				State = 0;
			}
		}

		/// <summary>
		/// Gets the fonts used by the pages, forms and annotation appearances of the document.
		/// </summary>
		public IList<Font> GetFonts()
		{
			var fonts = new List<Font>();
			// Contains keeps each font once even when several resource dictionaries share it.
			ForEachResources(resources => fonts.AddRange(resources.Fonts.Where(f => !fonts.Contains(f))));
			return fonts;
		}

		internal void Rasterize()
		{
			foreach (var page in Pages)
			{
				page.FlushGraphics();
			}
		}

		internal bool OnSavingDocument(float progress, bool isImage)
		{
			var args = new SavingDocumentEventArgs { Progress = progress };
			SavingDocument?.Invoke(this, args);
			// Returns false when a handler set Cancel.
			return !args.Cancel;
		}

		internal void ForEachResources(Action<PageResources> action)
		{
			// Comparing by reference visits shared resource dictionaries once and ends form
			// cycles.
			var visited = new HashSet<IPdfDict>(ReferenceEqualityComparer.Instance);
			void Visit(PageResources resources)
			{
				if (resources != null && visited.Add(resources.Dict))
				{
					action(resources);
					foreach (var entry in resources.XObjects.Entries)
					{
						Visit((entry.Value as FormXObject)?.GetResources(null));
					}
				}
			}
			foreach (var page in Pages)
			{
				Visit(page.Resources);
				foreach (var annot in page.Annotations)
				{
					annot.ForEachAppearance((name, form) =>
					{
						Visit(form.GetResources(null));
						return true;
					});
				}
			}
		}

		internal void ForEachWidgetXObject(Action<WidgetAnnotation, IPdfDict, PdfName, IXObject> action)
		{
			foreach (var page in Pages)
			{
				foreach (var widget in page.Annotations.OfType<WidgetAnnotation>())
				{
					widget.ForEachXObject((dict, name, xobject) =>
					{
						action(widget, dict, name, xobject);
						return true;
					});
				}
			}
		}

		/// <summary>
		/// Records the glyphs the form draws, resolving names against the page's resources and
		/// starting at depth 0.
		/// </summary>
		private void CollectFormXObjectFonts(FontsUsageStats stats, Page page, PdfName name, FormXObject formXObject) => ContentStreamProcessor.CollectFormResources(formXObject, page.Resources, 0);

		private void FindContainedAndSame(FontsUsageStats.FontSubsetInfo font, FontsUsageStats.FontSubsetInfo other)
		{
			var glyphs = font.Font.GlyphUsage.Glyphs;
			var otherGlyphs = other.Font.GlyphUsage.Glyphs;
			// One font is inside the other when each of its glyph keys appears there with the same
			// glyph id.
			bool inOther = glyphs.All(g => otherGlyphs.TryGetValue(g.Key, out var o) && o.GlyphId == g.Value.GlyphId);
			bool otherIn = otherGlyphs.All(g => glyphs.TryGetValue(g.Key, out var o) && o.GlyphId == g.Value.GlyphId);
			// Equal both ways means Same; otherwise the smaller set is added to the larger one's
			// Contains.
			if (inOther && otherIn)
			{
				font.Same.Add(other);
			}
			else if (inOther)
			{
				other.Contains.Add(font);
			}
			else if (otherIn)
			{
				font.Contains.Add(other);
			}
		}

		private void ApplyFontReplacements(FontsUsageStats stats, PageResources resources)
		{
			var fonts = resources.Dict.Get<IPdfDict>(PdfName.Std.Font, true);
			foreach (var key in fonts?.Dict.Keys.ToList() ?? new List<PdfName>())
			{
				var font = resources.GetFont(key);
				var replacement = stats.FontReplacements.FirstOrDefault(r => r.Item1.Font == font);
				// A replacement whose second item is null removes the key from the font
				// dictionary; any other replacement repoints the key, and fonts without a
				// replacement are left alone.
				if (replacement?.Item2 == null)
				{
					if (replacement != null)
					{
						fonts.Dict.Remove(key);
					}
				}
				else
				{
					fonts.Dict[key] = replacement.Item2.Font.Dict;
				}
			}
		}

		private void CollectImages(ImageGroupCollection images, PageResources resources)
		{
			foreach (var entry in resources.XObjects.Entries.ToList())
			{
				CollectImage(images, null, resources.XObjects.Dict, entry.Key, entry.Value);
			}
		}

		private void CollectImage(ImageGroupCollection images, WidgetAnnotation widget, IPdfDict dict, PdfName name, IXObject xobject)
		{
			if (xobject is PdfImageObjectBase image)
			{
				// AddDuplicate groups the image together with the dictionary and name where it was
				// found.
				AddDuplicate(images.Groups, image, () => new ImageReference(dict, name));
			}
		}
	}
}
