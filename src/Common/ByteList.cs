/*
 * A growable byte buffer that doubles its array whenever it fills, a plain holder for a raw byte
 * array, and two character helpers: one tests for a hex digit, the other packs two hex digits into
 * a byte.
 */
using System;

namespace GrapeCity.Documents.Common
{
	public class ByteList
	{
		public ByteList() : this(256)
		{
		}

		public ByteList(int capacity)
		{
			// The floor of 4 keeps Add's doubling meaningful even for a requested capacity of 0.
			Buffer = new byte[Math.Max(capacity, 4)];
		}

		public byte[] Buffer { get; private set; }

		public int Count { get; private set; }

		public void Add(byte value)
		{
			if (Count == Buffer.Length)
			{
				var buffer = Buffer;
				Array.Resize(ref buffer, Count * 2);
				Buffer = buffer;
			}
			Buffer[Count++] = value;
		}

		/// <summary>
		/// Only Count resets, so the array and its old bytes stay and are overwritten by later
		/// Adds.
		/// </summary>
		public void Clear() => Count = 0;
	}

	public class ByteSource
	{
		internal readonly byte[] Data;

		public ByteSource(byte[] data)
		{
			Data = data;
		}
	}

	internal static class HexDigitExt
	{
		internal static bool IsHexDigit(this int ch) => ch >= '0' && ch <= '9' || ch >= 'A' && ch <= 'F' || ch >= 'a' && ch <= 'f';

		/// <summary>
		/// Example: 'F' and '3' give 15 &lt;&lt; 4 | 3 = 0xF3.
		/// </summary>
		internal static byte ToHexByte(this int hi, int lo) => (byte)(Nibble(hi) << 4 | Nibble(lo));

		/// <summary>
		/// Any code below '0' maps to 0, which is how a lone final hex digit paired with 0 gets a
		/// zero low nibble.
		/// </summary>
		static int Nibble(int ch) => ch >= 'a' ? ch - 'a' + 10 : ch >= 'A' ? ch - 'A' + 10 : ch >= '0' ? ch - '0' : 0;
	}
}
