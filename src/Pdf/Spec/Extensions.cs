/*
 * Helpers over the PDF object model: dereferencing, turning arrays into numbers, rectangles and
 * matrices and back, typed dictionary lookups with optional dereferencing, and array accessors.
 * Dictionary lookups report a missing key or a wrong type through a false result or a default
 * value rather than an exception, and they accept a null dictionary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;

namespace GrapeCity.Documents.Pdf.Spec
{
	public static class IPdfObjectExt
	{
		internal static PdfIndirectObjectBase ToIndirectObject(this IPdfObject obj) => new PdfIndirectObject(obj);

		/// <summary>
		/// Resolves at most one reference, then unwraps a PdfIndirectObject. Dictionary and stream
		/// objects come back as themselves, and an unresolvable reference gives null.
		/// </summary>
		internal static IPdfObject Deref(this IPdfObject obj)
		{
			var target = obj is PdfRef r ? r.Resolve() : obj;
			return target is PdfIndirectObject wrapper ? wrapper.Value : target;
		}

		/// <summary>
		/// Non-number items become 0 so positions stay aligned, and a non-array gives an empty
		/// array. For example, [0 0 (x) 792] gives 0, 0, 0, 792.
		/// </summary>
		internal static float[] ToNumbers(this IPdfObject obj) => obj is IPdfArray array ? array.Items.Select(i => (float)((i.Deref() as PdfNumber)?.Value ?? 0)).ToArray() : Array.Empty<float>();

		internal static RectangleF ToRect(this IPdfObject obj)
		{
			var n = obj.ToNumbers();
			// Corners are normalized, so [612 792 0 0] gives 0,0,612,792. Fewer than four numbers
			// give Empty, and extra numbers are ignored.
			return n.Length < 4 ? RectangleF.Empty : RectangleF.FromLTRB(Math.Min(n[0], n[2]), Math.Min(n[1], n[3]), Math.Max(n[0], n[2]), Math.Max(n[1], n[3]));
		}

		internal static Matrix3x2 ToMatrix(this IPdfObject obj)
		{
			var n = obj.ToNumbers();
			// PDF [a b c d e f] maps in order onto M11, M12, M21, M22, M31 and M32. Fewer than six
			// numbers give identity.
			return n.Length < 6 ? Matrix3x2.Identity : new Matrix3x2(n[0], n[1], n[2], n[3], n[4], n[5]);
		}

		internal static PdfArray ToPdfArray(this IEnumerable<IPdfObject> items)
		{
			var array = new PdfArray();
			array.Items.AddRange(items);
			return array;
		}

		internal static PdfArray ToPdfArray(this IEnumerable<float> values) => values.Select(v => (IPdfObject)new PdfNumber(v)).ToPdfArray();

		/// <summary>
		/// RectangleF.Top is the smaller y here, so a rectangle from ToRect writes back as
		/// lower-left then upper-right.
		/// </summary>
		internal static PdfArray ToPdfArray(this RectangleF rect) => new[] { rect.Left, rect.Top, rect.Right, rect.Bottom }.ToPdfArray();
	}

	public static class IPdfDictExt
	{
		public static bool TryGet<T>(this IPdfDict dict, PdfName key, out T value, bool flag)
		{
			value = default;
			if (dict == null || !dict.Dict.TryGetValue(key, out var v))
			{
				return false;
			}
			// Dereferences only when the stored value is not already T, so asking for a PdfRef
			// returns the reference itself.
			if (!(v is T) && flag)
			{
				v = v.Deref();
			}
			if (v is T t)
			{
				value = t;
				return true;
			}
			return false;
		}

		internal static IPdfObject GetObject(this IPdfDict dict, PdfName key) => dict != null && dict.Dict.TryGetValue(key, out var v) ? v.Deref() : null;

		public static T Get<T>(this IPdfDict dict, PdfName key, bool flag) => dict.TryGet<T>(key, out var value, flag) ? value : default;

		public static bool TryGetNameArray(this IPdfDict dict, PdfName key, out PdfName[] value, bool flag)
		{
			var v = dict.GetObject(key);
			// A single name becomes a one-element array, and array items that are not names become
			// null entries.
			value = v is PdfName name ? new[] { name } : v is IPdfArray array ? array.Items.Select(i => i.Deref() as PdfName).ToArray() : null;
			return value != null;
		}

		public static bool TryGetInt(this IPdfDict dict, PdfName key, out int value)
		{
			// IntValue truncates toward zero, so 2.9 reads as 2.
			value = dict.TryGet<PdfNumber>(key, out var n, true) ? n.IntValue : 0;
			return n != null;
		}

		public static int GetInt(this IPdfDict dict, PdfName key, int defaultValue) => dict.TryGetInt(key, out var v) ? v : defaultValue;

		internal static float GetFloat(this IPdfDict dict, PdfName key, float defaultValue) => dict.TryGet<PdfNumber>(key, out var n, true) ? (float)n.Value : defaultValue;

		public static bool TryGetBool(this IPdfDict dict, PdfName key, out bool value)
		{
			value = dict.TryGet<PdfBool>(key, out var b, true) && b.Value;
			// The return value says whether the key held a boolean. value is false whenever it did
			// not.
			return b != null;
		}

		public static bool GetBool(this IPdfDict dict, PdfName key, bool defaultValue) => dict.TryGetBool(key, out var v) ? v : defaultValue;

		public static bool TryGetValue(this IPdfDict dict, PdfName key, out IPdfObject value) => dict.Dict.TryGetValue(key, out value);

		public static void Set(this IPdfDict dict, PdfName key, IPdfObject value) => dict.Dict[key] = value;

		public static bool Remove(this IPdfDict dict, PdfName key) => dict.Dict.Remove(key);
	}

	public static class IPdfArrayExt
	{
		public static int Count(this IPdfArray array) => array.Items.Count;

		public static IPdfObject GetItem(this IPdfArray array, int index) => array.Items[index];

		public static void Set(this IPdfArray array, int index, IPdfObject value) => array.Items[index] = value;
	}
}
