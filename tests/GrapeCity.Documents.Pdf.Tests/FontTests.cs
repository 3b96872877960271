/*
 * Tests OptimizeFonts on TrueType subsets of DejaVu Sans that are cut here from a system copy of
 * the font. Subset makes one subset per text. Document and OwnSubsets place these subsets in
 * multi-page files where each page shows one text. The tests then check which font objects and
 * files end up shared or dropped, and that each shown code still reaches DejaVu Sans' glyph
 * outline and metrics after a reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GrapeCity.Documents.Pdf;
using GrapeCity.Documents.Pdf.Operators;
using GrapeCity.Documents.Pdf.Spec;
using GrapeCity.Documents.Text;
using Xunit;
using static GcPdf.Tests.PdfFiles;
using PdfFont = GrapeCity.Documents.Pdf.Text.Font;

namespace GcPdf.Tests
{
	public class FontTests
	{
		static readonly Font dejaVu = Font.FromArray(File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"));

		static ushort Glyph(Font font, int code) => font.TryGetGlyph(code, out var glyph) ? glyph : (ushort)0;

		// Like many subsetters, the subset keeps the font's glyph ids and ends at its highest used glyph.
		static string Subset(string text)
		{
			var glyphs = text.Select(c => Glyph(dejaVu, c)).ToList();
			var data = new FontWriter().GlyphsToArray(dejaVu, glyphs, 0);
			// Bytes 4 and 5 of the maxp table hold the big-endian glyph count, which is patched to
			// the highest used glyph id + 1.
			int count = glyphs.Max() + 1, maxp = Font.FromArray(data).Tables["maxp"].Offset;
			data[maxp + 4] = (byte)(count >> 8);
			data[maxp + 5] = (byte)count;
			return Text(data);
		}

		// Page i shows texts[i] with its own font F1, a subset that maps only the text's codes (in a format 6 cmap, platform 1, encoding 0)
		// and has zero metrics for the glyphs that it dropped.
		static GcPdfDocument OwnSubsets(params string[] texts)
		{
			int n = texts.Length;
			var fontFiles = texts.Select(text =>
			{
				var data = Bytes(Subset(text));
				var font = Font.FromArray(data);
				var cmap = new List<byte> { 0, 0, 0, 1, 0, 1, 0, 0, 0, 0, 0, 12, 0, 6, 0, 200, 0, 0, 0, 32, 0, 95 };
				// The table lists codes 32 to 126 with two big-endian glyph-id bytes each, and
				// zero for codes not in the text. It overwrites the start of the subset's own cmap
				// table.
				cmap.AddRange(Enumerable.Range(32, 95).SelectMany(c => text.Contains((char)c) ? new[] { (byte)(Glyph(dejaVu, c) >> 8), (byte)Glyph(dejaVu, c) } : new byte[2]));
				cmap.CopyTo(data, font.Tables["cmap"].Offset);
				foreach (var g in Enumerable.Range(1, font.GlyphCount - 1).Except(text.Select(c => (int)Glyph(dejaVu, c))))
				{
					// Each hmtx record is 4 bytes, so glyph g's record starts at 4 * g; glyph 0 is
					// left alone.
					Array.Clear(data, font.Tables["hmtx"].Offset + 4 * g, 4);
				}
				return Stream("", Text(data));
			});
			// With n texts the objects are numbered as follows: catalog 1, pages node 2, pages
			// from 3, contents from 3 + n, fonts from 3 + 2n, descriptors from 3 + 3n and font
			// files from 3 + 4n. For n = 2 the font files are 11 and 12.
			var objects = new[] { "<< /Type /Catalog /Pages 2 0 R >>", $"<< /Type /Pages /Kids [{string.Join(" ", texts.Select((t, i) => $"{3 + i} 0 R"))}] /Count {n} /MediaBox [0 0 200 100] >>" }
				.Concat(texts.Select((t, i) => $"<< /Type /Page /Parent 2 0 R /Contents {3 + n + i} 0 R /Resources << /Font << /F1 {3 + 2 * n + i} 0 R >> >> >>"))
				.Concat(texts.Select(t => Stream("", $"BT /F1 12 Tf 10 10 Td ({t}) Tj ET")))
				.Concat(texts.Select((t, i) => $"<< /Type /Font /Subtype /TrueType /BaseFont /{new string((char)('A' + i), 6)}+DejaVuSans /FontDescriptor {3 + 3 * n + i} 0 R >>"))
				.Concat(texts.Select((t, i) => $"<< /Type /FontDescriptor /FontName /DejaVuSans /Flags 32 /Ascent 928 /Descent -236 /FontFile2 {3 + 4 * n + i} 0 R >>"))
				.Concat(fontFiles);
			return Load(Build(objects.ToArray()));
		}

		// Pages 3, 4, 5 show "Hello", "World", "Hell" with fonts 9, 10, 11 (subsets of those texts); page 3 also lists font 12, which nothing uses.
		// Each page also draws form 21, whose stream cannot be decoded.
		static GcPdfDocument Document()
		{
			var texts = new[] { "Hello", "World", "Hell" };
			// Fonts 9 to 12 take the tags AAAAAA to DDDDDD and the descriptors 13 to 16, which
			// point at font files 17 to 20; file 20 is the unused Zz subset.
			var objects = new[] { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R 4 0 R 5 0 R] /Count 3 /MediaBox [0 0 200 100] >>" }
				.Concat(texts.Select((t, i) => $"<< /Type /Page /Parent 2 0 R /Contents {6 + i} 0 R /Resources << /Font << /F1 {9 + i} 0 R {(i == 0 ? "/F2 12 0 R" : "")} >> /XObject << /X0 21 0 R >> >> >>"))
				.Concat(texts.Select(t => Stream("", $"BT /F1 12 Tf 10 10 Td ({t}) Tj ET /X0 Do")))
				.Concat(new[] { "AAAAAA", "BBBBBB", "CCCCCC", "DDDDDD" }.Select((tag, i) => $"<< /Type /Font /Subtype /TrueType /BaseFont /{tag}+DejaVuSans /FontDescriptor {13 + i} 0 R >>"))
				.Concat(Enumerable.Range(0, 4).Select(i => $"<< /Type /FontDescriptor /FontName /DejaVuSans /Flags 32 /Ascent 928 /Descent -236 /FontFile2 {17 + i} 0 R >>"))
				.Concat(texts.Append("Zz").Select(t => Stream("", Subset(t))))
				.Append(Stream("/Type /XObject /Subtype /Form /BBox [0 0 10 10] /Filter /FlateDecode", "not deflated"));
			return Load(Build(objects.ToArray()));
		}

		static PdfFont FontOf(Page page, string name) => page.Resources.GetFont(PdfName.Get(name));

		[Fact]
		public void OptimizeFontsReplacesContainedAndDropsUnused()
		{
			var doc = Document();
			var stats = doc.OptimizeFonts(null);
			var info = Assert.Single(stats.Fonts);
			Assert.Equal("DejaVuSans", info.Name);
			// The glyph counts are the distinct letters each text needs: 4 in Hello, 5 in World, 3
			// in Hell, and 0 for the unused Zz subset.
			Assert.Equal(new[] { "AAAAAA", "DDDDDD", "BBBBBB", "CCCCCC" }, info.Subsets.Select(s => s.SubsetName));
			Assert.Equal(new[] { 4, 0, 5, 3 }, info.Subsets.Select(s => s.GlyphCount));
			// Hell's subset is contained in Hello's, so page 3's F1 is replaced by page 1's font;
			// World's subset differs, which leaves two fonts.
			Assert.Same(FontOf(doc.Pages[0], "F1"), FontOf(doc.Pages[2], "F1"));
			Assert.Null(FontOf(doc.Pages[0], "F2"));
			Assert.NotSame(FontOf(doc.Pages[0], "F1").FontFile, FontOf(doc.Pages[1], "F1").FontFile);
			Assert.Equal(2, doc.GetFonts().Count);
		}

		[Fact]
		public void OptimizeFontsMergesSubsetsAndRemovesUnusedGlyphs()
		{
			var mergedOnly = Document();
			mergedOnly.OptimizeFonts(new OptimizeFontsOptions { MergeSubsets = true });
			// This is the size of the merged file when unused glyphs are kept, and it is the
			// baseline for the size check below.
			int before = FontOf(mergedOnly.Pages[0], "F1").FontFile.Stream.GetBytes().Length;
			Assert.Same(FontOf(mergedOnly.Pages[0], "F1").FontFile, FontOf(mergedOnly.Pages[1], "F1").FontFile);
			var doc = Document();
			doc.OptimizeFonts(new OptimizeFontsOptions { MergeSubsets = true, RemoveUnusedGlyphs = true });
			var hello = FontOf(doc.Pages[0], "F1");
			Assert.Same(hello.FontFile, FontOf(doc.Pages[1], "F1").FontFile);
			var merged = Font.FromArray(hello.FontFile.Stream.GetBytes());
			Assert.True(hello.FontFile.Stream.GetBytes().Length < before);
			foreach (var c in "HeloWrd")
			{
				Assert.Equal(dejaVu.GetGlyph(Glyph(dejaVu, c)), merged.GetGlyph(Glyph(merged, c)));
			}
			// Z occurs only in the unused font, so its glyph is emptied when unused glyphs are
			// removed.
			Assert.Empty(merged.GetGlyph(Glyph(dejaVu, 'Z')));
			var reloaded = Reload(doc);
			for (int i = 0; i < 3; i++)
			{
				var text = ContentTests.Operators(reloaded, i).OfType<ShowTextBase>().Single();
				var font = text.Glyphs.Font.CreateNativeFont();
				// After the reload, every code of each page's text must still reach the same glyph
				// id as in DejaVu Sans.
				Assert.All(text.Glyphs, run => Assert.Equal(Glyph(dejaVu, run.Code.Value), Glyph(font, run.Code.Value)));
				Assert.Equal(new[] { "Hello", "World", "Hell" }[i], new string(text.Glyphs.Select(r => (char)r.Code.Value).ToArray()));
			}
			Assert.Single(reloaded.GetFonts().Select(f => f.FontFile.Stream).Distinct());
		}

		[Fact]
		public void OptimizeFontsKeepsTheGlyphsOfAFormat6CmapAndCountsALoneSubset()
		{
			var doc = OwnSubsets("Hello");
			var stats = doc.OptimizeFonts(new OptimizeFontsOptions { RemoveUnusedGlyphs = true });
			// A lone subset is still reported with its four glyphs, even though there is nothing
			// to merge it with.
			Assert.Equal(4, Assert.Single(Assert.Single(stats.Fonts).Subsets).GlyphCount);
			var font = Font.FromArray(FontOf(Reload(doc).Pages[0], "F1").FontFile.Stream.GetBytes());
			foreach (var c in "Helo")
			{
				Assert.Equal(dejaVu.GetGlyph(Glyph(dejaVu, c)), font.GetGlyph(Glyph(dejaVu, c)));
			}
		}

		[Fact]
		public void OptimizeFontsMergesTheCmapsAndMetricsOfSubsetsThatMapOnlyTheirOwnCodes()
		{
			var texts = new[] { "Hello world", "Quick fox 42" };
			var doc = OwnSubsets(texts);
			// Each subset maps only its own codes and zeroes the metrics of the other subset's
			// glyphs. The merged font must therefore combine both cmaps and both hmtx tables to
			// match DejaVu Sans for every character.
			Assert.Single(Assert.Single(doc.OptimizeFonts(new OptimizeFontsOptions { MergeSubsets = true }).Fonts).MergeInfos);
			var reloaded = Reload(doc);
			Assert.Same(FontOf(reloaded.Pages[0], "F1").FontFile, FontOf(reloaded.Pages[1], "F1").FontFile);
			var merged = Font.FromArray(FontOf(reloaded.Pages[0], "F1").FontFile.Stream.GetBytes());
			foreach (var c in string.Concat(texts))
			{
				Assert.Equal(Glyph(dejaVu, c), Glyph(merged, c));
				Assert.Equal(dejaVu.GetMetrics(Glyph(dejaVu, c)), merged.GetMetrics(Glyph(dejaVu, c)));
			}
		}
	}
}
