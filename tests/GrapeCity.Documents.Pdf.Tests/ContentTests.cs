/*
 * Checks that page content becomes an operator list that writes back unchanged and reports bounds
 * in device space. Each test loads a one-page 200 by 100 document whose resources use the font,
 * image, form and layer in Objects, then calls Operators at 72 dpi, where one device unit is one
 * point and y runs down from the page top.
 */
using System.Drawing;
using System.Linq;
using GrapeCity.Documents.Pdf;
using GrapeCity.Documents.Pdf.Graphics;
using GrapeCity.Documents.Pdf.Operators;
using GrapeCity.Documents.Pdf.Spec;
using Xunit;
using static GcPdf.Tests.PdfFiles;

namespace GcPdf.Tests
{
	public class ContentTests
	{
		internal const string Resources = "/Font << /F1 5 0 R >> /XObject << /Im1 7 0 R /Fm1 8 0 R >> /Properties << /L1 9 0 R >>";

		/// <summary>
		/// Placed from object 5 on, these match the references in Resources. The widths give A 500
		/// and B 600 per thousand, so at size 10 the glyphs advance 5 and 6, and ascent 800 with
		/// descent -200 makes them 10 high.
		/// </summary>
		internal static readonly string[] Objects =
		{
			"<< /Type /Font /Subtype /TrueType /BaseFont /Test /FirstChar 65 /Widths [500 600] /FontDescriptor 6 0 R >>",
			"<< /Type /FontDescriptor /Ascent 800 /Descent -200 >>",
			Stream("/Type /XObject /Subtype /Image /Width 2 /Height 1 /ColorSpace /DeviceGray /BitsPerComponent 8", "\u0000\u00FF"),
			Stream("/Type /XObject /Subtype /Form /BBox [0 0 10 10] /Matrix [1 0 0 1 5 5] /Resources << /XObject << /Im1 7 0 R >> >>", "0 0 10 10 re f /Im1 Do"),
			"<< /Type /OCG /Name (Layer) >>",
		};

		internal static OperatorList Operators(GcPdfDocument doc, int page = 0)
		{
			var size = doc.Pages[page].GetRenderSize(72, 72);
			return OperatorList.Build(doc.Pages[page], new RectangleF(PointF.Empty, size), 72, 72, false);
		}

		internal static Rectangle Rounded(RectangleF? rect) => Rectangle.Round(rect.Value);

		static Page PageWith(string content, string pageEntries = "") => Load(Page(content, Resources, pageEntries, Objects)).Pages[0];

		[Fact]
		public void OperatorsWrittenBackReadBackTheSame()
		{
			var content = "q 1 0 0 RG 2 w 10 10 m 20 20 l 30 10 40 40 50 10 c h S Q BT /F1 12 Tf 1 0 0 1 5 5 Tm (Hi) Tj [(A) -120 (B)] TJ 2 TL (x) ' 1 2 (y) \" ET /Im1 Do /Fm1 Do\n"
				+ "0 0 1 rg 5 5 10 10 re W n BI /W 2 /H 1 /BPC 8 /CS /G ID \u0000\u00FF EI /OC /L1 BDC 1 g 0 0 5 5 re f EMC";
			var page = PageWith(content);
			var ops = Operators(page.Doc);
			string Written(OperatorList list) => string.Join("|", list.Select(o => Text(ContentWriter.Write(page.Doc, new[] { o }))));
			// Path building operators and BI and ID get no entries of their own: each path is held
			// by its painting operator (S, n, f) and the inline image by EI.
			var names = "q|w|S|Q|BT|Tf|Tm|Tj|TJ|TL|'|\"|ET|Do|Do|rg|n|EI|BDC|g|f|EMC";
			Assert.Equal(names.Replace("q|w", "q|RG|w"), string.Join("|", ops.Select(o => o.Name)));
			var first = Written(ops);
			page.SetContent(ops);
			Assert.Equal(first, Written(Operators(Reload(page.Doc))));
		}

