/*
 * Indirect-object types carry an object ID. PdfIndirectObject wraps any value, while dictionary
 * and stream objects are themselves dictionaries and return themselves as Value. A stream's bytes
 * come from a file offset read lazily, from raw bytes given at construction, or from replacement
 * content. Content takes priority and is treated as already decoded.
 */
using System.Collections.Generic;
using System.IO;
using GrapeCity.Documents.Parsing;

namespace GrapeCity.Documents.Pdf.Spec
{
	public abstract class PdfIndirectObjectBase : IPdfObject
	{
		internal PdfObjID objID;
		internal bool IsFromFile;

		public PdfObjID ObjID
		{
			get => objID;
			set => objID = value;
		}

		public abstract IPdfObject Value { get; }
	}

	internal class PdfIndirectObject : PdfIndirectObjectBase
	{
		readonly IPdfObject value;

		internal PdfIndirectObject(IPdfObject value)
		{
			this.value = value;
		}

		public override IPdfObject Value => value;
	}

	public class PdfDictObject : PdfIndirectObjectBase, IPdfDict
	{
		public PdfDictObject(PdfDict dict)
		{
			// Shares the source's Dictionary instance, so edits through either object are seen by
			// both.
			Dict = dict.Dict;
		}

		public Dictionary<PdfName, IPdfObject> Dict { get; }

		public override IPdfObject Value => this;
	}

	public class PdfStreamObject : PdfIndirectObjectBase, IPdfDict
	{
		readonly long offset;
		byte[] raw;
		byte[] content;

		public PdfStreamObject(GcPdfDocument doc, PdfDict dict, long dataOffset, PdfObjID id)
		{
			Doc = doc;
			Dict = dict.Dict;
			offset = dataOffset;
			objID = id;
		}

		/// <summary>
		/// Needs rawData or content, because Data reads from Doc only when both are null.
		/// </summary>
		internal PdfStreamObject(Dictionary<PdfName, IPdfObject> dict, byte[] rawData, byte[] content)
		{
			Dict = dict;
			raw = rawData;
			this.content = content;
		}

		/// <summary>
		/// The copy shares the dictionary and byte arrays with the source.
		/// </summary>
		protected PdfStreamObject(PdfStreamObject source) : this(source.Dict, source.raw, source.content)
		{
			Doc = source.Doc;
			offset = source.offset;
			objID = source.objID;
			IsFromFile = source.IsFromFile;
		}

		public Dictionary<PdfName, IPdfObject> Dict { get; }

		public GcPdfDocument Doc { get; internal set; }

		public override IPdfObject Value => this;

		internal bool IsChanged => content != null;

		/// <summary>
		/// File data is read once and kept in raw. A missing Length passes -1.
		/// </summary>
		internal byte[] Data => content ?? (raw ??= Doc.Core.ReadStreamData(offset, this.Get<PdfNumber>(PdfName.Std.Length, true)?.IntValue ?? -1));

		internal Stream Decode(out PdfName imageFilter)
		{
			imageFilter = null;
			var data = new MemoryStream(Data);
			// Replacement content, or a stream with no filters, is returned undecoded.
			if (content != null || !this.TryGetNameArray(PdfName.Std.Filter, out var filters, true) || filters.Length == 0)
			{
				return data;
			}
			var parms = this.GetObject(PdfName.Std.DecodeParms);
			// A single DecodeParms dictionary becomes a one-element array to pair with the filter
			// list.
			var parmsArray = parms is IPdfArray array ? array.Items.ConvertAll(p => p.Deref() as IPdfDict).ToArray() : new[] { parms as IPdfDict };
			var result = ImageFilters.Decode(data, (int)data.Length, filters, parmsArray, out imageFilter, out _, out _, out _);
			if (result != null)
			{
				// Rewinds the decoded stream so callers read from the start. A null result is
				// passed through.
				result.Position = 0;
			}
			return result;
		}

		public Stream GetStream() => Decode(out _);

		internal byte[] GetBytes()
		{
			using (var s = GetStream())
			{
				// Assumes Decode returned a MemoryStream.
				return s == null ? null : ((MemoryStream)s).ToArray();
			}
		}

		internal void SetContent(byte[] data)
		{
			content = data;
			raw = null;
			// Content is stored decoded, so the filters that described the old encoded bytes are
			// dropped with raw.
			Dict.Remove(PdfName.Std.Filter);
			Dict.Remove(PdfName.Std.DecodeParms);
		}
	}
}
