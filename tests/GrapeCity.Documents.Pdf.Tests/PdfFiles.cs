/*
 * Test helpers that write PDF files as text, load, save and reload GcPdfDocument instances through
 * memory streams, and parse or write single objects. Text and Bytes use Latin-1, so each char is
 * one byte, which keeps string lengths and indexes equal to byte lengths and offsets.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using GrapeCity.Documents.Parsing;
using GrapeCity.Documents.Pdf;
using GrapeCity.Documents.Pdf.Graphics;
using GrapeCity.Documents.Pdf.Spec;

namespace GcPdf.Tests
{
	// Builds the test PDFs in code: bodies of objects 1, 2, ... (bytes as Latin-1 text), with a classic xref or an xref stream.
	static class PdfFiles
	{
		internal static byte[] Bytes(string text) => Encoding.Latin1.GetBytes(text);

		internal static string Text(byte[] data) => Encoding.Latin1.GetString(data);

		/// <summary>
		/// /Length counts characters, which equals the byte count under Latin-1.
		/// </summary>
		internal static string Stream(string dict, string data) => $"<< {dict} /Length {data.Length} >>\nstream\n{data}\nendstream";

		internal static string Flate(string data)
		{
			var output = new MemoryStream();
			// ZLibStream adds the zlib header and checksum that FlateDecode expects. It must be
			// disposed before the output is read so that the last block is written.
			using (var z = new ZLibStream(output, CompressionLevel.Optimal))
			{
				z.Write(Bytes(data));
			}
			return Text(output.ToArray());
		}

		internal static byte[] BuildWithTrailer(string trailer, params string[] objects)
		{
			var text = new StringBuilder("%PDF-1.7\n");
			var offsets = new List<int>();
			for (int i = 0; i < objects.Length; i++)
			{
				// The offset is taken before the object is appended, so object i + 1 starts at
				// offsets[i].
				offsets.Add(text.Length);
				text.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
			}
			int xref = text.Length;
			// Each entry has ten offset digits, five generation digits, a type letter and CR LF,
			// 20 bytes in all. Entry 0 is the free head with generation 65535.
			text.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f\r\n");
			offsets.ForEach(o => text.Append($"{o:D10} 00000 n\r\n"));
			text.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R {trailer} >>\nstartxref\n{xref}\n%%EOF\n");
			return Bytes(text.ToString());
		}

		internal static byte[] Build(params string[] objects) => BuildWithTrailer("", objects);

		// Objects that are not streams go into one object stream; the xref is a stream.
		internal static byte[] BuildWithXrefStream(params string[] objects)
		{
			var text = new StringBuilder("%PDF-1.7\n");
			var entries = new byte[objects.Length + 3][];
			var packed = new StringBuilder();
			var header = new StringBuilder();
			int index = 0, objStm = objects.Length + 1;
			for (int i = 0; i < objects.Length; i++)
			{
				if (objects[i].Contains("stream\n"))
				{
					// With /W [1 4 2] an entry is a type byte, four bytes of offset or stream
					// number, and two of generation or index. Only the low two offset bytes are
					// set, so offsets must stay below 65536.
					entries[i + 1] = new byte[] { 1, 0, 0, (byte)(text.Length >> 8), (byte)text.Length, 0, 0 };
					text.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
					continue;
				}
				header.Append($"{i + 1} {packed.Length} ");
				packed.Append(objects[i] + "\n");
				// The object stream number and the index each take one byte, so both must stay
				// below 256.
				entries[i + 1] = new byte[] { 2, 0, 0, 0, (byte)objStm, 0, (byte)index++ };
			}
			entries[objStm] = new byte[] { 1, 0, 0, (byte)(text.Length >> 8), (byte)text.Length, 0, 0 };
			// /First is the length of the number pairs, which is where the object bodies begin;
			// the offsets in the pairs count from there.
			text.Append($"{objStm} 0 obj\n{Stream($"/Type /ObjStm /N {index} /First {header.Length} /Filter /FlateDecode", Flate(header.ToString() + packed))}\nendobj\n");
			int xref = text.Length;
			entries[0] = new byte[7];
			entries[objStm + 1] = new byte[] { 1, 0, 0, (byte)(xref >> 8), (byte)xref, 0, 0 };
			var table = Text(entries.SelectMany(e => e).ToArray());
			text.Append($"{objStm + 1} 0 obj\n{Stream($"/Type /XRef /Size {objStm + 2} /W [1 4 2] /Root 1 0 R", table)}\nendobj\nstartxref\n{xref}\n%%EOF\n");
			return Bytes(text.ToString());
		}

		// A one-page document: catalog 1, pages 2, page 3 (with the given entries), content 4, then the extra objects from 5 on.
		internal static byte[] Page(string content, string resources = "", string pageEntries = "", params string[] extra) =>
			Build(new[] { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
				$"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] /Resources << {resources} >> /Contents 4 0 R {pageEntries} >>", Stream("", content) }.Concat(extra).ToArray());

		internal static GcPdfDocument Load(byte[] data)
		{
			var doc = new GcPdfDocument();
			doc.Load(new MemoryStream(data));
			return doc;
		}

		/// <summary>
		/// A save and load in memory, used to check that edits survive serialization.
		/// </summary>
		internal static GcPdfDocument Reload(GcPdfDocument doc) => Load(Save(doc));

		internal static byte[] Save(GcPdfDocument doc)
		{
			var output = new MemoryStream();
			doc.Save(output);
			return output.ToArray();
		}

		internal static string ContentOf(Page page) => Text(((MemoryStream)page.GetStream()).ToArray());

		internal static IPdfObject Parse(string text) => new ContextualObjectParser(new GcPdfDocument().Core, new MemoryStream(Bytes(text))).ReadObject();

		internal static string Write(IPdfObject obj)
		{
			var output = new MemoryStream();
			new ContentWriter(null, output, null, false).Write(obj);
			return Text(output.ToArray());
		}
	}
}