		[Fact]
		public void BoundsAreInDeviceSpaceFromTheTopLeft()
		{
			// On a page 100 high, the rectangle spans y 20..60, so its device top is 40. The cm
			// maps the image's unit square to y 10..35, so its top is 65. Text with baseline 30
			// and ascent 8 has its top at 62.
			var content = "10 20 30 40 re f q 50 0 0 25 100 10 cm /Im1 Do Q BT /F1 10 Tf 20 30 Td (AB) Tj ET";
			var ops = Operators(PageWith(content).Doc);
			Assert.Equal(new Rectangle(10, 40, 30, 40), Rounded(((VisualPathOperator)ops[0]).GetBounds()));
			((ImageXObjectOperator)ops.Single(o => o is ImageXObjectOperator)).GetBoundsEx(out var image);
			Assert.Equal(new Rectangle(100, 65, 50, 25), Rounded(image.ToRect()));
			var text = ops.OfType<ShowTextBase>().Single();
			Assert.Equal(new Rectangle(20, 62, 5, 10), Rounded(text.Glyphs.GetQuad(0).ToRect()));
			Assert.Equal(new Rectangle(25, 62, 6, 10), Rounded(text.Glyphs.GetQuad(1).ToRect()));
			text.GetBoundsEx(out var all);
			Assert.Equal(new Rectangle(20, 62, 11, 10), Rounded(all.Value.ToRect()));
			// Under /Rotate 90 a user point (x, y) lands at device (y, x), so glyph A's box x
			// 20..25, y 28..38 becomes x 28..38, y 20..25.
			var rotated = Operators(PageWith(content, "/Rotate 90").Doc).OfType<ShowTextBase>().Single();
			Assert.Equal(new Rectangle(28, 20, 10, 5), Rounded(rotated.Glyphs.GetQuad(0).ToRect()));
		}

		[Fact]
		public void TextRunsCarryCodesSpacingAndGaps()
		{
			var text = (ShowTextGlyphPositioning)Operators(PageWith("BT /F1 10 Tf 2 Tc [(A) -500 (B)] TJ ET").Doc).Single(o => o is ShowTextGlyphPositioning);
			Assert.Equal(new[] { 65, -1, 66 }, text.Glyphs.Select(r => r.Code?.Value ?? -1));
			Assert.Null(text.Glyphs[1].Code);
			Assert.Equal(0.5f, text.Glyphs[1].Width);
			Assert.Equal(0.2f, text.Glyphs[0].Spacing, 4);
			// B's left edge is 5 for A, plus 2 for Tc, plus 5 for the -500 gap, which gives 12.
			Assert.Equal(12, text.Glyphs.GetQuad(2).ToRect().X, 4);
		}

		[Fact]
		public void InlineImagesAreReadWithAndWithoutFilters()
		{
			var hex = Operators(PageWith("BI /W 2 /H 1 /BPC 8 /CS /G /F /AHx ID 00FF> EI 1 g").Doc);
			// This image's 9 data bytes include E and I, so the parser must count Width x Height x
			// 3 bytes instead of stopping at the first EI.
			var plain = Operators(PageWith("BI /W 3 /H 1 /BPC 8 /CS /RGB ID \u0000EI\u0001\u0002\u0003\u0004\u0005\u0006\u0007\u0008 EI 1 g").Doc);
			Assert.Equal(new byte[] { 0, 255 }, Assert.IsType<InlineImage>(hex[0]).Image.GetBytes());
			Assert.Equal(new byte[] { 0, 69, 73, 1, 2, 3, 4, 5, 6 }, Assert.IsType<InlineImage>(plain[0]).Image.GetBytes().Take(9));
			Assert.Equal("g", hex[1].Name);
			Assert.Equal("g", plain[1].Name);
		}

		[Fact]
		public void HiddenOptionalContentAndFormContent()
		{
			// The layer that /L1 names is listed as OFF in the default configuration, so the
			// operators inside its BDC ... EMC are hidden.
			var doc = Load(Build(new[] { "<< /Type /Catalog /Pages 2 0 R /OCProperties << /OCGs [9 0 R] /D << /OFF [9 0 R] >> >> >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
				$"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] /Resources << {Resources} >> /Contents 4 0 R >>", Stream("", "0 g /OC /L1 BDC 1 g 0 0 5 5 re f EMC q 2 0 0 2 0 0 cm /Fm1 Do Q") }.Concat(Objects).ToArray()));
			var ops = Operators(doc);
			Assert.True(ops.Single(o => o.Name == "f").Hidden);
			Assert.False(ops[0].Hidden);
			var form = ops.OfType<DoFormXObject>().Single();
			Assert.Equal(new[] { "f", "Do" }, form.Operators.Select(o => o.Name));
			form.GetBoundsEx(out var bounds);
			// The form box 0..10 is moved by 5 and scaled by 2, so it covers 10..30 in user space
			// and its device top is 100 - 30 = 70.
			Assert.Equal(new Rectangle(10, 70, 20, 20), Rounded(bounds.ToRect()));
			Assert.Equal(new Rectangle(10, 70, 20, 20), Rounded(((VisualPathOperator)form.Operators[0]).GetBounds()));
		}
	}
}
