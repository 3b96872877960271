/*
 * Wraps a PDF font dictionary to turn string bytes into character codes, widths, Unicode text and
 * glyph ids, reading mostly lazily from the dictionary, its first descendant font and its
 * descriptor. Composite fonts use two-byte codes and take their metrics from the descendant;
 * simple fonts use one byte. AddUsage records the glyphs that text uses, and the font-file setter
 * swaps the embedded program. Small helpers expose descriptor values, fit a text layout and
 * describe glyph runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using GrapeCity.Documents.Common;
using GrapeCity.Documents.Drawing;
using GrapeCity.Documents.Pdf.Graphics;
using GrapeCity.Documents.Pdf.Spec;
using GDText = GrapeCity.Documents.Text;

namespace GrapeCity.Documents.Pdf.Text
{
	public enum FontKind
	{
		Type1,
		TrueType,
		Type3,
		MMType1,
		CIDFontType0,
		CIDFontType2,
	}

	public class Font
	{
		/// <summary>
		/// Lookup order for the embedded program: the first key present in the descriptor wins.
		/// </summary>
		static readonly PdfName[] fontFileKeys = { PdfName.Std.FontFile2, PdfName.Std.FontFile3, PdfName.Std.FontFile };
		internal readonly GcPdfDocument Doc;
		internal readonly IPdfDict Dict;
		readonly IPdfDict cidFont;
		FontFile fontFile;
		GDText.Font nativeFont;
		GlyphUsage glyphUsage;
		Dictionary<int, float> widths;
		Dictionary<int, string> unicode;
		byte[] cidToGlyphMap;

		Font(GcPdfDocument doc, IPdfDict dict)
		{
			Doc = doc;
			Dict = dict;
			// Only composite fonts have DescendantFonts; the first entry supplies widths, subtype
			// and descriptor, and its presence switches decoding to two-byte codes.
			cidFont = dict.Get<IPdfArray>(PdfName.Std.DescendantFonts, true)?.Items.FirstOrDefault()?.Deref() as IPdfDict;
		}

		internal static Font Get(GcPdfDocument doc, IPdfDict dict) => dict == null ? null : doc.Core.Wrap(dict, () => new Font(doc, dict));

		IPdfDict Descriptor => (cidFont ?? Dict).Get<IPdfDict>(PdfName.Std.FontDescriptor, true);

		public FontFile FontFile
		{
			get => fontFile ??= FontFile.Get(Doc, fontFileKeys.Select(k => Descriptor?.GetObject(k)).OfType<PdfStreamObject>().FirstOrDefault());
			// Replacing the program drops the cached native font and all older font-file keys, so
			// one embedded program remains. TrueType or unspecified subtypes go under FontFile2,
			// others under FontFile3.
			set
			{
				fontFile = value;
				nativeFont = null;
				foreach (var key in fontFileKeys)
				{
					Descriptor.Remove(key);
				}
				Descriptor.Set(value.Subtype == null || value.Subtype == PdfName.Std.TrueType ? PdfName.Std.FontFile2 : PdfName.Std.FontFile3, value.Stream);
			}
		}

		public string BaseFont => Dict.Get<PdfName>(PdfName.Std.BaseFont, true)?.Name ?? "";

		/// <summary>
		/// Falls back to Type1 when the subtype is missing or is not a FontKind member.
		/// </summary>
		public FontKind FontKind => Enum.TryParse<FontKind>((cidFont ?? Dict).Get<PdfName>(PdfName.Std.Subtype, true)?.Name, out var kind) ? kind : FontKind.Type1;

		public FontDescriptor GetFontDescriptor() => Descriptor == null ? null : new FontDescriptor(Descriptor);

		internal GlyphUsage GlyphUsage => glyphUsage;

		internal GDText.Font CreateNativeFont() => nativeFont ??= FontFile == null ? null : GDText.Font.FromArray(FontFile.Stream.GetBytes());

		internal void ResetNativeFont()
		{
			nativeFont = null;
			glyphUsage = null;
		}

		/// <summary>
		/// Defaults of 1000 and -200 apply when the descriptor or key is missing.
		/// </summary>
		internal float Ascent => Descriptor?.GetFloat(PdfName.Std.Ascent, 1000) ?? 1000;

		internal float Descent => Descriptor?.GetFloat(PdfName.Std.Descent, -200) ?? -200;

		int CodeLength => cidFont != null ? 2 : 1;

		IEnumerable<int> Codes(PdfString text)
		{
			// A trailing byte that cannot form a whole code is dropped; bytes 01 41 in a composite
			// font give code 0x0141 = 321.
			for (int i = 0; text != null && i + CodeLength <= text.Bytes.Length; i += CodeLength)
			{
				yield return CodeLength == 2 ? text.Bytes[i] << 8 | text.Bytes[i + 1] : text.Bytes[i];
			}
		}

		/// <summary>
		/// Widths are scaled from thousandths to text-space units. Word spacing applies only to
		/// single-byte code 32, so with FontSize 10, CharSpacing 1 and WordSpacing 2 a space gets
		/// Spacing 0.3.
		/// </summary>
		internal List<GlyphRun> Decode(PdfString text, GraphicsState state) => Codes(text).Select(code => new GlyphRun
		{
			Width = GetWidth(code) / 1000,
			Spacing = state.FontSize == 0 ? 0 : (state.CharSpacing + (CodeLength == 1 && code == 32 ? state.WordSpacing : 0)) / state.FontSize,
			Code = new GlyphCode { Value = code, Length = CodeLength },
		}).ToList();

		float GetWidth(int code)
		{
			if (widths == null)
			{
				widths = new Dictionary<int, float>();
				var items = (cidFont?.Get<IPdfArray>(PdfName.Std.W, true)?.Items ?? new List<IPdfObject>()).Select(i => i.Deref()).ToList();
				// W entries are either a first code with an array of widths (two items) or a first
				// and last code sharing one width (three items), capped at 65536 codes. For
				// example, [10 [500 600] 20 22 700] gives 10→500, 11→600 and 20–22→700.
				for (int i = 0; i + 1 < items.Count; i += items[i + 1] is IPdfArray ? 2 : 3)
				{
					int first = (int)((PdfNumber)items[i]).Value;
					var values = items[i + 1] is IPdfArray array ? array.ToNumbers() : null;
					for (int c = first; values != null ? c - first < values.Length : c <= (items[i + 1] as PdfNumber).IntValue && c - first < 65536; c++)
					{
						widths[c] = values?[c - first] ?? (float)((PdfNumber)items[i + 2]).Value;
					}
				}
				int firstChar = Dict.GetInt(PdfName.Std.FirstChar, 0);
				// Simple fonts list widths from FirstChar onward, so index 0 is code FirstChar.
				var simple = cidFont == null ? Dict.GetObject(PdfName.Std.Widths).ToNumbers() : new float[0];
				for (int i = 0; i < simple.Length; i++)
				{
					widths[firstChar + i] = simple[i];
				}
			}
			// Codes not listed fall back to DW (default 1000) for composite fonts and to Helvetica
			// widths for simple fonts.
			return widths.TryGetValue(code, out var width) ? width : cidFont != null ? cidFont.GetFloat(PdfName.Std.DW, 1000) : DefaultFonts.Helvetica.GetWidth((char)code);
		}

		internal string ToUnicode(int code)
		{
			if (unicode == null)
			{
				unicode = new Dictionary<int, string>();
				var data = (Dict.GetObject(PdfName.Std.ToUnicode) as PdfStreamObject)?.GetBytes();
				// Splits the ToUnicode CMap into hex strings, brackets and bare words; only the
				// bfchar and bfrange sections are read.
				var tokens = Regex.Matches(Encoding.Latin1.GetString(data ?? new byte[0]), @"<[0-9A-Fa-f\s]*>|\[|\]|[^\s<>\[\]]+").Select(m => m.Value).ToList();
				string Hex(string token) => Regex.Replace(token, @"[<>\s]", "");
				// Hex digits are right-padded with zeros to a multiple of four and read as UTF-16
				// big-endian, so three digits become four.
				string Text(string token) => Encoding.BigEndianUnicode.GetString(Convert.FromHexString(Hex(token).PadRight(Hex(token).Length + 3 & ~3, '0')));
				for (int i = 0; i < tokens.Count; i++)
				{
					bool ranges = tokens[i] == "beginbfrange", chars = tokens[i] == "beginbfchar";
					// Reads entries until a token starting with end. In bfchar each pair maps one
					// code; in bfrange, low and high share one target.
					while ((ranges || chars) && ++i + 1 < tokens.Count && !tokens[i].StartsWith("end"))
					{
						int low = Convert.ToInt32(Hex(tokens[i]), 16), high = ranges ? Convert.ToInt32(Hex(tokens[++i]), 16) : low;
						if (tokens[++i] == "[")
						{
							// The array form maps successive codes to successive strings up to the
							// closing bracket.
							for (int c = low; ++i < tokens.Count && tokens[i] != "]"; c++)
							{
								unicode[c] = Text(tokens[i]);
							}
							continue;
						}
						var text = Text(tokens[i]);
						for (int c = low; c <= high && c - low < 65536 && text.Length > 0; c++)
						{
							// The range form increments the last character per code, so <0003>
							// <0005> <0041> maps 3, 4 and 5 to A, B and C.
							unicode[c] = text.Substring(0, text.Length - 1) + (char)(text[text.Length - 1] + c - low);
						}
					}
				}
			}
			// A code with no mapping is returned as the character with that number.
			return unicode.TryGetValue(code, out var s) ? s : ((char)code).ToString();
		}

		internal void AddUsage(PdfString text)
		{
			glyphUsage ??= new GlyphUsage();
			foreach (var code in Codes(text))
			{
				// TryAdd keeps the first entry, so a repeated code is recorded once.
				glyphUsage.Glyphs.TryAdd(code, new GlyphUsageItem { GlyphId = GlyphId(code) });
			}
		}

		ushort GlyphId(int code)
		{
			if (cidFont == null)
			{
				// Simple fonts look the code up in the embedded program, giving 0 when there is no
				// program or no mapping.
				return CreateNativeFont() != null && nativeFont.TryGetGlyph(code, out var glyph) ? glyph : (ushort)0;
			}
			var map = cidToGlyphMap ??= (cidFont.GetObject(PdfName.Std.CIDToGIDMap) as PdfStreamObject)?.GetBytes();
			// Composite fonts read a big-endian two-byte entry per CID from CIDToGIDMap, so CID 3
			// uses bytes 6 and 7. Without a map stream the CID is the glyph id, and CIDs beyond
			// the map give 0.
			return map == null ? (ushort)code : 2 * code + 1 < map.Length ? (ushort)(map[2 * code] << 8 | map[2 * code + 1]) : (ushort)0;
		}
	}

	public class FontFile
	{
		internal readonly PdfStreamObject Stream;

		/// <summary>
		/// Wraps raw font bytes in a new stream with an empty dictionary.
		/// </summary>
		public FontFile(ByteSource source) : this(new PdfStreamObject(new Dictionary<PdfName, IPdfObject>(), null, source.Data))
		{
		}

		FontFile(PdfStreamObject stream)
		{
			Stream = stream;
		}

		internal static FontFile Get(GcPdfDocument doc, PdfStreamObject stream) => stream == null ? null : doc.Core.Wrap(stream, () => new FontFile(stream));

		public PdfName Subtype
		{
			get => Stream.Get<PdfName>(PdfName.Std.Subtype, true);
			set => Stream.Set(PdfName.Std.Subtype, value);
		}

		public int Length1
		{
			get => Stream.GetInt(PdfName.Std.Length1, 0);
			set => Stream.Set(PdfName.Std.Length1, PdfNumber.GetOrCreate(value));
		}
	}

	public class FontDescriptor
	{
		/// <summary>
		/// Values are read straight from the dictionary, giving 0 or null when a key is absent.
		/// </summary>
		readonly IPdfDict dict;

		internal FontDescriptor(IPdfDict dict)
		{
			this.dict = dict;
		}

		public string FontFamily => dict.Get<PdfString>(PdfName.Std.FontFamily, true)?.Text;

		public PdfName FontStretch => dict.Get<PdfName>(PdfName.Std.FontStretch, true);

		public float FontWeight => dict.GetFloat(PdfName.Std.FontWeight, 0);

		public int Flags => dict.GetInt(PdfName.Std.Flags, 0);

		public RectangleF FontBBox => dict.GetObject(PdfName.Std.FontBBox).ToRect();

		public float ItalicAngle => dict.GetFloat(PdfName.Std.ItalicAngle, 0);

		public float Ascent => dict.GetFloat(PdfName.Std.Ascent, 0);

		public float Descent => dict.GetFloat(PdfName.Std.Descent, 0);

		public float Leading => dict.GetFloat(PdfName.Std.Leading, 0);
	}

	internal class GlyphUsage
	{
		internal readonly Dictionary<int, GlyphUsageItem> Glyphs = new Dictionary<int, GlyphUsageItem>();
	}

	internal class GlyphUsageItem
	{
		internal ushort GlyphId;
	}

	internal static class DefaultFonts
	{
		internal static GDText.Font Helvetica => GDText.Font.Helvetica;
	}

	internal static class TextLayoutFitter
	{
		internal static void Fit(GDText.TextLayout layout)
		{
			layout.PerformLayout(true);
			float width = layout.ContentWidth, height = layout.ContentHeight;
			// Scales the font by the smaller fit ratio so content fits both ways: a 200×100 box
			// with 400×50 content gives min(0.5, 2) = 0.5. An empty dimension counts as 1, and the
			// second layout applies the new size.
			layout.DefaultFormat.FontSize *= Math.Min(width > 0 ? layout.MaxWidth / width : 1, height > 0 ? layout.MaxHeight / height : 1);
			layout.PerformLayout(true);
		}
	}

	internal class GlyphRun
	{
		internal float Width;
		internal float Spacing;
		internal GlyphCode Code;
		internal Matrix3x2 Matrix;
	}

	internal class GlyphCode
	{
		internal int Value;
		internal int Length;
	}

	internal class DecodedGlyphs : List<GlyphRun>
	{
		internal Font Font;
		internal float Ascent;
		internal float Descent;

		/// <summary>
		/// Copies the font and metrics but none of the runs.
		/// </summary>
		internal DecodedGlyphs CreateEmpty() => new DecodedGlyphs { Font = Font, Ascent = Ascent, Descent = Descent };

		/// <summary>
		/// Builds the glyph box from Descent to Ascent over the run's width and maps it through the
		/// run's matrix.
		/// </summary>
		internal Quadrilateral GetQuad(int index) => this[index].Matrix.Transform(new Quadrilateral(RectangleF.FromLTRB(0, Descent, this[index].Width, Ascent)));
	}
}
