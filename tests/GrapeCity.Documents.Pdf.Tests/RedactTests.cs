/*
 * Tests document redaction end to end. Each test builds a small two-page PDF, places red-filled
 * redact areas with Area, calls Redact, and then inspects the result: the parsed operators,
 * images, annotations or content text, reloaded from the saved file where needed. Page one draws
 * text, a blue square, an image, an inline image and a form, and carries a widget whose field is
 * listed in the AcroForm. Page two draws the same image again, so tests can see whether redaction
 * changes a shared resource.
 */
using System;
using System.Drawing;
using System.Linq;
using GrapeCity.Documents.Drawing;
using GrapeCity.Documents.Pdf;
using GrapeCity.Documents.Pdf.Annotations;
using GrapeCity.Documents.Pdf.Graphics;
using GrapeCity.Documents.Pdf.Graphics.Images;
using GrapeCity.Documents.Pdf.Operators;
using GrapeCity.Documents.Pdf.Spec;
using Xunit;
using static GcPdf.Tests.PdfFiles;

namespace GcPdf.Tests
{
	public class RedactTests
	{
		// Text "AB" at (20, 62) device, a blue square at (100, 30), image Im1 at (140, 70) 40x20, an inline image at (20, 80), form Fm1 at (10, 70) 20x20 (device, 72 dpi).
		const string Content = "BT /F1 10 Tf 20 30 Td [(AB)] TJ ET 0 0 1 rg 100 60 10 10 re f q 40 0 0 20 140 10 cm /Im1 Do Q q 20 0 0 10 20 10 cm BI /W 2 /H 1 /BPC 8 /CS /G ID \u0000\u00FF EI Q q 2 0 0 2 0 0 cm /Fm1 Do Q";

		/// <summary>
		/// Pages are 200 by 100 points, so device y is 100 minus PDF y. The widget's Rect [100 60
		/// 110 70] therefore lands on the blue square at device (100, 30). secondPage replaces page
		/// two's content, and pageEntries adds entries to page one's dictionary.
		/// </summary>
		static GcPdfDocument Document(string secondPage = "/Im1 Do", string pageEntries = "") => Load(Build(new[] { "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [13 0 R] >> >>",
			"<< /Type /Pages /Kids [3 0 R 10 0 R] /Count 2 /MediaBox [0 0 200 100] >>", $"<< /Type /Page /Parent 2 0 R /Resources << {ContentTests.Resources} >> /Contents 4 0 R /Annots [12 0 R] {pageEntries} >>",
			Stream("", Content) }.Concat(ContentTests.Objects).Concat(new[] { $"<< /Type /Page /Parent 2 0 R /Resources << {ContentTests.Resources} >> /Contents 11 0 R >>", Stream("", secondPage),
			"<< /Type /Annot /Subtype /Widget /T (field) /Rect [100 60 110 70] >>" }).ToArray()));

		/// <summary>
		/// Callers mostly ignore the result, so Redact must find each area through the page it was
		/// given. The red overlay is what later appears as 1 0 0 rg.
		/// </summary>
		static RedactAnnotation Area(Page page, float x, float y, float width, float height) => new RedactAnnotation { Page = page, Rect = new RectangleF(x, y, width, height), OverlayFillColor = Color.Red };

		/// <summary>
		/// Decodes the image to a bitmap and reads pixel x of its first row.
		/// </summary>
		static uint Pixel(PdfImageObjectBase image, int x) => ((PdfImage)image).GetNativeImage(Color.Black, Color.White)[x, 0];

