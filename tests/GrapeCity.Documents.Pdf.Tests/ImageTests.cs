/*
 * Tests image handling: removing duplicate image XObjects across page and form resources, the rule
 * for what counts as a duplicate, decoding image data to pixels, and writing bitmaps through the
 * document's image handlers. Pixels lists a bitmap row by row as ARGB values, so expected arrays
 * read left to right, then top to bottom.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using GrapeCity.Documents.Imaging;
using GrapeCity.Documents.Pdf;
using GrapeCity.Documents.Pdf.Graphics.Images;
using GrapeCity.Documents.Pdf.Spec;
using Xunit;
using static GcPdf.Tests.PdfFiles;

namespace GcPdf.Tests
{
	public class ImageTests
	{
		const string Gray = "/Type /XObject /Subtype /Image /Width 2 /Height 1 /ColorSpace /DeviceGray /BitsPerComponent 8";

		static PdfImage Image(string dict, byte[] data) => new PdfImage(new PdfStreamObject(((PdfDict)Parse("<<" + dict + ">>")).Dict, data, null));

		static uint[] Pixels(GcBitmap bitmap) => Enumerable.Range(0, bitmap.Width * bitmap.Height).Select(i => bitmap[i % bitmap.Width, i / bitmap.Width]).ToArray();

		[Fact]
		public void RemoveDuplicateImagesKeepsOneOfEachCopy()
		{
			// Images 7 and 8 match and image 9 differs. Form 10, the widget's appearance, also
			// uses 8 and 9, so the replacement must reach form resources as well.
			var doc = Load(Build("<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 /MediaBox [0 0 100 100] >>",
				"<< /Type /Page /Parent 2 0 R /Contents 5 0 R /Resources << /XObject << /A 7 0 R >> >> >>",
				"<< /Type /Page /Parent 2 0 R /Contents 6 0 R /Resources << /XObject << /B 8 0 R /C 9 0 R >> >> /Annots [11 0 R] >>",
				Stream("", "/A Do"), Stream("", "/B Do /C Do"), Stream(Gray, "\u0000\u00FF"), Stream(Gray, "\u0000\u00FF"), Stream(Gray, "\u00FF\u0000"),
				Stream("/Type /XObject /Subtype /Form /BBox [0 0 1 1] /Resources << /XObject << /W 8 0 R /V 9 0 R >> >>", "/W Do /V Do"),
				"<< /Type /Annot /Subtype /Widget /Rect [0 0 10 10] /AP << /N 10 0 R >> >>"));
			IPdfObject Use(int page, string name) => doc.Pages[page].Resources.XObjects.Get(PdfName.Get(name)) as IPdfObject;
			var form = doc.Pages[1].Annotations[0].Dict.Get<IPdfDict>(PdfName.Std.AP, true).GetObject(PdfName.Std.N) as GrapeCity.Documents.Pdf.Graphics.FormXObject;
			var third = Use(1, "C");
			Assert.NotSame(Use(0, "A"), Use(1, "B"));
			doc.RemoveDuplicateImages();
			Assert.Same(Use(1, "B"), Use(0, "A"));
			Assert.Same(Use(1, "B"), form.GetResources(null).XObjects.Get(PdfName.Get("W")));
			Assert.Same(third, Use(1, "C"));
			Assert.Same(third, form.GetResources(null).XObjects.Get(PdfName.Get("V")));
			// Two image objects remain after saving: one of the identical pair and the distinct
			// one.
			Assert.Equal(2, Text(Save(doc)).Split("/Subtype /Image").Length - 1);
		}

		[Fact]
		public void DuplicatesNeedTheSameEntriesAndBytes()
		{
			var data = new byte[] { 0, 255 };
			// A different /Length does not stop a match, but another extra entry such as
			// /Interpolate does.
			Assert.True(Image(Gray, data).IsDuplicateOf(Image(Gray + " /Length 2", data)));
			Assert.False(Image(Gray, data).IsDuplicateOf(Image(Gray + " /Interpolate true", data)));
			Assert.False(Image(Gray, data).IsDuplicateOf(Image(Gray, new byte[] { 0, 254 })));
		}

		[Fact]
		public void NativeImagesDecodeTheirColorSpaces()
		{
			Assert.Equal(new[] { 0xFF000000, 0xFFFFFFFF }, Pixels(Image(Gray, new byte[] { 0, 255 }).GetNativeImage(Color.Black, Color.White)));
			Assert.Equal(new[] { 0xFFFF0000, 0xFF00FF00 }, Pixels(Image("/Width 2 /Height 1 /ColorSpace /DeviceRGB /BitsPerComponent 8", new byte[] { 255, 0, 0, 0, 255, 0 }).GetNativeImage(Color.Black, Color.White)));
			// Three 4-bit indices fill one and a half bytes, so the row pads to two bytes. The
			// nibbles 1, 0, 1 then pick palette entries 1, 0, 1.
			Assert.Equal(new[] { 0xFF00FF00, 0xFFFF0000, 0xFF00FF00 }, Pixels(Image("/Width 3 /Height 1 /ColorSpace [/Indexed /DeviceRGB 1 <FF000000FF00>] /BitsPerComponent 4", new byte[] { 0x10, 0x10 }).GetNativeImage(Color.Black, Color.White)));
			// In an image mask, 0 bits paint in the first color and 1 bits take the second, so
			// 0x0F gives four blue pixels and four transparent ones.
			var mask = Pixels(Image("/Width 8 /Height 1 /ImageMask true", new byte[] { 0x0F }).GetNativeImage(Color.Blue, Color.Transparent));
			Assert.Equal(Enumerable.Repeat(0xFF0000FFu, 4).Concat(Enumerable.Repeat(0u, 4)), mask);
			var path = Path.GetTempFileName();
			using (var red = new GcBitmap(8, 8))
			{
				using (var g = red.CreateGraphics(Color.Red))
				{
				}
				red.SaveAsJpeg(path);
			}
			var jpeg = Image("/Width 8 /Height 8 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode", File.ReadAllBytes(path)).GetNativeImage(Color.Black, Color.White);
			// JPEG is lossy, so each pixel only has to be close to red.
			Assert.All(Pixels(jpeg), p => Assert.True((p >> 16 & 255) > 240 && (p >> 8 & 255) < 16 && (p & 255) < 16));
		}

		[Fact]
		public void ImageHandlersSaveTheirPixels()
		{
			var doc = Load(Page(""));
			var bitmap = new GcBitmap(2, 2);
			var pixels = new[] { 0xFFFF0000, 0xFF00FF00, 0xFF0000FF, 0xFF808080 };
			for (int i = 0; i < 4; i++)
			{
				bitmap[i % 2, i / 2] = pixels[i];
			}
			var handler = doc.ImageHandlers.GetImageHandler(bitmap);
			// The same bitmap returns the same handler.
			Assert.Same(handler, doc.ImageHandlers.GetImageHandler(bitmap));
			var name = doc.Pages[0].Resources.AddXObject(handler);
			var loaded = (PdfImage)Reload(doc).Pages[0].Resources.XObjects.Get(name);
			Assert.Equal(pixels, Pixels(loaded.GetNativeImage(Color.Black, Color.White)));
			bitmap[0, 0] = 0x80FF0000;
			handler.Image = bitmap;
			// Once a pixel is partly transparent, the handler writes an /SMask stream for the
			// alpha.
			Assert.IsType<PdfStreamObject>(handler.Dict[PdfName.Std.SMask]);
		}
	}
}
