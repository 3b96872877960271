/*
 * Holds a loaded PDF's bytes and maps object numbers to where each object lives, parsing and
 * caching objects only when they are first asked for. ReadXref fills that map by walking the
 * startxref chain through classic tables and cross-reference streams. When this fails, Recover
 * rebuilds the object set from a full scan. BuildPages then flattens the page tree into Pages.
 * Wrap keeps a single wrapper per underlying object and type, so every caller shares the same
 * instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GrapeCity.Documents.Pdf;
using GrapeCity.Documents.Pdf.Graphics;
using GrapeCity.Documents.Pdf.Graphics.Images;
using GrapeCity.Documents.Pdf.Localization;
using GrapeCity.Documents.Pdf.Spec;

namespace GrapeCity.Documents.Parsing
{
	internal class DocumentContext
	{
		internal readonly GcPdfDocument Document;
		internal readonly PageCollection Pages = new PageCollection();
		internal IPdfDict Trailer;
		readonly byte[] source;
		readonly ContextualObjectParser parser;
		/// <summary>
		/// Entry values: an offset of 0 or more for an object in the file, -1 for free or unusable,
		/// and -2 minus the stream number for an object inside an object stream (stream 12 is
		/// stored as -14).
		/// </summary>
		readonly Dictionary<int, long> entries = new Dictionary<int, long>();
		/// <summary>
		/// A null value means the object is being read now or could not be found.
		/// </summary>
		readonly Dictionary<int, PdfIndirectObjectBase> objects = new Dictionary<int, PdfIndirectObjectBase>();
		readonly Dictionary<(object, Type), object> wrappers = new Dictionary<(object, Type), object>();

		internal DocumentContext(GcPdfDocument doc, byte[] source)
		{
			Document = doc;
			this.source = source;
			if (source != null)
			{
				parser = new ContextualObjectParser(this, new MemoryStream(source));
			}
		}

		internal T Wrap<T>(object key, Func<T> create) where T : class
		{
			if (key == null)
			{
				return null;
			}
			if (!wrappers.TryGetValue((key, typeof(T)), out var w))
			{
				wrappers.Add((key, typeof(T)), w = create());
			}
			return (T)w;
		}

		internal PdfIndirectObjectBase GetObject(int id)
		{
			if (objects.TryGetValue(id, out var obj))
			{
				return obj;
			}
			// The null placeholder makes a re-entrant request for the same id return null instead
			// of recursing without end.
			objects[id] = null;
			if (entries.TryGetValue(id, out long entry) && entry >= 0)
			{
				parser.SeekTo(entry);
				obj = parser.ReadIndirectObject() as PdfIndirectObjectBase;
				// The parsed object is kept only if its own number matches id; image and form
				// streams are swapped for typed wrappers.
				objects[id] = Typed(obj?.ObjID.ID == id ? obj : null);
			}
			else if (entry < -1)
			{
				// Recovers the stream number: -14 gives -2 - (-14) = 12.
				ReadObjectStream((int)(-2 - entry));
			}
			return objects[id];
		}

		void ReadObjectStream(int id)
		{
			var stream = GetObject(id) as PdfStreamObject;
			var data = stream?.GetBytes();
			if (data == null)
			{
				return;
			}
			var p = new ContextualObjectParser(this, new MemoryStream(data));
			int pos = 0, first = stream.GetInt(PdfName.Std.First, 0), n = stream.GetInt(PdfName.Std.N, 0);
			// The stream begins with N pairs of object number and offset; each offset is measured
			// from First.
			var header = Enumerable.Range(0, 2 * n).Select(i => int.Parse(Token(data, ref pos))).ToArray();
			for (int i = 0; i < n; i++)
			{
				int number = header[2 * i];
				// Loads only objects whose entry points at this stream and that are not already
				// cached, which skips objects left as null placeholders.
				if (entries.TryGetValue(number, out long entry) && entry == -2 - id && objects.GetValueOrDefault(number) == null)
				{
					p.SeekTo(first + header[2 * i + 1]);
					var value = p.ReadObject();
					var obj = value is PdfDict dict ? new PdfDictObject(dict) : value.ToIndirectObject();
					// Objects stored in object streams always have generation 0.
					obj.ObjID = new PdfObjID(number, 0);
					objects[number] = obj;
				}
			}
		}

		PdfIndirectObjectBase Typed(PdfIndirectObjectBase obj)
		{
			var subtype = (obj as PdfStreamObject)?.Get<PdfName>(PdfName.Std.Subtype, true);
			return subtype == PdfName.Std.Image ? new PdfImage((PdfStreamObject)obj) : subtype == PdfName.Std.Form ? new FormXObject((PdfStreamObject)obj) : obj;
		}

		internal byte[] ReadStreamData(long offset, int length)
		{
			// A negative or overlong declared length falls back to the distance to "endstream",
			// with trailing CR and LF trimmed; with no "endstream", the data runs to the end of
			// the file.
			if (length < 0 || offset + length > source.Length)
			{
				int end = source.AsSpan((int)offset).IndexOf("endstream"u8);
				length = end < 0 ? source.Length - (int)offset : end;
				while (length > 0 && (source[offset + length - 1] == '\n' || source[offset + length - 1] == '\r'))
				{
					length--;
				}
			}
			return source.AsSpan((int)offset, length).ToArray();
		}

		static string Token(byte[] data, ref int pos)
		{
			// Skips every byte up to and including space, then reads until whitespace; '<' or '/'
			// end a token unless they start it. Example: "/Type/Page" gives "/Type" and then
			// "/Page".
			while (pos < data.Length && data[pos] <= ' ')
			{
				pos++;
			}
			int start = pos;
			while (pos < data.Length && data[pos] > ' ' && (pos == start || data[pos] != '<' && data[pos] != '/'))
			{
				pos++;
			}
			return Encoding.ASCII.GetString(data, start, pos - start);
		}

		internal bool ReadXref()
		{
			try
			{
				// The last startxref in the file wins; adding 9 skips the keyword itself. Any
				// parse error in the chain is caught below and reported as false.
				int pos = source.AsSpan().LastIndexOf("startxref"u8) + 9;
				long offset = long.Parse(Token(source, ref pos));
				var visited = new HashSet<long>();
				// Remembering visited offsets stops a Prev chain that loops back on itself.
				while (offset >= 0 && visited.Add(offset))
				{
					var trailer = ReadXrefSection(offset);
					// The newest trailer is kept, and since entries are added with TryAdd,
					// sections read later never override earlier ones.
					Trailer ??= trailer;
					if (trailer.TryGetInt(PdfName.Std.XRefStm, out int xrefStream))
					{
						// In a hybrid file the XRefStm section is read as well, for entries that
						// only the stream holds.
						ReadXrefSection(xrefStream);
					}
					offset = trailer.GetInt(PdfName.Std.Prev, -1);
				}
				return Trailer != null;
			}
			catch (Exception)
			{
				return false;
			}
		}

		IPdfDict ReadXrefSection(long offset)
		{
			int pos = (int)offset;
			if (Token(source, ref pos) == "xref")
			{
				for (string token; (token = Token(source, ref pos)) != "trailer";)
				{
					// Each subsection starts with a first object number and a count, followed by
					// that many "offset generation type" entries.
					int start = int.Parse(token), count = int.Parse(Token(source, ref pos));
					for (int i = 0; i < count; i++)
					{
						long entry = long.Parse(Token(source, ref pos));
						// The generation number is read and discarded.
						Token(source, ref pos);
						entries.TryAdd(start + i, Token(source, ref pos) == "n" ? entry : -1);
					}
				}
				parser.SeekTo(pos);
				return (IPdfDict)parser.ReadObject();
			}
			parser.SeekTo(offset);
			var stream = (PdfStreamObject)parser.ReadIndirectObject();
			// W gives the byte width of each of the three fields; every field is read big-endian.
			var widths = stream.Get<IPdfArray>(PdfName.Std.W, true).Items.Select(i => ((PdfNumber)i).IntValue).ToArray();
			// Without Index, the stream covers objects 0 up to Size - 1.
			var index = stream.Get<IPdfArray>(PdfName.Std.Index, true)?.Items.Select(i => ((PdfNumber)i).IntValue).ToArray() ?? new[] { 0, stream.GetInt(PdfName.Std.Size, 0) };
			var data = stream.GetBytes();
			int p = 0;
			for (int section = 0; section < index.Length; section += 2)
			{
				for (int i = 0; i < index[section + 1]; i++)
				{
					var fields = new long[3];
					for (int f = 0; f < 3; f++)
					{
						for (int k = 0; k < widths[f]; k++)
						{
							fields[f] = fields[f] << 8 | data[p++];
						}
					}
					// A type field of width 0 defaults to type 1.
					long type = widths[0] == 0 ? 1 : fields[0];
					// Example: fields (2, 12, 3) mark an object in stream 12, stored as -14.
					entries.TryAdd(index[section] + i, type == 1 ? fields[1] : type == 2 ? -2 - fields[1] : -1);
				}
			}
			return stream;
		}

		internal void Recover()
		{
			var scan = new DocumentParser(new MemoryStream(source));
			if (!scan.Scan())
			{
				throw new PdfException(Strings.CatalogNotFound);
			}
			if (scan.Trailer?.Dict.ContainsKey(PdfName.Std.Encrypt) == true)
			{
				throw new PdfException(Strings.EncryptedDocument);
			}
			// Reference equality keeps separate objects apart even when they compare as equal.
			var typed = new Dictionary<IPdfObject, PdfIndirectObjectBase>(ReferenceEqualityComparer.Instance);
			objects.Clear();
			foreach (var pair in scan.Objects)
			{
				var obj = (PdfIndirectObjectBase)pair.Value;
				if (obj is PdfStreamObject stream)
				{
					// The document is attached before Typed wraps the stream.
					stream.Doc = Document;
					typed[obj] = Typed(obj);
				}
				objects[pair.Key] = typed.GetValueOrDefault(obj) ?? obj;
			}
			foreach (var obj in objects.Values)
			{
				// Swaps references to raw streams for their typed wrappers inside every dictionary
				// and array, so later lookups see image and form objects.
				Retype(obj, typed);
			}
			// The rebuilt trailer holds only Root, pointing at the typed catalog if there is one.
			Trailer = new PdfDict();
			Trailer.Set(PdfName.Std.Root, (IPdfObject)typed.GetValueOrDefault(scan.Catalog) ?? scan.Catalog);
		}

		static void Retype(IPdfObject obj, Dictionary<IPdfObject, PdfIndirectObjectBase> typed)
		{
			// Array items become pairs with null keys, so one loop walks both kinds; the list is a
			// snapshot, so entries can be replaced during the walk.
			var items = obj is IPdfDict dict ? dict.Dict.ToList() : obj is IPdfArray array ? array.Items.Select(i => new KeyValuePair<PdfName, IPdfObject>(null, i)).ToList() : null;
			for (int i = 0; items != null && i < items.Count; i++)
			{
				var value = items[i].Value;
				if (typed.TryGetValue(value, out var t))
				{
					if (obj is IPdfDict d)
					{
						d.Dict[items[i].Key] = t;
					}
					else
					{
						((IPdfArray)obj).Items[i] = t;
					}
				}
				else if (!(value is PdfIndirectObjectBase))
				{
					Retype(value, typed);
				}
			}
		}

		internal bool BuildPages()
		{
			try
			{
				var pages = new List<Page>();
				// Any failure in the tree returns false and leaves the existing Pages untouched.
				AddPages(((IPdfDict)Trailer.GetObject(PdfName.Std.Root)).GetObject(PdfName.Std.Pages), pages, 0);
				Pages.Items.Clear();
				Pages.Items.AddRange(pages);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		void AddPages(IPdfObject node, List<Page> pages, int depth)
		{
			var dict = (IPdfDict)node ?? throw new PdfException(Strings.CatalogNotFound);
			var kids = dict.Get<IPdfArray>(PdfName.Std.Kids, true);
			// A node without Kids is a page; beyond depth 64 a node is also treated as a page,
			// which ends cycles in the tree.
			if (kids == null || depth > 64)
			{
				pages.Add(new Page(Document, dict));
				return;
			}
			foreach (var kid in kids.Items)
			{
				AddPages(kid.Deref(), pages, depth + 1);
			}
		}
	}
}
