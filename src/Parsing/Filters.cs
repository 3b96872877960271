/*
 * Stream decoding filters. ByteFilter reads the encoded input into an array and hands it to a
 * subclass's Decode. It then writes the result, or nothing when Decode returns null, which marks
 * failure. Flate and LZW output then passes through Predict, which undoes TIFF or PNG row
 * prediction as the decode parameters ask.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using GrapeCity.Documents.Common;
using GrapeCity.Documents.Pdf.Spec;

namespace GrapeCity.Documents.Parsing
{
	internal abstract class ByteFilter : ImageFilters
	{
		protected override bool DecodeCore(Stream input, Stream output, int length, IPdfDict decodeParms)
		{
			// A negative length reads to the end of the input; the array is then shrunk to the
			// bytes actually read.
			var data = new byte[length < 0 ? input.Length - input.Position : length];
			Array.Resize(ref data, input.ReadAtLeast(data, data.Length, false));
			var result = Decode(data, decodeParms);
			output.Write(result ?? Array.Empty<byte>());
			return result != null;
		}

		protected abstract byte[] Decode(byte[] data, IPdfDict decodeParms);

		protected static byte[] Predict(byte[] data, IPdfDict decodeParms)
		{
			// A missing predictor or 1 means none. 2 applies byte-wise differencing to each row,
			// and any larger value is read as PNG, with a filter-type byte before each row.
			int predictor = decodeParms.GetInt(PdfName.Std.Predictor, 1);
			if (predictor < 2)
			{
				return data;
			}
			int colors = decodeParms.GetInt(PdfName.Std.Colors, 1), bits = decodeParms.GetInt(PdfName.Std.BitsPerComponent, 8);
			// Example: Colors 3, BitsPerComponent 8 and Columns 100 give bpp 3, rowLength 300 and
			// a PNG step of 301.
			int bpp = Math.Max(1, colors * bits / 8), rowLength = (colors * bits * decodeParms.GetInt(PdfName.Std.Columns, 1) + 7) / 8;
			var output = new MemoryStream();
			var prev = new byte[rowLength];
			int step = predictor == 2 ? rowLength : rowLength + 1;
			for (int pos = 0; pos < data.Length; pos += step)
			{
				int type = predictor == 2 ? 1 : data[pos];
				var row = new byte[rowLength];
				// Skips the type byte; a short final row is zero-padded.
				Array.Copy(data, pos + step - rowLength, row, 0, Math.Max(0, Math.Min(rowLength, data.Length - pos - step + rowLength)));
				for (int i = 0; i < rowLength; i++)
				{
					int left = i >= bpp ? row[i - bpp] : 0, up = prev[i], upLeft = i >= bpp ? prev[i - bpp] : 0;
					int p = left + up - upLeft, pa = Math.Abs(p - left), pb = Math.Abs(p - up), pc = Math.Abs(p - upLeft);
					// Byte addition wraps modulo 256; type 4 is the Paeth choice among left, up
					// and up-left, and unknown types leave the row as read.
					row[i] += (byte)(type == 1 ? left : type == 2 ? up : type == 3 ? (left + up) / 2 : type == 4 ? (pa <= pb && pa <= pc ? left : pb <= pc ? up : upLeft) : 0);
				}
				output.Write(row);
				prev = row;
			}
			return output.ToArray();
		}
	}

	internal class FlateFilter : ByteFilter
	{
		internal static readonly FlateFilter Instance = new FlateFilter();

		protected override byte[] Decode(byte[] data, IPdfDict decodeParms)
		{
			var output = new MemoryStream();
			try
			{
				using (var z = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress))
				{
					z.CopyTo(output);
				}
			}
			catch (InvalidDataException)
			{
				// Corrupt or truncated data keeps whatever was inflated before the error; only a
				// complete failure yields null.
				if (output.Length == 0)
				{
					return null;
				}
			}
			return Predict(output.ToArray(), decodeParms);
		}

		internal static byte[] Encode(byte[] data)
		{
			var output = new MemoryStream();
			using (var z = new ZLibStream(output, CompressionLevel.Optimal))
			{
				z.Write(data);
			}
			return output.ToArray();
		}
	}

	internal class RunLengthFilter : ByteFilter
	{
		internal static readonly RunLengthFilter Instance = new RunLengthFilter();

		protected override byte[] Decode(byte[] data, IPdfDict decodeParms)
		{
			var output = new List<byte>();
			// A length byte n below 128 copies n + 1 literal bytes, n above 128 repeats the next
			// byte 257 - n times, and 128 ends the data. Example: 0xFE 0x41 gives three 0x41
			// bytes.
			for (int i = 0; i < data.Length && data[i] != 128;)
			{
				int n = data[i++];
				if (n < 128)
				{
					output.AddRange(data.AsSpan(i, Math.Min(n + 1, data.Length - i)));
					i += n + 1;
				}
				else if (i < data.Length)
				{
					for (int k = 0; k < 257 - n; k++)
					{
						output.Add(data[i]);
					}
					i++;
				}
			}
			return output.ToArray();
		}
	}

	internal class Ascii85Filter : ByteFilter
	{
		internal static readonly Ascii85Filter Instance = new Ascii85Filter();

		/// <summary>
		/// Five characters from '!' to 'u' form a base-85 group of four bytes; 'z' stands for four
		/// zero bytes only at a group boundary, '~' ends the data, and every other character,
		/// including whitespace, is skipped.
		/// </summary>
		protected override byte[] Decode(byte[] data, IPdfDict decodeParms)
		{
			var output = new List<byte>();
			long group = 0;
			int count = 0;
			foreach (var c in data)
			{
				if (c == '~')
				{
					break;
				}
				if (c == 'z' && count == 0)
				{
					output.AddRange(new byte[4]);
				}
				else if (c >= '!' && c <= 'u')
				{
					group = group * 85 + c - '!';
					if (++count == 5)
					{
						output.AddRange(new[] { (byte)(group >> 24), (byte)(group >> 16), (byte)(group >> 8), (byte)group });
						group = count = 0;
					}
				}
			}
			// A final group of k characters is padded with 'u' (84) and yields k - 1 bytes, so 2
			// characters give 1 byte and a single leftover character is dropped.
			if (count > 1)
			{
				for (int i = count; i < 5; i++)
				{
					group = group * 85 + 84;
				}
				for (int i = 0; i < count - 1; i++)
				{
					output.Add((byte)(group >> (24 - 8 * i)));
				}
			}
			return output.ToArray();
		}
	}

	internal class AsciiHexFilter : ByteFilter
	{
		internal static readonly AsciiHexFilter Instance = new AsciiHexFilter();

		protected override byte[] Decode(byte[] data, IPdfDict decodeParms)
		{
			var output = new List<byte>();
			// Holds the first digit of the current pair, or -1 when no digit is pending.
			int high = -1;
			foreach (int c in data)
			{
				if (c == '>')
				{
					break;
				}
				if (c.IsHexDigit())
				{
					if (high < 0)
					{
						high = c;
					}
					else
					{
						output.Add(high.ToHexByte(c));
						high = -1;
					}
				}
			}
			// An odd final digit is decoded as if followed by 0: "A" gives 0xA0.
			if (high >= 0)
			{
				output.Add(high.ToHexByte(0));
			}
			return output.ToArray();
		}
	}

	internal class LzwFilter : ByteFilter
	{
		internal static readonly LzwFilter Instance = new LzwFilter();

		protected override byte[] Decode(byte[] data, IPdfDict decodeParms)
		{
			// With the default EarlyChange of 1, the code width grows one code earlier than the
			// table alone would require.
			int early = decodeParms.GetInt(PdfName.Std.EarlyChange, 1);
			var output = new List<byte>();
			var table = new List<byte[]>();
			byte[] prev = null;
			int codeLength = 9, pos = 0, buffer = 0, bits = 0;
			for (;;)
			{
				while (bits < codeLength && pos < data.Length)
				{
					// Keeping 24 bits is enough for a 12-bit code plus the 8 bits just added.
					buffer = (buffer << 8 | data[pos++]) & 0xFFFFFF;
					bits += 8;
				}
				if (bits < codeLength)
				{
					break;
				}
				bits -= codeLength;
				int code = buffer >> bits & (1 << codeLength) - 1;
				if (code == 257)
				{
					break;
				}
				// Clear (256), or the first code, resets the table to 258 entries: 256 single
				// bytes plus the clear and end codes.
				if (code == 256 || table.Count == 0)
				{
					table.Clear();
					for (int i = 0; i < 258; i++)
					{
						table.Add(new[] { (byte)i });
					}
					codeLength = 9;
					prev = null;
					if (code == 256)
					{
						continue;
					}
				}
				// A code equal to the next free index is the previous entry plus its own first
				// byte; any other unknown code stops decoding.
				byte[] entry = code < table.Count ? table[code] : prev != null && code == table.Count ? [.. prev, prev[0]] : null;
				if (entry == null)
				{
					break;
				}
				output.AddRange(entry);
				if (prev != null)
				{
					table.Add([.. prev, entry[0]]);
				}
				prev = entry;
				// Example: with early 1 and 511 entries, 512 >= 1 << 9, so codes become 10 bits
				// wide; widths never exceed 12.
				if (table.Count + early >= 1 << codeLength && codeLength < 12)
				{
					codeLength++;
				}
			}
			return Predict(output.ToArray(), decodeParms);
		}
	}

	internal class PassThroughFilter : ByteFilter
	{
		internal static readonly PassThroughFilter Instance = new PassThroughFilter();

		protected override byte[] Decode(byte[] data, IPdfDict decodeParms) => data;
	}
}
