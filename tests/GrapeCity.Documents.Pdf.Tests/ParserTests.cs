/*
 * Tests the object parser on names, strings, numbers, arrays, dictionaries, indirect objects and
 * streams. It also covers the writer's round trip, the recovery scan that finds objects without an
 * xref, and how malformed input is reported. Log gathers the entries that the static
 * GcPdfDocument.ParserLog receives.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GrapeCity.Documents.Parsing;
using GrapeCity.Documents.Pdf.Log;
using GrapeCity.Documents.Pdf.Parser;
using GrapeCity.Documents.Pdf.Spec;
using Xunit;
using static GcPdf.Tests.PdfFiles;
using GrapeCity.Documents.Pdf;

namespace GcPdf.Tests
{
	public class ParserTests
	{
		class Log : ILogItem
		{
			public readonly List<LogEntryParser> Entries = new List<LogEntryParser>();

			public void AddItem(LogEntryParser entry) => Entries.Add(entry);
		}

		[Fact]
		public void ReadsNamesStringsAndNumbers()
		{
			// #20 and #23 are escaped bytes that stand for a space and #.
			Assert.Equal("A B#", ((PdfName)Parse("/A#20B#23")).Name);
			// \101 is an octal escape for A, and balanced parentheses need no backslash.
			Assert.Equal("a\n(b)A (x(y)z)\t", Text(((PdfString)Parse(@"(a\n\(b\)\101 (x(y)z)\t)")).Bytes));
			// A backslash before a newline continues the string and adds nothing to it.
			Assert.Equal("line", Text(((PdfString)Parse("(li\\\nne)")).Bytes));
			var hex = (PdfString)Parse("<41 4>");
			// Spaces between hex digits are skipped, and the odd last digit 4 counts as 40.
			Assert.Equal(new byte[] { 0x41, 0x40 }, hex.Bytes);
			Assert.Equal(PdfStringFlags.HexFormat, hex.Flags);
			var array = (PdfArray)Parse("[12 -3.5 .25 +7 4 0 R /N]");
			Assert.Equal(new[] { 12, -3.5, 0.25, 7 }, array.Items.Take(4).Select(i => ((PdfNumber)i).Value));
			// 4 0 R is read as one reference item, so /N is item 5.
			Assert.Equal(4, ((PdfRef)array.Items[4]).ObjID.ID);
			Assert.Equal(PdfName.Std.N, array.Items[5]);
		}

		[Fact]
		public void WrittenObjectsReadBackEqual()
		{
			var text = "<</Type /Page /A [1 2.5 (x\\(y\\)\\\\) <0aff> true false null /N#20ame] /D <</R 3 0 R>>>>";
			var written = Write(Parse(text));
			// Writing is stable: the written text parses and writes back identically.
			Assert.Equal(written, Write(Parse(written)));
			Assert.Contains("/N#20ame", written);
			Assert.Contains("<0AFF>", written);
			var dict = (PdfDict)Parse(written);
			Assert.False(dict.IsCorruptedObject || ((PdfArray)dict[PdfName.Get("A")]).IsCorruptedObject);
			Assert.Equal(3, ((PdfRef)((IPdfDict)dict[PdfName.Get("D")]).Dict[PdfName.Std.R]).ObjID.ID);
		}

		[Fact]
		public void ReadsIndirectObjectsAndStreams()
		{
			var parser = new ContextualObjectParser(new GcPdfDocument().Core, new MemoryStream(Bytes("7 0 obj\n<< /A 1 >>\nendobj\n8 0 obj\n<< /Length 3 >>\nstream\r\nabc\nendstream\nendobj\n9 0 obj 42 endobj")));
			var dict = Assert.IsType<PdfDictObject>(parser.ReadIndirectObject());
			Assert.Equal(7, dict.ObjID.ID);
			Assert.Equal(1, dict.GetInt(PdfName.Get("A"), 0));
			// SeekTo takes the character index, which equals the byte offset because the text is
			// Latin-1.
			parser.SeekTo(Text(((MemoryStream)parser.Input).ToArray()).IndexOf("8 0 obj"));
			var stream = Assert.IsType<PdfStreamObject>(parser.ReadIndirectObject());
			Assert.Equal(8, stream.ObjID.ID);
			parser.SeekTo(Text(((MemoryStream)parser.Input).ToArray()).IndexOf("9 0 obj"));
			Assert.Equal(42, ((PdfNumber)((PdfIndirectObjectBase)parser.ReadIndirectObject()).Value).Value);
		}

		[Fact]
		public void RecoveryScanFindsObjectsTrailerAndCatalog()
		{
			var data = Build("<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>", "<< /Type /Page /Parent 2 0 R >>");
			var scan = new DocumentParser(new MemoryStream(data));
			Assert.True(scan.Scan());
			Assert.Equal(new[] { 1, 2, 3 }, scan.Objects.Keys.OrderBy(k => k));
			Assert.Equal("1.7", scan.Version);
			var pages = (PdfDictObject)scan.Catalog.Dict[PdfName.Std.Pages];
			Assert.Same(scan.Objects[2], pages);
			Assert.Same(pages, ((IPdfDict)((IPdfArray)pages.Dict[PdfName.Std.Kids]).Items[0]).Dict[PdfName.Std.Parent]);
			Assert.False(new DocumentParser(new MemoryStream(Bytes("%PDF-1.4\n1 0 obj\n<< /A 1 >>\nendobj\n"))).Scan());
		}

		[Fact]
		public void MalformedInputIsLoggedOrRaised()
		{
			var log = new Log();
			// ParserLog is static, so it is reset in finally to keep this log out of other tests.
			GcPdfDocument.ParserLog = log;
			try
			{
				// A bad number gives null and a warning that names it rather than an exception,
				// while the broken dictionary below throws.
				Assert.Null(Parse("12a3"));
				Assert.Equal(LogEntrySeverity.Warning, Assert.Single(log.Entries, e => e.Message.Contains("12a3")).Severity);
			}
			finally
			{
				GcPdfDocument.ParserLog = null;
			}
			Assert.Throws<PdfParserException>(() => Parse("<< /A ] >>"));
		}
	}
}
