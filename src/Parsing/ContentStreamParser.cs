/*
 * Splits a PDF page content stream into operations. ReadNextOperation gathers operand objects
 * until it reaches a keyword, which becomes the operator, and exposes both through Operator and
 * Operands. A BI keyword switches to inline image handling. That path reads the image dictionary
 * up to ID and finds the end of the binary data by declared length, by a length computed from the
 * dictionary, or by scanning for an EI marker. It then reports the whole image as one EI
 * operation. Operands and the current operator are overwritten by each call, so callers must copy
 * them before reading on, and Reset rewinds for another pass.
 */
using GrapeCity.Documents.Pdf;
using GrapeCity.Documents.Pdf.Graphics.Images;
using GrapeCity.Documents.Pdf.Localization;
using GrapeCity.Documents.Pdf.Log;
using GrapeCity.Documents.Pdf.Spec;
using System;
using System.IO;

namespace GrapeCity.Documents.Parsing
{
	internal class ContentStreamParser : PdfParserBase, IContentStreamReader
	{
		public ContentStreamParser(GcPdfDocument document, Stream stream, bool retainImages, PageResources resources) : base(stream)
		{
			this.document = document;
			this.retainImages = retainImages;
			this.resources = resources;
			this.operands = new System.Collections.Generic.List<IPdfObject>();
		}

		public override GcPdfDocument Document
		{
			get
			{
				return this.document;
			}
		}

		/// <summary>
		/// Checks whether the four bytes just read into ByteBuffer start with keyword. If so, it
		/// seeks back from the end of that probe to just past the keyword and requires the next
		/// byte to be whitespace or end of stream. A full match leaves the stream after that
		/// whitespace byte.
		/// </summary>
		private bool IsKeywordAt(byte[] keyword)
		{
			if (!ByteSequence.AreEqual(this.ByteBuffer.Buffer, 0, keyword, 0, keyword.Length))
			{
				return false;
			}
			this.Input.Seek(keyword.Length - KeywordProbeLength, SeekOrigin.Current);
			int next = this.Input.ReadByte();
			return next == -1 || next == 13 || next == 10 || next == 32 || next == 9;
		}

		/// <summary>
		/// Tests for an end-of-image marker at an absolute offset, trying each EI keyword form in
		/// turn against the same four-byte probe; fewer than four readable bytes there means no
		/// marker.
		/// </summary>
		private bool IsEndMarkerAt(long position)
		{
			this.Input.Seek(position, SeekOrigin.Begin);
			if (this.Input.Read(this.ByteBuffer.Buffer, 0, KeywordProbeLength) < KeywordProbeLength)
			{
				return false;
			}
			return this.IsKeywordAt(PdfKeywords.EI) || this.IsKeywordAt(PdfKeywords.SpaceEI) || this.IsKeywordAt(PdfKeywords.LineFeedEI) || this.IsKeywordAt(PdfKeywords.CarriageReturnLineFeedEI);
		}

