/*
 * Tests loading, saving and editing whole documents built by PdfFiles. The cases cover stream
 * filters, both cross-reference forms, recovery from broken offsets or a cut-off file, encryption,
 * and round trips of content, redact annotations and form fields. AssertTwoPages holds the checks
 * shared by the load paths, so each variant of TwoPages must keep its page sizes, inherited
 * resources and content.
 */
using System;
using System.Drawing;
using System.Linq;
using GrapeCity.Documents.Drawing;
using GrapeCity.Documents.Pdf;
using GrapeCity.Documents.Pdf.Annotations;
using GrapeCity.Documents.Pdf.Spec;
using Xunit;
using static GcPdf.Tests.PdfFiles;

namespace GcPdf.Tests
{
	public class DocumentTests
	{
		const string Content = "0 0 m 10 10 l S";

		static string Decoded(string dict, string data)
		{
			var doc = Load(Build("<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>", "<< /Type /Page /Parent 2 0 R /Contents 4 0 R >>", Stream(dict, data)));
			// The page's stream ends each content stream with a newline, as AssertTwoPages
			// expects, so that newline is trimmed before comparing.
			return ContentOf(doc.Pages[0]).TrimEnd('\n');
		}

		[Fact]
		public void FiltersDecodeTheirEncodings()
		{
			Assert.Equal(Content, Decoded("/Filter /FlateDecode", Flate(Content)));
			Assert.Equal("abcxxxx", Decoded("/Filter /RunLengthDecode", "\u0002abc\u00FDx\u0080"));
			Assert.Equal("Man is dMan", Decoded("/Filter /ASCII85Decode", "9jqo^Blb D-9jqo~>"));
			Assert.Equal("Hello@", Decoded("/Filter /ASCIIHexDecode", "48656c 6C6f4>"));
			Assert.Equal("-----A---B", Decoded("/Filter /LZWDecode", "\x80\x0B\x60\x50\x22\x0C\x0C\x85\x01"));
			var hex = Convert.ToHexString(Bytes(Flate(Content)));
			// Filters in an array apply in order: the hex text decodes to the deflated bytes,
			// which are then inflated.
			Assert.Equal(Content, Decoded("/Filter [/ASCIIHexDecode /FlateDecode]", hex + ">"));
			// With /Columns 3, each of the four rows is a predictor byte plus three data bytes, so
			// 16 encoded bytes decode to 12.
			var rows = Text(new byte[] { 0, 1, 2, 3, 2, 1, 1, 1, 1, 5, 1, 1, 4, 1, 1, 1 });
			Assert.Equal(Text(new byte[] { 1, 2, 3, 2, 3, 4, 5, 6, 7, 6, 7, 8 }), Decoded("/Filter /FlateDecode /DecodeParms << /Predictor 12 /Columns 3 >>", Flate(rows)));
		}

		/// <summary>
		/// The Pages node carries a /MediaBox and /Resources that both pages inherit. The second
		/// page shares stream 5 with the first, adds the deflated stream 6, and is rotated and
		/// cropped to 100 by 50.
		/// </summary>
		static readonly string[] TwoPages =
		{
			"<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 /MediaBox [0 0 200 100] /Resources << /ProcSet [/PDF] >> >>",
			"<< /Type /Page /Parent 2 0 R /Contents 5 0 R >>", "<< /Type /Page /Parent 2 0 R /Contents [5 0 R 6 0 R] /Rotate 90 /CropBox [10 10 110 60] >>",
			Stream("", Content), Stream("/Filter /FlateDecode", Flate("BT ET")),
		};

		static void AssertTwoPages(GcPdfDocument doc)
		{
			Assert.Equal(2, doc.Pages.Count);
			Assert.Equal(new SizeF(200, 100), doc.Pages[0].GetRenderSize(72, 72));
			// The 100 by 50 crop turned by /Rotate 90 is 50 by 100 points, which doubles to 100 by
			// 200 at 144 dpi.
			Assert.Equal(new SizeF(100, 200), doc.Pages[1].GetRenderSize(144, 144));
			Assert.Equal(Content + "\nBT ET\n", ContentOf(doc.Pages[1]));
			Assert.True(doc.Pages[1].Resources.Dict.Dict.ContainsKey(PdfName.Get("ProcSet")));
			var m = doc.Pages[1].GetUserToDeviceMatrix(72, 72, false);
			// On the rotated, cropped page a user point (x, y) maps to device (y - 10, x - 10), as
			// the three corners below show.
			Assert.Equal(new PointF(0, 0), m.Transform(new PointF(10, 10)));
			Assert.Equal(new PointF(0, 100), m.Transform(new PointF(110, 10)));
			Assert.Equal(new PointF(50, 0), m.Transform(new PointF(10, 60)));
		}

		[Fact]
		public void LoadsClassicAndStreamCrossReferences()
		{
			AssertTwoPages(Load(Build(TwoPages)));
			AssertTwoPages(Load(BuildWithXrefStream(TwoPages)));
		}