		[Fact]
		public void RedactRemovesWhatIsUnderTheAreas()
		{
			var doc = Document();
			var page = doc.Pages[0];
			// Covers the start of the text from x 18 to 24; the assertions expect glyph B, at x
			// 25, to survive.
			Area(page, 18, 55, 6, 20);
			// Covers the blue square at (100, 30) and the widget placed on it.
			Area(page, 95, 25, 20, 20);
			// Covers the inline image at (20, 80), which must disappear entirely.
			Area(page, 0, 78, 60, 14);
			// Overlaps only part of form Fm1 at (10, 70).
			Area(page, 15, 65, 10, 10);
			doc.Redact();
			// Checks run on the reloaded file, so they see what was saved rather than in-memory
			// state.
			doc = Reload(doc);
			page = doc.Pages[0];
			var ops = ContentTests.Operators(doc);
			var text = ops.OfType<ShowTextGlyphPositioning>().Single();
			// The removed glyph leaves a slot with no code, read as -1, so B (66) keeps its
			// position instead of shifting left.
			Assert.Equal(new[] { -1, 66 }, text.Glyphs.Select(r => r.Code?.Value ?? -1));
			Assert.Equal(new Rectangle(25, 62, 6, 10), ContentTests.Rounded(text.Glyphs.GetQuad(1).ToRect()));
			Assert.DoesNotContain(ops.OfType<VisualPathOperator>(), p => p.Fills && p.State.FillColor.B == 255 && p.State.FillColor.R == 0);
			Assert.Empty(ops.OfType<InlineImage>());
			// The form drawn under the doubled matrix is picked out by its scale. Redaction must
			// give it a new resource name, and its content reduces to one fill covering the whole
			// 20 by 20 form.
			var form = ops.OfType<DoFormXObject>().Single(f => f.State.Ctm.M11 == 2);
			Assert.NotEqual(PdfName.Get("Fm1"), form.Operands[0]);
			Assert.Equal(new[] { "f" }, form.Operators.Select(o => o.Name));
			Assert.Equal(new Rectangle(10, 70, 20, 20), ContentTests.Rounded(((VisualPathOperator)form.Operators[0]).GetBounds()));
			// Widgets under an area are deleted together with their AcroForm field, and the redact
			// annotations themselves are removed after use.
			Assert.DoesNotContain(page.Annotations, a => a is WidgetAnnotation || a is RedactAnnotation);
			Assert.Empty(doc.AcroForm.Fields);
			Assert.Contains("1 0 0 rg", ContentOf(page));
			// Only the first of the form's two rectangles lies under the area. Its fill must
			// become the no-op path n, while the other keeps f.
			doc = Load(Page("q 2 0 0 2 0 0 cm /Fm1 Do Q", "/XObject << /Fm1 5 0 R >>", "", Stream("/Type /XObject /Subtype /Form /BBox [0 0 100 50]", "10 10 5 5 re f 50 20 5 5 re f")));
			Area(doc.Pages[0], 15, 65, 20, 20);
			doc.Redact();
			Assert.Equal(new[] { "n", "f" }, ContentTests.Operators(Reload(doc)).OfType<DoFormXObject>().Single().Operators.Select(o => o.Name));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void ImagesArePaintedUnderTheArea(bool copy)
		{
			var doc = Document();
			var image = (PdfImageObjectBase)doc.Pages[0].Resources.XObjects.Get(PdfName.Get("Im1"));
			// Im1 is 2 pixels wide and drawn 40 wide at x 140, so pixel 0 spans 140 to 160 and
			// pixel 1 spans 160 to 180. The area starts at x 160 and covers only pixel 1, which
			// takes the lime overlay while pixel 0 stays black within a small tolerance.
			Area(doc.Pages[0], 160, 60, 30, 40).OverlayFillColor = Color.Lime;
			doc.Redact(new RedactOptions { CopyImagesOnRedact = copy });
			doc = Reload(doc);
			var redacted = ContentTests.Operators(doc).OfType<ImageXObjectOperator>().Single().Image;
			Assert.InRange(Pixel(redacted, 0), 0xFF000000, 0xFF000202);
			Assert.Equal(0xFF00FF00, Pixel(redacted, 1));
			// Page two draws the same Im1. Without CopyImagesOnRedact the shared image is
			// repainted, so it turns lime there too. With copying, page one gets its own image and
			// page two keeps white.
			var other = ContentTests.Operators(doc, 1).OfType<ImageXObjectOperator>().Single().Image;
			Assert.Equal(copy ? 0xFFFFFFFF : 0xFF00FF00, Pixel(other, 1));
		}

		[Fact]
		public void OverlaysAreDrawn()
		{
			var doc = Document();
			var page = doc.Pages[0];
			// Centered overlay text must be drawn exactly once.
			var centered = Area(page, 10, 10, 100, 20);
			centered.OverlayText = "Secret";
			centered.Justification = VariableTextJustification.Centered;
			// With OverlayTextRepeat the text is tiled across the 100 by 20 area, so X must appear
			// at least five times.
			var repeated = Area(page, 10, 40, 100, 20);
			repeated.OverlayText = "X";
			repeated.OverlayTextRepeat = true;
			// The DA string sets the overlay font and a blue text color; the content must show 0 0
			// 1 rg followed by a y-flipping matrix.
			repeated.Dict.Set(PdfName.Std.DA, new PdfString("/Helv 10 Tf 0 0 1 rg"));
			var appearance = Area(page, 150, 5, 10, 10);
			appearance.OverlayAppearanceStream = (FormXObject)doc.Pages[0].Resources.XObjects.Get(PdfName.Get("Fm1"));
			var image = ((PdfImage)page.Resources.XObjects.Get(PdfName.Get("Im1"))).GetNativeImage(Color.Black, Color.White);
			// Draws a half-opaque image clipped to (5, 5, 10, 10), overlapping the centered area.
			// The clip ending at 5 15 and the gs state after it must survive redaction.
			page.Graphics.DrawImage(image, new RectangleF(0, 0, 20, 20), new RectangleF(5, 5, 10, 10), ImageAlign.StretchImage, 0.5f);
			doc.Redact();
			var content = ContentOf(Reload(doc).Pages[0]);
			Assert.Contains("5 15 l\nW n\nq /GS1 gs", content);
			Assert.Single(content.Split("(Secret) Tj").Skip(1));
			Assert.True(content.Split("(X) Tj").Length > 5);
			Assert.Contains("0 0 1 rg 1 0 0 -1", content);
			// The appearance stream is drawn for the third area after the text overlays.
			Assert.Contains("/Fm1 Do", content.Substring(content.IndexOf("(Secret)")));
		}

		[Fact]
		public void TilingPatternPagesAreRasterized()
		{
			// A fill with a tiling pattern forces rasterizing, so the page becomes one image and
			// no pattern fill remains.
			var doc = Document("/Im1 Do", "");
			doc.Pages[0].ContentStreams[0].SetContent(Bytes("/Pattern cs /P1 scn 0 0 200 100 re f"));
			doc.Pages[0].Resources.Dict.Set(PdfName.Std.Pattern, Parse("<< /P1 << /PatternType 1 >> >>"));
			Area(doc.Pages[0], 10, 10, 20, 20);
			doc.Redact();
			var ops = ContentTests.Operators(Reload(doc));
			var image = ops.OfType<ImageXObjectOperator>().Single();
			Assert.DoesNotContain(ops, o => o.Name == "f" && ((VisualPathOperator)o).IsTilePatternUsed);
			var bitmap = ((PdfImage)image.Image).GetNativeImage(Color.Black, Color.White);
			// The page is 417 pixels wide for 200 points, about 2.085 per point. Pixel (40, 40)
			// maps back to about (19, 19), inside the area (10, 10, 20, 20), so it shows the
			// burnt-in red overlay.
			Assert.Equal((417, 208), (bitmap.Width, bitmap.Height));
			Assert.Equal(0xFFFF0000, bitmap[40, 40]);
		}

		[Fact]
		public void RedactChecksItsAnnotations()
		{
			var doc = Document();
			// An area whose page belongs to another document must be rejected.
			var foreign = Area(Document().Pages[0], 0, 0, 10, 10);
			Assert.Throws<Exception>(() => doc.Redact(foreign));
			// With no redact areas, Redact must leave the saved bytes unchanged.
			var before = Save(doc);
			doc.Redact();
			Assert.Equal(before, Save(doc));
		}
	}
}
