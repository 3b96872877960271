/*
 * Tests rendering PDF pages to raster output. A shared two-page document is saved through the PNG,
 * JPEG, BMP, GIF and TIFF exporters and through SaveAsImage callbacks. The output is decoded with
 * SkiaSharp or LibTiff to check sizes, pixel colors, page ranges, cancellation and annotation
 * filtering. Pages are 200 by 100 points, so the pixel positions below are PDF coordinates with y
 * flipped and scaled by the resolution.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BitMiracle.LibTiff.Classic;
using GrapeCity.Documents.Common;
using GrapeCity.Documents.Imaging;
using GrapeCity.Documents.Pdf;
using SkiaSharp;
using Xunit;
using static GcPdf.Tests.PdfFiles;

namespace GcPdf.Tests
{
	public class RenderTests
	{
		/// <summary>
		/// Places the red rectangle at device x 10 to 60, y 60 to 90, and Im1 at x 100 to 140, y 20
		/// to 40. The text HH has its baseline at device y 30.
		/// </summary>
		const string Drawing = "1 0 0 rg 10 10 50 30 re f q 40 0 0 20 100 60 cm /Im1 Do Q 0 g BT /F1 20 Tf 10 70 Td (HH) Tj ET";

		// Two pages with a red rectangle, a black and gray image and text; the second page also has a blue square in a hidden layer.
		static GcPdfDocument Document() => Load(Build(new[] { "<< /Type /Catalog /Pages 2 0 R /OCProperties << /OCGs [9 0 R] /D << /OFF [9 0 R] >> >> >>",
			"<< /Type /Pages /Kids [3 0 R 10 0 R] /Count 2 /MediaBox [0 0 200 100] >>", $"<< /Type /Page /Parent 2 0 R /Resources << {ContentTests.Resources} >> /Contents 4 0 R >>",
			Stream("", Drawing), ContentTests.Objects[0], ContentTests.Objects[1],
			Stream("/Type /XObject /Subtype /Image /Width 2 /Height 1 /ColorSpace /DeviceGray /BitsPerComponent 8", "\u0000\u0080"), ContentTests.Objects[3], ContentTests.Objects[4],
			$"<< /Type /Page /Parent 2 0 R /Resources << {ContentTests.Resources} >> /Contents 11 0 R >>", Stream("", Drawing + " /OC /L1 BDC 0 0 1 rg 150 10 30 30 re f EMC") }));

		static string Folder()
		{
			// A fresh folder for each call keeps directory listings limited to the files the test
			// writes.
			var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(folder);
			return folder;
		}

		[Fact]
		public void SaveAsPngDrawsEachPage()
		{
			var folder = Folder();
			// At 144 dpi each point is 2 pixels, giving a 400 by 200 image; {0} takes the 1-based
			// page number.
			Document().SaveAsPng(Path.Combine(folder, "page{0}.png"), null, new SaveAsImageOptions { Resolution = 144 });
			Assert.Equal(new[] { "page1.png", "page2.png" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
			using (var page = SKBitmap.Decode(Path.Combine(folder, "page2.png")))
			{
				Assert.Equal((400, 200), (page.Width, page.Height));
				// (70, 150) is (35, 75) on the page, inside the red rectangle. (220, 60) and (260,
				// 60) fall on the black and the 0x80 gray image pixels. (330, 150) lies in the
				// hidden blue square and must stay white. A dark pixel somewhere in x 20 to 79, y
				// 30 to 59 shows that HH was drawn.
				Assert.Equal(SKColors.Red, page.GetPixel(70, 150));
				Assert.True(page.GetPixel(220, 60).Red < 30);
				Assert.InRange(page.GetPixel(260, 60).Red, 100, 156);
				Assert.Equal(SKColors.White, page.GetPixel(330, 150));
				Assert.Contains(Enumerable.Range(20, 60).SelectMany(x => Enumerable.Range(30, 30).Select(y => page.GetPixel(x, y))), p => p.Red < 80);
			}
		}

		[Fact]
		public void OtherFormatsRangesAndCancellation()
		{
			var folder = Folder();
			var doc = Document();
			string Start(string name) => Convert.ToHexString(File.ReadAllBytes(Path.Combine(folder, name)).Take(2).ToArray());
			// Only page 2 is written as JPEG and only page 1 as BMP; the GIF export has no range
			// and writes both pages.
			doc.SaveAsJpeg(Path.Combine(folder, "a{0}.jpg"), new OutputRange(2, 2));
			doc.SaveAsBmp(Path.Combine(folder, "a{0}.bmp"), new OutputRange(1, 1), new SaveAsImageOptions { Zoom = 0.5f });
			doc.SaveAsGif(Path.Combine(folder, "a{0}.gif"));
			Assert.Equal(new[] { "a1.bmp", "a1.gif", "a2.gif", "a2.jpg" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
			// The first two bytes are the standard JPEG, BMP and GIF signatures.
			Assert.Equal(("FFD8", "424D", "4749"), (Start("a2.jpg"), Start("a1.bmp"), Start("a1.gif")));
			using (var bmp = SKBitmap.Decode(Path.Combine(folder, "a1.bmp")))
			{
				// 133 by 67 is 200 by 100 points times 96/72 times the 0.5 zoom, rounded. The TIFF
				// width of 267 below fits the same ratio without zoom.
				Assert.Equal((133, 67), (bmp.Width, bmp.Height));
			}
			int saved = 0;
			// A token that is already canceled stops before any page reaches the callback.
			doc.SaveAsImage(null, new SaveAsImageOptions { CancellationToken = new CancellationToken(true) }, (bitmap, page, index) => saved++);
			Assert.Equal(0, saved);
			// Cancelling once progress reaches one half stops after the first of the two pages, so
			// the count rises from 0 to 1.
			doc.SavingDocument += (sender, e) => e.Cancel = e.Progress >= 0.5f;
			doc.SaveAsImage(null, null, (bitmap, page, index) => saved++);
			Assert.Equal(1, saved);
		}

		[Fact]
		public void AnnotationAppearancesFillTheirRectUnlessFiltered()
		{
			// The appearance's BBox is rotated by its Matrix and then fitted onto the 40 by 20
			// Rect, so the red fill should cover the whole annotation rectangle.
			var doc = Load(Page("", "", "/Annots [5 0 R]", "<< /Type /Annot /Subtype /Square /Rect [100 10 140 30] /AP << /N 6 0 R >> >>",
				Stream("/Type /XObject /Subtype /Form /BBox [0 0 10 10] /Matrix [0 1 -1 0 0 0]", "1 0 0 rg 0 0 10 10 re f")));
			uint Pixel(SaveAsImageOptions options)
			{
				uint pixel = 0;
				// Samples pixel (120, 80), a point inside the annotation rectangle.
				doc.SaveAsImage(null, options, (bitmap, page, index) => pixel = bitmap[120, 80]);
				return pixel;
			}
			Assert.Equal(0xFFFF0000, Pixel(new SaveAsImageOptions { Resolution = 72 }));
			// A filter that rejects every annotation leaves that pixel white.
			Assert.Equal(0xFFFFFFFF, Pixel(new SaveAsImageOptions { Resolution = 72, DrawAnnotationFilter = a => false }));
		}

		[Fact]
		public void SaveAsTiffWritesOneFrameAPage()
		{
			// Default frame settings must give 8-bit deflate frames, and CCITT Group 4 must give
			// 1-bit frames.
			foreach (var (settings, compression, bits) in new[] { (null, Compression.ADOBE_DEFLATE, 8), (new TiffFrameSettings { Compression = TiffCompression.CcittFax4 }, Compression.CCITTFAX4, 1) })
			{
				var output = new MemoryStream();
				Document().SaveAsTiff(output, null, null, null, settings);
				using (var tiff = Tiff.ClientOpen("tiff", "r", new MemoryStream(output.ToArray()), new TiffStream()))
				{
					// Expects one TIFF directory per page.
					Assert.Equal(2, tiff.NumberOfDirectories());
					Assert.Equal(compression, (Compression)tiff.GetField(TiffTag.COMPRESSION)[0].ToInt());
					Assert.Equal(bits, tiff.GetField(TiffTag.BITSPERSAMPLE)[0].ToInt());
					Assert.Equal(267, tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt());
				}
			}
		}
	}
}