		[Fact]
		public void WrongOffsetsLoadThroughTheRecoveryScan()
		{
			var text = Text(Build(TwoPages));
			int xref = text.IndexOf("xref\n");
			// Only the text after xref changes, which alters the generations and offsets of the
			// entries, so the table points at the wrong places and loading has to scan the file.
			AssertTwoPages(Load(Bytes(text.Substring(0, xref) + text.Substring(xref).Replace("00000 n", "00001 n").Replace("0000000", "0000001"))));
			var truncated = Text(Build(TwoPages.Append("<< /Rect [0 0 10 10] >>").ToArray()));
			// Cutting just before the last ] leaves the appended object unfinished and drops the
			// xref, trailer and startxref.
			AssertTwoPages(Load(Bytes(truncated.Substring(0, truncated.LastIndexOf("10]") + 2))));
		}

		[Fact]
		public void EncryptedFilesRaise()
		{
			var data = BuildWithTrailer("/Encrypt 3 0 R", "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [] /Count 0 >>", "<< /Filter /Standard >>");
			Assert.Throws<PdfException>(() => Load(data));
		}

		[Fact]
		public void SaveThenLoadKeepsPagesResourcesAndContent()
		{
			var doc = Reload(Reload(Load(Build(TwoPages))));
			AssertTwoPages(doc);
			// Stream 5 is shared, so content set through page 0 also appears at the start of page
			// 1.
			doc.Pages[0].ContentStreams[0].SetContent(Bytes("1 0 0 RG " + Content));
			var saved = Text(Save(doc));
			Assert.Equal(2, saved.Split("/Filter /FlateDecode").Length - 1);
			Assert.StartsWith("1 0 0 RG", ContentOf(Load(Bytes(saved)).Pages[1]));
		}

		[Fact]
		public void RedactAnnotationRoundTrips()
		{
			var doc = Load(Page(Content, "", "/Rotate 90"));
			var redact = new RedactAnnotation { Page = doc.Pages[0], Rect = new RectangleF(10, 20, 30, 40), OverlayText = "Secret", OverlayFillColor = Color.FromArgb(255, 0, 0), OverlayTextRepeat = true };
			redact.Justification = VariableTextJustification.Centered;
			redact.PdfArea = new[] { new Quadrilateral(new RectangleF(1, 2, 3, 4)) };
			Assert.Same(doc.Pages[0], redact.Page);
			var page = Reload(doc).Pages[0];
			var loaded = Assert.IsType<RedactAnnotation>(Assert.Single(page.Annotations));
			Assert.Same(page, loaded.Page);
			Assert.Equal(new RectangleF(10, 20, 30, 40), loaded.Rect);
			// Rect is given in the rotated view while PdfRect is in page space, so x and y trade
			// places, and so do width and height.
			Assert.Equal(new RectangleF(20, 10, 40, 30), loaded.PdfRect);
			Assert.Equal(new Quadrilateral(new RectangleF(1, 2, 3, 4)), Assert.Single(loaded.PdfArea));
			Assert.Equal(("Secret", Color.FromArgb(255, 0, 0).ToArgb(), true, VariableTextJustification.Centered), (loaded.OverlayText, loaded.OverlayFillColor.ToArgb(), loaded.OverlayTextRepeat, loaded.Justification));
			loaded.Pages.Clear();
			Assert.Empty(page.Annotations);
			Assert.Empty(loaded.Pages);
		}

		[Fact]
		public void RemovedWidgetAndFieldAreNotSaved()
		{
			// Field 5, titled gone, owns widget 4, while object 6 is a widget and a field in one
			// dictionary, titled kept.
			var doc = Load(Build("<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [5 0 R 6 0 R] >> >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
				"<< /Type /Page /Parent 2 0 R /Annots [4 0 R 6 0 R] >>", "<< /Type /Annot /Subtype /Widget /Rect [0 0 10 10] /Parent 5 0 R >>", "<< /T (gone) /Kids [4 0 R] >>",
				"<< /Type /Annot /Subtype /Widget /T (kept) /Rect [0 0 10 10] >>"));
			var page = doc.Pages[0];
			var widget = Assert.IsType<WidgetAnnotation>(page.Annotations[0]);
			var field = widget.Field;
			Assert.Same(widget, Assert.Single(field.Widgets));
			page.Annotations.Remove(widget);
			field.Widgets.Remove(widget);
			doc.AcroForm.Fields.Remove(field);
			var saved = Text(Save(doc));
			Assert.DoesNotContain("gone", saved);
			Assert.Equal(1, saved.Split("/Widget").Length - 1);
			Assert.Contains("kept", saved);
			Assert.Equal("kept", Text(((PdfString)((WidgetAnnotation)Assert.Single(Reload(doc).Pages[0].Annotations)).Field.Dict.Dict[PdfName.Std.T]).Bytes));
			var kept = doc.AcroForm.Fields.Single();
			// Adding the widget to a field writes it into that field's /Kids array.
			kept.Widgets.Add(widget);
			Assert.Equal(new IPdfObject[] { widget.Dict }, kept.Dict.Get<IPdfArray>(PdfName.Std.Kids, true).Items);
		}
	}
}