		/// <summary>
		/// Positions the stream just past the end of inline image data, trying the declared length
		/// first, then the computed one, and finally a byte scan. Returns false, after logging,
		/// only when the scan reaches end of stream with no acceptable marker.
		/// </summary>
		private bool FindImageEnd(bool strict, int declaredLength, int computedLength)
		{
			long position = this.Input.Position;
			if (declaredLength > 0 && this.IsEndMarkerAt(position + declaredLength))
			{
				return true;
			}
			if (computedLength > 0 && this.IsEndMarkerAt(position + computedLength))
			{
				return true;
			}
			// Both length guesses failed, so the scan restarts at the beginning of the data.
			this.Input.Seek(position, SeekOrigin.Begin);
			// beforeE, prev and last hold the three bytes read before CurrentByte. remaining
			// counts the bytes still needed to confirm a candidate and is negative when none is
			// pending.
			int beforeE = -1;
			int prev = -1;
			int last = -1;
			long markPosition = -1L;
			int markByte = -1;
			int remaining = -1;
			for (;;)
			{
				this.CurrentByte = this.Input.ReadByte();
				if ((!strict || this.CurrentByte == -1 || beforeE == 32 || beforeE == 13 || beforeE == 10 || beforeE == 9) && prev == 69 && last == 73 && (this.CurrentByte == -1 || this.CurrentByte == 32 || this.CurrentByte == 13 || this.CurrentByte == 10 || this.CurrentByte == 9))
				{
					// EI at the very end of the stream is accepted at once.
					if (this.CurrentByte == -1)
					{
						return true;
					}
					// Records the position just after the whitespace that follows EI and asks for
					// ten confirming bytes; a later match inside this window moves the mark
					// forward.
					markPosition = this.Input.Position;
					markByte = this.CurrentByte;
					remaining = 10;
				}
				beforeE = prev;
				prev = last;
				last = this.CurrentByte;
				if (remaining == 0)
				{
					// Confirmed: restore the byte and position saved at the mark so parsing
					// resumes right after EI and its whitespace.
					this.CurrentByte = markByte;
					this.Input.Seek(markPosition, SeekOrigin.Begin);
					return true;
				}
				if (remaining > 0)
				{
					// End of stream during confirmation still accepts the pending mark.
					if (this.CurrentByte < 0)
					{
						this.CurrentByte = markByte;
						this.Input.Seek(markPosition, SeekOrigin.Begin);
						return true;
					}
					// Only CR, LF and bytes 32 to 127 count as confirmation, since a real EI is
					// followed by further operators as text. Any other byte drops the candidate
					// and the scan goes on.
					if (this.CurrentByte != 10 && this.CurrentByte != 13 && (this.CurrentByte < 32 || this.CurrentByte > 127))
					{
						remaining = -1;
					}
					else
					{
						remaining--;
					}
				}
				else if (this.CurrentByte < 0)
				{
					break;
				}
			}
			GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, Strings.InvalidInlineImage, this.Input.Position));
			return false;
		}

		/// <summary>
		/// Called after BI. Reads key/value pairs up to the ID keyword, finds where the image data
		/// ends, optionally adds a PdfInlineImage operand, and sets the operator to EI. Any other
		/// keyword, a non-name key, or a missing or keyword value aborts with a logged warning.
		/// </summary>
		private bool ReadInlineImage()
		{
			PdfDict dict = new PdfDict();
			for (;;)
			{
				IPdfObject iPdfObject = this.ReadObject();
				PdfKeyword keyword = iPdfObject as PdfKeyword;
				if (keyword != null)
				{
					if (keyword.Value == "ID")
					{
						break;
					}
					GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, Strings.InvalidInlineImage, this.Input.Position));
					return false;
				}
				PdfName pdfName = iPdfObject as PdfName;
				if (pdfName == null)
				{
					GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, Strings.InvalidInlineImage, this.Input.Position));
					return false;
				}
				iPdfObject = this.ReadObject();
				if (iPdfObject is PdfKeyword || iPdfObject == null)
				{
					GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, Strings.InvalidInlineImage, this.Input.Position));
					return false;
				}
				dict.Add(pdfName, iPdfObject);
			}
			PdfName[] filters;
			// The abbreviated F key is read when Filter is absent; the same pattern covers
			// Length/L, Width/W, Height/H, ImageMask/I and BitsPerComponent/BPC below.
			if (!IPdfDictExt.TryGetNameArray(dict, PdfName.Std.Filter, out filters, true))
			{
				IPdfDictExt.TryGetNameArray(dict, PdfName.Std.F, out filters, true);
			}
			// Strict EI matching is used only when ImageFilters counts the first filter as simple.
			bool strict = false;
			if (filters != null && filters.Length != 0)
			{
				strict = ImageFilters.IsSimpleFilter(filters[0]);
			}
			int length;
			if (!IPdfDictExt.TryGetInt(dict, PdfName.Std.Length, out length) && !IPdfDictExt.TryGetInt(dict, PdfName.Std.L, out length))
			{
				length = -1;
			}
			int computedLength = -1;
			// An expected data size is computed only for unfiltered data, from width, height and
			// bits per pixel.
			if (filters == null || filters.Length == 0)
			{
				int width;
				if (!IPdfDictExt.TryGetInt(dict, PdfName.Std.Width, out width))
				{
					width = IPdfDictExt.GetInt(dict, PdfName.Std.W, -1);
				}
				if (width > 0)
				{
					int height;
					if (!IPdfDictExt.TryGetInt(dict, PdfName.Std.Height, out height))
					{
						height = IPdfDictExt.GetInt(dict, PdfName.Std.H, -1);
					}
					if (height > 0)
					{
						bool isMask;
						if (!IPdfDictExt.TryGetBool(dict, PdfName.Std.ImageMask, out isMask))
						{
							isMask = IPdfDictExt.GetBool(dict, PdfName.Std.I, false);
						}
						int bitsPerPixel = -1;
						if (isMask)
						{
							bitsPerPixel = 1;
						}
						else
						{
							int bitsPerComponent;
							if (!IPdfDictExt.TryGetInt(dict, PdfName.Std.BitsPerComponent, out bitsPerComponent))
							{
								bitsPerComponent = IPdfDictExt.GetInt(dict, PdfName.Std.BPC, -1);
							}
							if (bitsPerComponent > 0)
							{
								ImageColorSpace colorSpace = PdfInlineImage.GetColorSpace(dict, this.Document, this.resources);
								if (colorSpace != null && colorSpace.ComponentCount > 0)
								{
									bitsPerPixel = bitsPerComponent * colorSpace.ComponentCount;
								}
							}
						}
						if (bitsPerPixel > 0)
						{
							// Rows are padded to whole bytes. Width 10 with 3 components at 8 bits
							// gives 24 bits per pixel, so (240 + 7) / 8 = 30 bytes per row, and
							// height 5 gives 150 bytes. A mask of width 10 needs (10 + 7) / 8 = 2
							// bytes per row.
							int rowLength = (bitsPerPixel * width + 7) / 8;
							computedLength = rowLength * height;
						}
					}
				}
			}
			// Start of the image data, used both as the scan origin and to measure the data
			// length.
			long position = this.Input.Position;
			if (!this.FindImageEnd(strict, length, computedLength))
			{
				return false;
			}
			if (this.retainImages)
			{
				long endPosition = this.Input.Position;
				this.Input.Seek(position, SeekOrigin.Begin);
				PdfInlineImage pdfInlineImage = PdfInlineImage.Create(this.Document, dict, this.Input, endPosition - position - 3L, this.resources);
				if (pdfInlineImage == null)
				{
					GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, Strings.InvalidInlineImage, this.Input.Position));
					return false;
				}
				// Create reads from the same stream, so the position is put back to continue after
				// the marker.
				this.Input.Position = endPosition;
				this.operands.Add(pdfInlineImage);
			}
			// The operator is EI even when images are not retained, in which case no image operand
			// is added.
			this.currentOperator = "EI";
			return true;
		}

		/// <summary>
		/// Reads one content-stream token, dispatching on the first byte for names, strings,
		/// arrays, dictionaries, hex strings and numbers. true, false and null become constants,
		/// and any other word becomes a PdfKeyword that callers treat as an operator. Numbers skip
		/// the reference look-ahead used in ObjectParserBase, and null is returned at end of stream
		/// or on an empty token.
		/// </summary>
		public override IPdfObject ReadObject()
		{
			if (this.SkipWhitespaceAndComments() < 0)
			{
				GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, Strings.InvalidEOF, base.StreamPosition));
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
			// A second < means a dictionary; otherwise the byte already read is the first of a hex
			// string.
			if (this.CurrentByte == 60)
			{
				this.CurrentByte = this.Input.ReadByte();
				if (this.CurrentByte < 0)
				{
					GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, Strings.InvalidEOFAfterLessThan, base.StreamPosition));
					return null;
				}
				if (this.CurrentByte == 60)
				{
					return this.ReadDictionary();
				}
				return this.ReadHexString();
			}
			if (this.CurrentByte == 46 || this.CurrentByte == 45 || this.CurrentByte == 43)
			{
				return this.ReadNumber();
			}
			if (this.CurrentByte >= 48 && this.CurrentByte <= 57)
			{
				return this.ReadNumber();
			}
			string text = this.ReadToken();
			if (string.IsNullOrEmpty(text))
			{
				return null;
			}
			switch (text)
			{
			case "true":
				return PdfBool.True;
			case "false":
				return PdfBool.False;
			case "null":
				return PdfNull.Instance;
			default:
				return new PdfKeyword(text);
			}
		}

		/// <summary>
		/// Discards the current operation and rewinds to the start of the stream so operations can
		/// be read again.
		/// </summary>
		public void Reset()
		{
			this.operands.Clear();
			this.currentOperator = null;
			this.SeekFrom(0L, SeekOrigin.Begin);
		}

		/// <summary>
		/// Returns true with Operator and Operands set for the next operation. Returns false with
		/// both cleared at end of stream or on a parse error, including a bad inline image.
		/// </summary>
		public bool ReadNextOperation()
		{
			this.operands.Clear();
			for (;;)
			{
				if (this.SkipWhitespace() < 0)
				{
					this.operands.Clear();
					this.currentOperator = null;
					return false;
				}
				IPdfObject iPdfObject = this.ReadObject();
				if (iPdfObject == null)
				{
					this.operands.Clear();
					this.currentOperator = null;
					return false;
				}
				PdfKeyword keyword = iPdfObject as PdfKeyword;
				if (keyword != null)
				{
					// BI starts an inline image, whose dictionary and data are consumed here and
					// reported as a single EI operation.
					if (keyword.Value == "BI")
					{
						if (this.ReadInlineImage())
						{
							return true;
						}
						this.operands.Clear();
						this.currentOperator = null;
						return false;
					}
					this.currentOperator = keyword.Value;
					return true;
				}
				this.operands.Add(iPdfObject);
			}
		}

		public bool RetainImages
		{
			get
			{
				return this.retainImages;
			}
		}

		public string Operator
		{
			get
			{
				return this.currentOperator;
			}
		}

		public System.Collections.Generic.IList<IPdfObject> Operands
		{
			get
			{
				return this.operands;
			}
		}

		/// <summary>
		/// Explicit interface members expose the same state as the public ones.
		/// </summary>
		bool IContentStreamReader.ReadNextOperation()
		{
			return this.ReadNextOperation();
		}

		string IContentStreamReader.Operator
		{
			get
			{
				return this.currentOperator;
			}
		}

		System.Collections.Generic.IList<IPdfObject> IContentStreamReader.Operands
		{
			get
			{
				return this.operands;
			}
		}

		private GcPdfDocument document;

		/// <summary>
		/// Refilled by ReadNextOperation and reused on every call.
		/// </summary>
		private System.Collections.Generic.IList<IPdfObject> operands;

		private string currentOperator;

		/// <summary>
		/// When false, inline image data is skipped without creating an image operand.
		/// </summary>
		private bool retainImages;

		/// <summary>
		/// Page resources passed on to resolve inline image colour spaces and build images.
		/// </summary>
		private PageResources resources;

		/// <summary>
		/// Number of bytes read when probing for an EI marker.
		/// </summary>
		private const int KeywordProbeLength = 4;
	}
}
