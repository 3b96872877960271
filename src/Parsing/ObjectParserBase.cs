/*
 * Reads full PDF object syntax for derived parsers. ReadObject dispatches on the first byte and,
 * for a leading digit, looks ahead for an id generation R reference. ReadIndirectObject parses an
 * id generation obj header into the shared ObjectId field and reads and wraps the value. A
 * dictionary followed by the stream keyword becomes a stream object that records where its data
 * begins. Unknown words go to the virtual HandleUnknownKeyword.
 */
using GrapeCity.Documents.Pdf;
using GrapeCity.Documents.Pdf.Localization;
using GrapeCity.Documents.Pdf.Log;
using GrapeCity.Documents.Pdf.Parser;
using GrapeCity.Documents.Pdf.Spec;
using System.IO;

namespace GrapeCity.Documents.Parsing
{
	internal abstract class ObjectParserBase : PdfParserBase
	{
		public ObjectParserBase(Stream stream) : base(stream)
		{
		}

		/// <summary>
		/// Called with a digit in CurrentByte. Collects characters up to a delimiter, accepting
		/// digits and at most one dot, and returns either a number or, for an integer followed by
		/// another integer and R, a reference. Any other character makes the token invalid, logged
		/// and returned as null.
		/// </summary>
		private IPdfObject ReadNumberOrReference()
		{
			this.TextBuffer.Clear();
			this.TextBuffer.Append((char)this.CurrentByte);
			int dotIndex = (this.CurrentByte == 46) ? 0 : -1;
			bool invalid = false;
			for (;;)
			{
				this.CurrentByte = this.Input.ReadByte();
				if (PdfParserBase.IsDelimiter(this.CurrentByte))
				{
					break;
				}
				if (this.CurrentByte == 46)
				{
					if (dotIndex >= 0)
					{
						invalid = true;
					}
					else
					{
						dotIndex = this.TextBuffer.Length;
					}
					this.TextBuffer.Append('.');
				}
				else if (this.CurrentByte >= 48 && this.CurrentByte <= 57)
				{
					this.TextBuffer.Append((char)this.CurrentByte);
				}
				else
				{
					invalid = true;
					this.TextBuffer.Append((char)this.CurrentByte);
				}
			}
			if (invalid)
			{
				GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, string.Format(Strings.InvalidNumber, this.TextBuffer.ToString()), this.StreamPosition));
				return null;
			}
			string text = this.TextBuffer.ToString();
			// Decimal numbers are returned directly and never start a reference.
			if (dotIndex >= 0)
			{
				PdfNumber pdfNumber;
				if (PdfNumber.TryParse(text, dotIndex, out pdfNumber))
				{
					return pdfNumber;
				}
				GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, string.Format(Strings.InvalidNumber, text), this.StreamPosition));
				return null;
			}
			int intValue;
			bool isInt = PdfParserBase.TryParseInt(text, out intValue);
			double doubleValue = 0.0;
			// An integer too large for int falls back to a double value.
			if (!isInt && !PdfParserBase.TryParseDouble(text, out doubleValue))
			{
				GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, string.Format(Strings.InvalidNumber, text), this.StreamPosition));
				return null;
			}
			this.SkipWhitespace();
			// Saved so the look-ahead can be undone; at end of stream there is no read byte to
			// step back over.
			long position = (this.CurrentByte < 0) ? this.Input.Position : (this.Input.Position - 1L);
			int generation;
			// Example: 12 0 R gives PdfRef(12, 0). With 12 0 obj or 12 0 re, the R test fails, so
			// 12 is returned with the stream rewound to the 0.
			if (this.CurrentByte >= 48 && this.CurrentByte <= 57 && this.TryReadInt(out generation) && PdfParserBase.IsWhitespace(this.CurrentByte))
			{
				this.SkipWhitespace();
				if (this.CurrentByte == 82)
				{
					this.CurrentByte = this.Input.ReadByte();
					// R must end at a delimiter, so an operator such as RG is not taken for a
					// reference.
					if (PdfParserBase.IsDelimiter(this.CurrentByte))
					{
						if (!isInt)
						{
							// An object number that overflowed int is stored as int.MaxValue.
							intValue = int.MaxValue;
						}
						return new PdfRef(this.Document, new PdfObjID(intValue, generation));
					}
				}
			}
			this.SeekTo(position);
			if (!isInt)
			{
				return new PdfNumber(doubleValue, 0);
			}
			return PdfNumber.GetOrCreate(intValue);
		}

		/// <summary>
		/// Reads an id generation obj header into id, requiring whitespace after each number and a
		/// delimiter after obj. Returns false on any mismatch or end of stream, possibly with id
		/// partly filled.
		/// </summary>
		protected bool TryReadObjectId(out PdfObjID id)
		{
			id = default(PdfObjID);
			if (this.SkipWhitespaceAndComments() < 0)
			{
				return false;
			}
			if (!this.TryReadInt(out id.ID))
			{
				return false;
			}
			if (!PdfParserBase.IsWhitespace(this.CurrentByte))
			{
				return false;
			}
			if (this.SkipWhitespace() < 0)
			{
				return false;
			}
			if (!this.TryReadInt(out id.Gen))
			{
				return false;
			}
			if (!PdfParserBase.IsWhitespace(this.CurrentByte))
			{
				return false;
			}
			if (this.SkipWhitespace() < 0)
			{
				return false;
			}
			if (!this.MatchKeyword(PdfKeywords.Obj))
			{
				return false;
			}
			return PdfParserBase.IsDelimiter(this.CurrentByte);
		}

		/// <summary>
		/// An empty or missing token throws PdfParserException; any other unknown word is logged
		/// and becomes null.
		/// </summary>
		protected virtual IPdfObject HandleUnknownKeyword(string keyword)
		{
			if (string.IsNullOrEmpty(keyword))
			{
				throw new PdfParserException("Invalid PDF stream.", this.StreamPosition);
			}
			GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, "Unknown identificator [" + keyword + "].", this.StreamPosition));
			return null;
		}

		public override IPdfObject ReadObject()
		{
			if (this.SkipWhitespaceAndComments() < 0)
			{
				GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, Strings.InvalidEOF, this.StreamPosition));
				return null;
			}
			if (this.CurrentByte == 47)
			{
				return this.ReadName();
			}
			if (this.CurrentByte == 40)
			{
				return this.ReadLiteralString();
			}
			if (this.CurrentByte == 91)
			{
				return this.ReadArray();
			}
			if (this.CurrentByte == 60)
			{
				this.CurrentByte = this.Input.ReadByte();
				if (this.CurrentByte < 0)
				{
					GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, Strings.InvalidEOFAfterLessThan, this.StreamPosition));
					return null;
				}
				if (this.CurrentByte == 60)
				{
					return base.ReadDictionary();
				}
				return this.ReadHexString();
			}
			else
			{
				// A leading sign or dot is read as a plain number, never as a reference.
				if (this.CurrentByte == 46 || this.CurrentByte == 45 || this.CurrentByte == 43)
				{
					return this.ReadNumber();
				}
				if (this.CurrentByte >= 48 && this.CurrentByte <= 57)
				{
					return this.ReadNumberOrReference();
				}
				string text = this.ReadToken();
				if (text != null)
				{
					if (!(text == "true"))
					{
						if (!(text == "false"))
						{
							// undefined is accepted as another spelling of null.
							if (text == "null" || text == "undefined")
							{
								return PdfNull.Instance;
							}
						}
						else
						{
							return PdfBool.False;
						}
					}
					else
					{
						return PdfBool.True;
					}
				}
				return this.HandleUnknownKeyword(text);
			}
		}

		/// <summary>
		/// Returns null if the header or value cannot be read. Non-dictionary values are wrapped by
		/// ToIndirectObject; a dictionary becomes a stream object when stream follows, otherwise a
		/// dictionary object.
		/// </summary>
		public IPdfObject ReadIndirectObject()
		{
			if (!this.TryReadObjectId(out this.ObjectId))
			{
				return null;
			}
			IPdfObject iPdfObject = this.ReadObject();
			if (iPdfObject == null)
			{
				return null;
			}
			PdfIndirectObjectBase pdfIndirectObjectBase;
			PdfDict pdfDict = iPdfObject as PdfDict;
			if (pdfDict == null)
			{
				pdfIndirectObjectBase = IPdfObjectExt.ToIndirectObject(iPdfObject);
				pdfIndirectObjectBase.IsFromFile = true;
				pdfIndirectObjectBase.objID = this.ObjectId;
				return pdfIndirectObjectBase;
			}
			// Position right after the dictionary, restored if no valid stream keyword follows.
			long position = this.StreamPosition;
			if (this.SkipWhitespaceAndComments() >= 0 && this.MatchKeyword(PdfKeywords.Stream))
			{
				// Spaces and tabs before the line end are tolerated.
				while (this.CurrentByte == 32 || this.CurrentByte == 9)
				{
					this.CurrentByte = this.Input.ReadByte();
				}
				pdfIndirectObjectBase = null;
				// Data starts after LF or after CR LF. After a lone CR, data starts at the byte
				// just read, hence Position - 1.
				if (this.CurrentByte == 10)
				{
					pdfIndirectObjectBase = new PdfStreamObject(this.Document, pdfDict, this.Input.Position, this.ObjectId);
				}
				else if (this.CurrentByte == 13)
				{
					this.CurrentByte = this.Input.ReadByte();
					if (this.CurrentByte >= 0)
					{
						if (this.CurrentByte == 10)
						{
							pdfIndirectObjectBase = new PdfStreamObject(this.Document, pdfDict, this.Input.Position, this.ObjectId);
						}
						else
						{
							pdfIndirectObjectBase = new PdfStreamObject(this.Document, pdfDict, this.Input.Position - 1L, this.ObjectId);
						}
					}
				}
				if (pdfIndirectObjectBase != null)
				{
					pdfIndirectObjectBase.ObjID = this.ObjectId;
					pdfIndirectObjectBase.IsFromFile = true;
					return pdfIndirectObjectBase;
				}
				// A stream keyword with no line end, or end of stream after CR, falls back to a
				// plain dictionary object.
				GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, Strings.StreamKeywordWithoutEndOfLine, this.StreamPosition));
			}
			this.SeekTo(position);
			pdfIndirectObjectBase = new PdfDictObject(pdfDict);
			pdfIndirectObjectBase.IsFromFile = true;
			pdfIndirectObjectBase.objID = this.ObjectId;
			return pdfIndirectObjectBase;
		}

		/// <summary>
		/// Header of the object being read, set by ReadIndirectObject and shared with derived
		/// parsers.
		/// </summary>
		protected PdfObjID ObjectId;
	}
}
