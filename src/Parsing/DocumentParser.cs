/*
 * Rebuilds a PDF object table by scanning the whole file for id generation obj headers instead of
 * reading a cross-reference table. Scan reads the header version, tests the token at each line
 * start, and collects indirect objects into Objects keyed by object number. It also keeps the last
 * trailer dictionary. It then replaces every reference inside the collected objects with its
 * target and finds the catalog via the trailer's Root entry or, failing that, any object typed as
 * a catalog.
 */
using GrapeCity.Documents.Imaging;
using GrapeCity.Documents.Pdf;
using GrapeCity.Documents.Pdf.Localization;
using GrapeCity.Documents.Pdf.Log;
using GrapeCity.Documents.Pdf.Spec;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GrapeCity.Documents.Parsing
{
	internal class DocumentParser : ObjectParserBase
	{
		public DocumentParser(Stream stream) : base(stream)
		{
		}

		/// <summary>
		/// Follows reference chains from object number id and returns the final value, unwrapping
		/// indirect objects. A missing number or a cycle, caught by the visited set, yields
		/// PdfNull, and generation numbers are ignored.
		/// </summary>
		private IPdfObject ResolveObject(int id)
		{
			HashSet<int> visited = new HashSet<int>();
			IPdfObject iPdfObject;
			while (visited.Add(id) && this.Objects.TryGetValue(id, out iPdfObject))
			{
				IPdfRef iPdfRef = iPdfObject as IPdfRef;
				if (iPdfRef != null)
				{
					id = iPdfRef.Ref.ObjID.ID;
					continue;
				}
				PdfIndirectObjectBase pdfIndirectObjectBase = iPdfObject as PdfIndirectObjectBase;
				if (pdfIndirectObjectBase != null)
				{
					return pdfIndirectObjectBase.Value;
				}
				return iPdfObject;
			}
			return PdfNull.Instance;
		}

		/// <summary>
		/// Replaces references in place with resolved values, recursing into nested dictionaries
		/// and arrays; a resolved value is not itself searched again.
		/// </summary>
		private void ResolveDictRefs(IPdfDict dict)
		{
			foreach (PdfName pdfName in dict.Dict.Keys)
			{
				IPdfObject iPdfObject = dict.Dict[pdfName];
				IPdfRef iPdfRef = iPdfObject as IPdfRef;
				if (iPdfRef != null)
				{
					dict.Dict[pdfName] = this.ResolveObject(iPdfRef.Ref.ObjID.ID);
				}
				else
				{
					IPdfDict iPdfDict = iPdfObject as IPdfDict;
					if (iPdfDict != null)
					{
						this.ResolveDictRefs(iPdfDict);
					}
					else
					{
						IPdfArray iPdfArray = iPdfObject as IPdfArray;
						if (iPdfArray != null)
						{
							this.ResolveArrayRefs(iPdfArray);
						}
					}
				}
			}
		}

		private void ResolveArrayRefs(IPdfArray array)
		{
			int count = IPdfArrayExt.Count(array);
			for (int i = 0; i < count; i++)
			{
				IPdfObject item = IPdfArrayExt.GetItem(array, i);
				IPdfRef iPdfRef = item as IPdfRef;
				if (iPdfRef != null)
				{
					IPdfArrayExt.Set(array, i, this.ResolveObject(iPdfRef.Ref.ObjID.ID));
				}
				else
				{
					IPdfDict iPdfDict = item as IPdfDict;
					if (iPdfDict != null)
					{
						this.ResolveDictRefs(iPdfDict);
					}
					else
					{
						IPdfArray iPdfArray = item as IPdfArray;
						if (iPdfArray != null)
						{
							this.ResolveArrayRefs(iPdfArray);
						}
					}
				}
			}
		}

		/// <summary>
		/// Called after the trailer keyword and returns false only at end of stream. If no &lt;&lt;
		/// follows, or the dictionary fails to parse, the stream goes back to the saved position
		/// and trailer stays null so scanning continues.
		/// </summary>
		private bool TryReadTrailer(out IPdfDict trailer)
		{
			trailer = null;
			long position = this.StreamPosition - 1L;
			if (base.SkipWhitespace() < 0)
			{
				return false;
			}
			if (this.SkipComments() < 0)
			{
				return false;
			}
			if (this.CurrentByte != 60)
			{
				this.SeekTo(position);
				return true;
			}
			this.CurrentByte = this.Input.ReadByte();
			if (this.CurrentByte != 60)
			{
				this.SeekTo(position);
				return true;
			}
			try
			{
				trailer = this.ReadDictionary();
			}
			catch
			{
				this.SeekTo(position);
			}
			return true;
		}

		/// <summary>
		/// Checks whether token begins an id generation obj header followed by something that can
		/// start an object, and if so rewinds to start and parses the whole indirect object.
		/// Returns false only at end of stream; a non-matching token returns true with obj null.
		/// </summary>
		private bool TryReadObjectAt(string token, long start, out IPdfObject obj)
		{
			obj = null;
			int id;
			if (!int.TryParse(token, out id))
			{
				return true;
			}
			if (this.SkipBlanks() < 0)
			{
				return false;
			}
			string s = this.ReadToken();
			int generation;
			if (!int.TryParse(s, out generation))
			{
				return true;
			}
			if (this.SkipBlanks() < 0)
			{
				return false;
			}
			string keyword = this.ReadToken();
			if (keyword != "obj")
			{
				return true;
			}
			if (this.SkipBlanks() < 0)
			{
				return false;
			}
			// The byte after obj must be able to begin an object or be a comment or line break;
			// otherwise nothing is parsed here.
			if (this.CurrentByte != 60 && this.CurrentByte != 37 && this.CurrentByte != 13 && this.CurrentByte != 10 && "[(/+-.0123456789".IndexOf((char)this.CurrentByte) < 0)
			{
				return true;
			}
			this.SeekTo(start);
			obj = this.ReadIndirectObject();
			return true;
		}

		public bool Scan()
		{
			this.Version = null;
			this.SeekTo(0L);
			if (this.MatchKeyword(PdfKeywords.Header))
			{
				this.Version = this.ReadToken();
			}
			base.SkipWhitespace();
			this.SkipComments();
			IPdfDict trailer = null;
			while (this.CurrentByte >= 0)
			{
				// Start of the token whose first byte is already in CurrentByte, used to rewind
				// before parsing an object.
				long position = this.StreamPosition - 1L;
				string text = this.ReadToken();
				// Each trailer keyword replaces the earlier result, so the last one in the file
				// wins, even when it yields null.
				if (text == "trailer")
				{
					if (!this.TryReadTrailer(out trailer))
					{
						break;
					}
				}
				else
				{
					IPdfObject iPdfObject;
					if (!this.TryReadObjectAt(text, position, out iPdfObject))
					{
						break;
					}
					if (iPdfObject != null)
					{
						// Keyed by object number only, so a later definition of the same number
						// replaces an earlier one.
						this.Objects[iPdfObject.ObjID.ID] = iPdfObject;
					}
				}
				if (this.SkipToLineEnd() > 0)
				{
					this.SkipLineBreaks();
				}
			}
			// References are resolved only after all objects are collected, since one may point
			// forward in the file.
			foreach (PdfIndirectObjectBase pdfIndirectObjectBase in this.Objects.Values)
			{
				IPdfDict iPdfDict = pdfIndirectObjectBase as IPdfDict;
				if (iPdfDict != null)
				{
					this.ResolveDictRefs(iPdfDict);
				}
				else
				{
					IPdfArray iPdfArray = pdfIndirectObjectBase.Value as IPdfArray;
					if (iPdfArray != null)
					{
						this.ResolveArrayRefs(iPdfArray);
					}
				}
			}
			IPdfRef pdfRef;
			// If Root resolves to something other than a dictionary, Catalog stays null and the
			// fallback search runs.
			if (trailer != null && IPdfDictExt.TryGet<IPdfRef>(trailer, PdfName.Std.Root, out pdfRef, true))
			{
				this.Catalog = (this.ResolveObject(pdfRef.Ref.ObjID.ID) as IPdfDict);
			}
			this.Trailer = trailer;
			if (this.Catalog == null)
			{
				// Fallback: the first object, in dictionary enumeration order, whose Type is
				// Catalog.
				foreach (PdfIndirectObjectBase pdfIndirectObjectBase2 in this.Objects.Values)
				{
					IPdfDict iPdfDict2 = pdfIndirectObjectBase2 as IPdfDict;
					if (iPdfDict2 != null && IPdfDictExt.Get<PdfName>(iPdfDict2, PdfName.Std.Type, true) == PdfName.Std.Catalog)
					{
						this.Catalog = iPdfDict2;
						break;
					}
				}
			}
			if (this.Catalog == null)
			{
				GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Error, Strings.CatalogNotFound));
				return false;
			}
			return true;
		}

		/// <summary>
		/// A scan runs without a document, so references it creates belong to none.
		/// </summary>
		public override GcPdfDocument Document
		{
			get
			{
				return null;
			}
		}

		public readonly Dictionary<int, IPdfObject> Objects = new Dictionary<int, IPdfObject>();

		/// <summary>
		/// Token after the header keyword, or null when the header does not match at offset 0.
		/// </summary>
		public string Version;

		public IPdfDict Catalog;

		public IPdfDict Trailer;
	}
}
