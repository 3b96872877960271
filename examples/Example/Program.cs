/*
 * Loads the input PDF and places a redaction over one rectangle on one page, then applies it. It
 * then deduplicates images, merges and trims font subsets while printing the font statistics, and
 * writes a PDF, PNG pages and a TIFF into the output folder.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using GrapeCity.Documents.Pdf;
using GrapeCity.Documents.Pdf.Annotations;

namespace Example
{
	// Redacts an area of a PDF, removes duplicate images, optimizes the fonts, and writes the result as a PDF, PNG pages and one TIFF.
	static class Program
	{
		static int Main(string[] args)
		{
			// Six arguments are required: the input file, the page and the four rectangle values;
			// the output folder is optional.
			if (args.Length < 6)
			{
				Console.WriteLine("usage: Example <input.pdf> <page> <x> <y> <width> <height> [output folder]   (points from the page's top-left corner)");
				return 1;
			}
			var doc = new GcPdfDocument();
			using (var input = File.OpenRead(args[0]))
			{
				doc.Load(input);
			}
			// Parses with the invariant culture so a decimal point reads the same under any
			// locale.
			float Number(int index) => float.Parse(args[index], CultureInfo.InvariantCulture);
			new RedactAnnotation
			{
				// The page argument is one-based, so 1 selects doc.Pages[0].
				Page = doc.Pages[int.Parse(args[1]) - 1],
				Rect = new RectangleF(Number(2), Number(3), Number(4), Number(5)),
				OverlayText = "REDACTED",
				OverlayFillColor = Color.LightGray,
			};
			doc.Redact();
			doc.RemoveDuplicateImages();
			var stats = doc.OptimizeFonts(new OptimizeFontsOptions { MergeSubsets = true, RemoveUnusedGlyphs = true });
			foreach (var font in stats.Fonts)
			{
				Console.WriteLine($"font {font.Name}: {font.Subsets.Count} subset(s), {font.MergeInfos.Count} merged font(s)");
			}
			Console.WriteLine($"{stats.FontReplacements.Count} subset(s) replaced or dropped");
			var output = args.Length > 6 ? args[6] : "output";
			var name = Path.Combine(output, Path.GetFileNameWithoutExtension(args[0]));
			Directory.CreateDirectory(output);
			doc.Save(name + "-redacted.pdf");
			// The {0} placeholder stands for the page in each file name, matching the page<n> in
			// the final message.
			doc.SaveAsPng(name + "-page{0}.png");
			using (var tiff = File.Create(name + ".tiff"))
			{
				doc.SaveAsTiff(tiff, null);
			}
			Console.WriteLine($"wrote {name}-redacted.pdf, {name}-page<n>.png and {name}.tiff");
			return 0;
		}
	}
}
