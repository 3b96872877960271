/*
 * Core PDF value types: object IDs, the object, dictionary, array and reference interfaces,
 * interned names, numbers that remember their decimal precision, byte strings read as Latin-1 or
 * UTF-16BE text, shared boolean and null instances, arrays, dictionaries, references resolved
 * through the document, keywords, and ASCII keyword byte patterns. Direct values report a default
 * ObjID; only indirect objects and references carry one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using GrapeCity.Documents.Parsing;

namespace GrapeCity.Documents.Pdf.Spec
{
	public struct PdfObjID
	{
		public int ID;
		public int Gen;

		public PdfObjID(int id, int gen)
		{
			ID = id;
			Gen = gen;
		}
	}

	public interface IPdfObject
	{
		PdfObjID ObjID { get; }
	}

	public interface IPdfDict : IPdfObject
	{
		Dictionary<PdfName, IPdfObject> Dict { get; }
	}

	public interface IPdfArray : IPdfObject
	{
		List<IPdfObject> Items { get; }
	}

	public interface IPdfRef : IPdfObject
	{
		PdfRef Ref { get; }
	}

	[Flags]
	public enum PdfStringFlags
	{
		None = 0,
		HexFormat = 1,
	}

	public class PdfName : IPdfObject
	{
		/// <summary>
		/// Names are interned, so equal text gives the same instance. PdfName shows no Equals or
		/// GetHashCode override, so dictionary keys and == match through this interning.
		/// </summary>
		static readonly Dictionary<string, PdfName> names = new Dictionary<string, PdfName>();
		internal readonly string Name;

		PdfName(string name)
		{
			Name = name;
		}

		public PdfObjID ObjID => default;

		/// <summary>
		/// Latin-1 maps each byte to one character, so every byte value round-trips.
		/// </summary>
		public static PdfName GetOrCreate(byte[] buffer, int count) => Get(Encoding.Latin1.GetString(buffer, 0, count));

		public static PdfName Get(string name)
		{
			// The table is static and shared, so access is locked.
			lock (names)
			{
				if (!names.TryGetValue(name, out var n))
				{
					names.Add(name, n = new PdfName(name));
				}
				return n;
			}
		}

		public override string ToString() => "/" + Name;

		public static class Std
		{
			public static readonly PdfName Root, Type, Catalog, Filter, F, Length, L, Width, W, Height, H, ImageMask, I, IM, BitsPerComponent, BPC,
				FlateDecode, Fl, RunLengthDecode, RL, ASCII85Decode, A85, ASCIIHexDecode, AHx, LZWDecode, LZW, DCT, DCTDecode, JBIG2Decode,
				JPXDecode, CCITTFaxDecode, CCF, Crypt, TrueType, OC, DecodeParms, DP, Predictor, Colors, Columns, EarlyChange, Size, Prev,
				Index, XRefStm, Encrypt, Info, First, N, Pages, Kids, Count, Parent, Page, Resources, MediaBox, CropBox, Rotate, Contents,
				Annots, AcroForm, Fields, Subtype, Image, Form, XObject, Font, ExtGState, ColorSpace, CS, Pattern, Properties, Shading,
				BBox, Matrix, Rect, QuadPoints, OverlayText, Repeat, Q, IC, DA, RO, AP, D, R, Redact, Widget, T, DeviceGray, DeviceRGB,
				DeviceCMYK, G, RGB, CMYK, Indexed, ICCBased, Decode, SMask, PatternType, OCProperties, OFF, OCGs, BaseFont, FirstChar,
				Widths, DW, DescendantFonts, CIDToGIDMap, Identity, FontDescriptor, FontFile, FontFile2, FontFile3, Length1, FontFamily,
				FontStretch, FontWeight, Flags, FontBBox, ItalicAngle, Ascent, Descent, Leading, ToUnicode, Type0, Type1, Helvetica,
				Encoding, WinAnsiEncoding, CIDFontType0, CIDFontType2, Type3, MMType1, XRef, ObjStm, Group, P;

			static Std()
			{
				foreach (var field in typeof(Std).GetFields())
				{
					// Each public static field gets the name spelled like the field, so
					// Std.MediaBox is /MediaBox. A field must be named exactly as its PDF key.
					field.SetValue(null, Get(field.Name));
				}
			}
		}
	}

	public class PdfNumber : IPdfObject
	{
		/// <summary>
		/// Caches -1 through 256 at index value + 1, so -1 uses slot 0 and 256 uses slot 257.
		/// </summary>
		static readonly PdfNumber[] small = new PdfNumber[258];
		public readonly double Value;
		readonly int decimals;

		public PdfNumber(double value) : this(value, -1)
		{
		}

		public PdfNumber(double value, int decimals)
		{
			Value = value;
			this.decimals = decimals;
		}

		public PdfObjID ObjID => default;

		internal int IntValue => (int)Value;

		public static PdfNumber GetOrCreate(int value)
		{
			if (value < -1 || value > 256)
			{
				return new PdfNumber(value, 0);
			}
			return small[value + 1] ??= new PdfNumber(value, 0);
		}

		internal static bool TryParse(string text, int dotIndex, out PdfNumber number)
		{
			number = null;
			if (!PdfParserBase.TryParseDouble(text, out var value))
			{
				return false;
			}
			// decimals counts the digits after the dot, so "3.140" with the dot at 1 gives 3. A
			// negative dotIndex means an integer, which gives 0.
			number = new PdfNumber(value, dotIndex < 0 ? 0 : text.Length - dotIndex - 1);
			return true;
		}

		/// <summary>
		/// Without recorded decimals, up to five fraction digits are written, so 1/3 becomes
		/// "0.33333". With decimals 3, 2.5 becomes "2.500". Invariant culture keeps the dot
		/// separator.
		/// </summary>
		public override string ToString() => decimals < 0 ? Value.ToString("0.#####", CultureInfo.InvariantCulture) : Value.ToString("F" + decimals, CultureInfo.InvariantCulture);

		public static class Std
		{
			public static readonly PdfNumber V0 = GetOrCreate(0);
		}
	}

	public class PdfString : IPdfObject
	{
		internal byte[] Bytes;
		public PdfStringFlags Flags;

		public PdfString(byte[] buffer, int offset, int count)
		{
			Bytes = new byte[count];
			Array.Copy(buffer, offset, Bytes, 0, count);
		}

		internal PdfString(string text)
		{
			// Text whose characters are all below 256 is stored as Latin-1. Otherwise it is stored
			// as UTF-16BE behind the FE FF byte-order mark.
			Bytes = text.All(c => c < 256) ? Encoding.Latin1.GetBytes(text) : Encoding.BigEndianUnicode.GetPreamble().Concat(Encoding.BigEndianUnicode.GetBytes(text)).ToArray();
		}

		public PdfObjID ObjID => default;

		/// <summary>
		/// Recognizes that byte-order mark and decodes the remaining bytes as UTF-16BE; anything
		/// else is read as Latin-1.
		/// </summary>
		internal string Text => Bytes.Length >= 2 && Bytes[0] == 0xFE && Bytes[1] == 0xFF ? Encoding.BigEndianUnicode.GetString(Bytes, 2, Bytes.Length - 2) : Encoding.Latin1.GetString(Bytes);

		internal void Clear()
		{
			Bytes = Array.Empty<byte>();
		}
	}

	public class PdfBool : IPdfObject
	{
		/// <summary>
		/// The constructor is private, so every boolean is one of these two shared instances.
		/// </summary>
		public static readonly PdfBool True = new PdfBool(true);
		public static readonly PdfBool False = new PdfBool(false);
		public readonly bool Value;

		PdfBool(bool value)
		{
			Value = value;
		}

		public PdfObjID ObjID => default;

		public override string ToString() => Value ? "true" : "false";
	}

	public class PdfNull : IPdfObject
	{
		public static readonly PdfNull Instance = new PdfNull();

		public PdfObjID ObjID => default;

		public override string ToString() => "null";
	}

	public class PdfArray : IPdfArray
	{
		public bool IsCorruptedObject;

		public PdfObjID ObjID => default;

		public List<IPdfObject> Items { get; } = new List<IPdfObject>();

		public void Add(IPdfObject item) => Items.Add(item);
	}

	public class PdfDict : IPdfDict
	{
		public bool IsCorruptedObject;

		public PdfObjID ObjID => default;

		public Dictionary<PdfName, IPdfObject> Dict { get; } = new Dictionary<PdfName, IPdfObject>();

		public IPdfObject this[PdfName key]
		{
			// A missing key gives null rather than throwing, and the setter overwrites. Add throws
			// on a duplicate key.
			get => Dict.TryGetValue(key, out var v) ? v : null;
			set => Dict[key] = value;
		}

		public void Add(PdfName key, IPdfObject value) => Dict.Add(key, value);
	}

	public class PdfRef : IPdfRef
	{
		readonly GcPdfDocument doc;

		public PdfRef(GcPdfDocument doc, PdfObjID id)
		{
			this.doc = doc;
			ObjID = id;
		}

		public PdfObjID ObjID { get; }

		public PdfRef Ref => this;

		/// <summary>
		/// Looks the object up by its number only. Without a document, it gives null.
		/// </summary>
		internal PdfIndirectObjectBase Resolve() => doc?.Core.GetObject(ObjID.ID);
	}

	public class PdfKeyword : IPdfObject
	{
		internal string Value;

		public PdfKeyword(string keyword)
		{
			Value = keyword;
		}

		public PdfObjID ObjID => default;

		public override string ToString() => Value;
	}

	internal static class PdfKeywords
	{
		/// <summary>
		/// ASCII byte patterns for these keywords, including EI after a space, a line feed or a CR
		/// LF pair.
		/// </summary>
		internal static readonly byte[] EI = Encoding.ASCII.GetBytes("EI");
		internal static readonly byte[] SpaceEI = Encoding.ASCII.GetBytes(" EI");
		internal static readonly byte[] LineFeedEI = Encoding.ASCII.GetBytes("\nEI");
		internal static readonly byte[] CarriageReturnLineFeedEI = Encoding.ASCII.GetBytes("\r\nEI");
		internal static readonly byte[] Obj = Encoding.ASCII.GetBytes("obj");
		internal static readonly byte[] Stream = Encoding.ASCII.GetBytes("stream");
		internal static readonly byte[] Header = Encoding.ASCII.GetBytes("%PDF-");
	}
}
