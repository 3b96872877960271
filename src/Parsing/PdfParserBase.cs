/*
 * Reads PDF syntax one byte at a time from a seekable Stream, keeping one byte of lookahead in
 * CurrentByte that every reader starts from and leaves on the first byte after what it consumed.
 * Subclasses supply ReadObject, which ReadDictionary and ReadArray call for each key and value;
 * the name, string, number and token readers are helpers for that work. TextBuffer and ByteBuffer
 * are scratch space shared by all readers and cleared at the start of each, so one result must be
 * used before the next read. Malformed input is logged as a warning to GcPdfDocument.ParserLog and
 * yields null, zero or an object flagged corrupted rather than an exception.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using GrapeCity.Documents.Pdf.Localization;
using GrapeCity.Documents.Pdf.Spec;
using GrapeCity.Documents.Common;
using GrapeCity.Documents.Pdf;
using GrapeCity.Documents.Pdf.Log;

namespace GrapeCity.Documents.Parsing
{
	abstract class PdfParserBase
	{
		protected StringBuilder TextBuffer = new StringBuilder(16 * 1024);
		protected ByteList ByteBuffer = new ByteList(16 * 1024);
		public readonly Stream Input;
		public PdfParserBase(Stream s)
		{
			Input = s;
		}

		/// <summary>
		/// Lookahead byte; a negative value means end of stream, because Stream.ReadByte returns -1
		/// there.
		/// </summary>
		protected int CurrentByte;

		protected const int DefaultValue = 1;

		/// <summary>
		/// Set to each dictionary key just before its value is read, so code that reads the value
		/// can see which key it belongs to.
		/// </summary>
		protected PdfName CurrentName;

		protected int Depth;

		/// <summary>
		/// Called after every dictionary entry; returns false only when a run of comments reaches
		/// the end of the stream. Subclasses can override it to stop a dictionary early.
		/// </summary>
		protected virtual bool ContinueParsing()
		{
			if (CurrentByte == '%' && SkipComments() < 0)
			{
				GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, Strings.InvalidEOF, this.StreamPosition));
				return false;
			}
			return true;
		}

		/// <summary>
		/// Expects CurrentByte on the second '&lt;' of "&lt;&lt;", since the first step reads past
		/// it. On "&gt;&gt;" it returns the dictionary and leaves CurrentByte after it. An end of
		/// stream gives null, which discards the entries read so far, and entries whose value is
		/// null are dropped.
		/// </summary>
		protected PdfDict ReadDictionary()
		{
			CurrentByte = Input.ReadByte();
			if (CurrentByte < 0)
			{
				GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, Strings.InvalidEOF, this.StreamPosition));
				return null;
			}

			if (SkipWhitespace() < 0)
			{
				GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, Strings.InvalidEOF, this.StreamPosition));
				return null;
			}

			PdfDict dict = new PdfDict();

			do {
				// A lone '>' not followed by another '>' is not a valid end, so the whole
				// dictionary is discarded.
				if (CurrentByte == '>')
				{
					CurrentByte = Input.ReadByte();
					if (CurrentByte == '>')
					{
						CurrentByte = Input.ReadByte();
						dict.IsCorruptedObject = false;
						return dict;
					}
	
					GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, Strings.InvalidEndOfPdfDictionary, this.StreamPosition));
					return null;
				}

				var key = ReadObject() as PdfName;

				if (CurrentByte < 0)
				{
					GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, Strings.InvalidEOF, this.StreamPosition));
					return null;
				}

				// A key that is not a name ends parsing: the rest up to ">>" is skipped and the
				// entries already read are kept, with the dictionary flagged corrupted.
				if (key == null)
				{
					SkipToDictionaryEnd();
					GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, Strings.InvalidPdfDictionaryKey, this.StreamPosition));
					dict.IsCorruptedObject = true;
					return dict;
				}
				CurrentName = key;
				var val = ReadObject();
				if (val != null)
				{
					dict[key] = val;
				}

				if(SkipWhitespace() < 0)
				{
					GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, Strings.InvalidEOF, this.StreamPosition));
					return null;
				}
			} while (ContinueParsing());
			// Reached only when ContinueParsing returns false.
			return null;
		}
		/// <summary>
		/// Expects CurrentByte on '['. Unlike a dictionary, an array cut off by the end of the
		/// stream is still returned with its elements so far, flagged corrupted.
		/// </summary>
		protected PdfArray ReadArray()
		{
			CurrentByte = Input.ReadByte();
			if (CurrentByte < 0)
			{
				GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, Strings.InvalidPdfArray, this.StreamPosition));
				return null;
			}

			if (SkipWhitespace() < 0)
			{
				GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, Strings.InvalidPdfArray, this.StreamPosition));
				return null;
			}

			PdfArray array = new PdfArray();

			do
			{
				if (CurrentByte == ']')
				{
					CurrentByte = Input.ReadByte();
					array.IsCorruptedObject = false;
					return array;
				}
				var val = ReadObject();
				if (val != null)
				{
					array.Add(val);
				}
			} while (SkipWhitespace() >= 0);

			GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, Strings.InvalidPdfArray, this.StreamPosition));

			array.IsCorruptedObject = true;
			return array;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected static bool IsDelimiter(int ch)
		{
			// Values of zero or less count as delimiters, so a NUL byte or the end of the stream
			// ends any token.
			return ch <= 0 || ch == ' ' || ch == '\r' || ch == '\n' || ch == '\t' || ch == '/' || ch == '(' || ch == '[' || ch == '<' || ch == ']' || ch == '>' || ch == '%';
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected static bool IsWhitespace(int ch)
		{
			return ch == 0 || ch == ' ' || ch == '\r' || ch == '\n' || ch == '\t';
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected static bool IsBlank(int ch)
		{
			return ch == 0 || ch == ' ' || ch == '\t';
		}

		protected int SkipWhitespace()
		{
			for (; IsWhitespace(CurrentByte); CurrentByte = Input.ReadByte()) ;

			return CurrentByte;
		}

		/// <summary>
		/// Literal strings are read through ReadLiteralString so that a "&gt;&gt;" inside
		/// parentheses is not taken as the end of the dictionary. Returns false if the stream ends
		/// first.
		/// </summary>
		protected bool SkipToDictionaryEnd()
		{
			while (CurrentByte >= 0)
			{
				if (CurrentByte == '>')
				{
					CurrentByte = Input.ReadByte();
					if (CurrentByte == '>')
					{
						CurrentByte = Input.ReadByte();
						return true;
					}
				}
				if (CurrentByte == '(')
				{
					ReadLiteralString();
				}

				CurrentByte = Input.ReadByte();
			}
			return false;
		}

		/// <summary>
		/// Stops on CR or LF and leaves that byte current; SkipLineBreaks can then consume it.
		/// </summary>
		protected int SkipToLineEnd()
		{
			while (CurrentByte >= 0 && CurrentByte != '\r' && CurrentByte != '\n')
			{
				CurrentByte = Input.ReadByte();
			}
			return CurrentByte;
		}

		protected int SkipLineBreaks()
		{
			while (CurrentByte == '\r' || CurrentByte == '\n')
			{
				CurrentByte = Input.ReadByte();
			}
			return CurrentByte;
		}

		protected int SkipComments()
		{
			// Loops so that consecutive comment lines are all skipped; for example "%a\n%b\n/K"
			// ends with CurrentByte on '/'.
			while (CurrentByte == '%')
			{
				SkipToLineEnd();
				SkipWhitespace();
			}
			return CurrentByte;
		}

		protected int SkipWhitespaceAndComments()
		{
			int c = SkipWhitespace();
			if (c < 0)
				return c;
			return SkipComments();
		}

		protected int SkipBlanks()
		{
			while (IsBlank(CurrentByte))
			{
				CurrentByte = Input.ReadByte();
			}
			return CurrentByte;
		}

		/// <summary>
		/// Collects only decimal digits, with no sign; if no digit is present, or the value
		/// overflows an int, int.TryParse fails and false is returned, but the digits are consumed
		/// either way.
		/// </summary>
		protected bool TryReadInt(out int value)
		{
			TextBuffer.Clear();
			while (CurrentByte >= '0' && CurrentByte <= '9')
			{
				TextBuffer.Append((char)CurrentByte);
				CurrentByte = Input.ReadByte();
			}
			return TryParseInt(TextBuffer.ToString(), out value);
		}

		protected bool TryReadLong(out long value)
		{
			TextBuffer.Clear();
			while (CurrentByte >= '0' && CurrentByte <= '9')
			{
				TextBuffer.Append((char)CurrentByte);
				CurrentByte = Input.ReadByte();
			}
			return TryParseLong(TextBuffer.ToString(),out value);
		}

		/// <summary>
		/// Consumes bytes while they match and does not restore them on a mismatch. It returns true
		/// only when a byte follows the full keyword; if the stream ends right after the keyword's
		/// last byte, the loop exits and returns false.
		/// </summary>
		protected bool MatchKeyword(byte[] keyword)
		{
			int idx = 0, l = keyword.Length;
			while (CurrentByte >= 0)
			{
				if (idx >= l)
					return true;

				if (CurrentByte != keyword[idx])
					return false;

				CurrentByte = Input.ReadByte();

				++idx;
			}
			return false;
		}

		protected string ReadToken()
		{
			TextBuffer.Clear();
			// Each byte becomes one char, so bytes above 127 map to the same code units, not to
			// decoded text. Starting on a delimiter gives an empty string.
			while (!IsDelimiter(CurrentByte))
			{
				TextBuffer.Append((char)CurrentByte);
				CurrentByte = Input.ReadByte();
			}
			return TextBuffer.ToString();
		}

		public string ReadNextToken()
		{
			// Returns null at the end of the stream, skipping leading whitespace and comments
			// first.
			if (SkipWhitespace() < 0)
				return null;
			if (CurrentByte == '%' && SkipComments() < 0)
				return null;
			return ReadToken();
		}

		/// <summary>
		/// Expects CurrentByte on '/', which the first read skips. A "#" followed by two hex digits
		/// is decoded to one byte; a malformed escape is kept literally, so "/A#G" gives the bytes
		/// 'A', '#', 'G'.
		/// </summary>
		protected PdfName ReadName()
		{
			ByteBuffer.Clear();

			while (CurrentByte >= 0)
			{
				CurrentByte = Input.ReadByte();
				if (IsDelimiter(CurrentByte))
					break;
				if (CurrentByte == '#')
				{
					int high = CurrentByte = Input.ReadByte();
					if (!high.IsHexDigit())
					{
						ByteBuffer.Add((byte)'#');
						if (high < 0)
							break;
						ByteBuffer.Add((byte)high);
						continue;
					}
					int low = CurrentByte = Input.ReadByte();
					if (!low.IsHexDigit())
					{
						ByteBuffer.Add((byte)'#');
						ByteBuffer.Add((byte)high);
						if (low < 0)
							break;
						ByteBuffer.Add((byte)low);
						continue;
					}
					ByteBuffer.Add(high.ToHexByte(low));
				}
				else
				{	
					ByteBuffer.Add((byte)CurrentByte);
				}
			}

			return PdfName.GetOrCreate(ByteBuffer.Buffer, ByteBuffer.Count);
		}


		/// <summary>
		/// Builds the result from the bytes gathered in ByteBuffer; subclasses can override it.
		/// </summary>
		protected virtual PdfString MakeString()
		{
			return new PdfString(ByteBuffer.Buffer, 0, ByteBuffer.Count);
		}

		protected PdfString ReadLiteralString()
		{
			// Tracks parenthesis depth, starting at 1 for the opening '('. Balanced inner pairs
			// are kept, so "(a(b)c)" gives a(b)c.
			int off = 1;
			int c = 0;
			bool readNext = true;

			ByteBuffer.Clear();

			for (;;)
			{
				if (readNext)
					CurrentByte = Input.ReadByte();
				readNext = true;

				if (CurrentByte < 0)
				{
					GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, Strings.InvalidPdfString, this.StreamPosition));// invalid PDF!
					return null;
				}

				if (CurrentByte == '(')
				{
					ByteBuffer.Add((byte)'(');
					off++;
				}
				else if (CurrentByte == ')')
				{
					off--;
					if (off > 0)
					{
						ByteBuffer.Add((byte)')');
					}
					else
						break;
				}
				else if (off > 1 && (CurrentByte == '/' || CurrentByte == '[' || CurrentByte == '<'))
				{
					return MakeString();
				}
				else if (CurrentByte == '\\')
				{
					CurrentByte = Input.ReadByte();
					if (CurrentByte == 'n')
						ByteBuffer.Add((byte)'\n');
					else if (CurrentByte == 'r')
						ByteBuffer.Add((byte)'\r');
					else if (CurrentByte == 't')
						ByteBuffer.Add((byte)'\t');
					else if (CurrentByte == 'b')
						ByteBuffer.Add((byte)'\b');
					else if (CurrentByte == 'f')
						ByteBuffer.Add((byte)'\f');
					else if (CurrentByte == '\\')
						ByteBuffer.Add((byte)'\\');
					else if (CurrentByte == '(')
						ByteBuffer.Add((byte)'(');
					else if (CurrentByte == ')')
						ByteBuffer.Add((byte)')');
					else if (CurrentByte == '\n')
					{
						// ignore
					}
					else if (CurrentByte == '\r')
					{
						// A backslash before CR followed by LF drops both bytes. Otherwise the
						// byte after the CR is handled on the next pass, because readNext is
						// false.
						CurrentByte = Input.ReadByte();
						if (CurrentByte != '\n')
							readNext = false;
						// else ignore
					}
					else if (CurrentByte >= '0' && CurrentByte <= '7')
					{
						// Reads up to three octal digits; "\101" gives 65, and "\0a" gives 0 and
						// then handles 'a' normally. "\777" is 511, which the byte cast truncates
						// to 255.
						c = CurrentByte - '0';
						for (int digit = 0; digit < 2; digit++)
						{
							CurrentByte = Input.ReadByte();
							if (CurrentByte >= '0' && CurrentByte <= '7')
							{
								c = (c << 3) + (CurrentByte - '0');
							}
							else
							{
								readNext = false;
								break;
							}
						}
						ByteBuffer.Add((byte)c);
					}
					else
					{
						// For any other escaped byte, including end of stream, the backslash is
						// dropped and that byte is handled on the next pass, so "\q" gives q.
						readNext = false;
					}
				}
				else {
					ByteBuffer.Add((byte)CurrentByte);
				}
			}
			// Moves past the closing ')' so that the lookahead points at the next byte.
			CurrentByte = Input.ReadByte();
			return MakeString();
		}

		/// <summary>
		/// Expects CurrentByte on the first byte after '&lt;'. Bytes at or below space are skipped,
		/// and each pair of hex digits becomes one byte through ToHexByte. A final unpaired digit
		/// is passed with 0 as the low value, and a byte that is not a hex digit gives null.
		/// </summary>
		protected PdfString ReadHexString()
		{
			int high = -1;
			ByteBuffer.Clear();
			for (;;)
			{
				if (CurrentByte < 0)
				{
					GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, Strings.InvalidPdfString, this.StreamPosition));// invalid PDF!
					return null;
				}
				if (CurrentByte > ' ')
				{
					if (CurrentByte == '>')
					{
						if (high < 0)
						{
							break;
						}

						ByteBuffer.Add(high.ToHexByte(0));
						break;
					}
					if (!CurrentByte.IsHexDigit())
					{
						GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, Strings.InvalidHexadecimalDigit, this.StreamPosition));
						return null;
					}
					if (high == -1)
					{
						high = CurrentByte;
					}
					else
					{
						ByteBuffer.Add(high.ToHexByte(CurrentByte));
						high = -1;
					}
				}

				CurrentByte = Input.ReadByte();
			}
			CurrentByte = Input.ReadByte();
			PdfString s = MakeString();
			s.Flags |= PdfStringFlags.HexFormat;
			return s;
		}

		protected PdfNumber ReadNumber()
		{
			TextBuffer.Clear();
			TextBuffer.Append((char)CurrentByte);
			// idot holds the index of the first '.', or -1 if there is none, so that
			// PdfNumber.TryParse knows where the fraction starts.
			int idot = CurrentByte == '.' ? 0 : -1;
			bool anydiscarded = false;
			for (;;)
			{
				CurrentByte = Input.ReadByte();
				if (IsDelimiter(CurrentByte))
				{
					break;
				}

				if (CurrentByte == '.')
				{
					if (idot >= 0)
						anydiscarded = true;
					else
						idot = TextBuffer.Length;

					TextBuffer.Append('.');
				}
				else if (CurrentByte >= '0' && CurrentByte <= '9')
				{
					TextBuffer.Append((char)CurrentByte);
				}
				else
				{
					// Any character that is not a digit, such as a sign after the first position,
					// marks the number invalid; for example "1-2" and "1.2.3" both give zero.
					anydiscarded = true;
					TextBuffer.Append((char)CurrentByte);
				}
			}
			if (anydiscarded)
			{
				GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, string.Format(Strings.InvalidNumber, TextBuffer.ToString()), this.StreamPosition));
				// Invalid text yields zero rather than null, so the entry it belongs to is still
				// stored.
				return PdfNumber.Std.V0;
			}
			String s = TextBuffer.ToString();
			PdfNumber n;
			if(PdfNumber.TryParse(s,idot,out n))
				return n;

			GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Warning, string.Format(Strings.InvalidNumber, s), this.StreamPosition));
			return null;
		}

		/// <summary>
		/// After seeking, CurrentByte already holds the byte at the target position, and
		/// Input.Position is one past it.
		/// </summary>
		public void SeekTo(long position)
		{
			Input.Seek(position, SeekOrigin.Begin);

			CurrentByte = Input.ReadByte();
		}
		public void SeekFrom(long offset, SeekOrigin origin)
		{
			Input.Seek(offset, origin);
			CurrentByte = Input.ReadByte();
		}

		/// <summary>
		/// Usually one past CurrentByte, so the positions recorded in log entries point just after
		/// the byte being examined.
		/// </summary>
		public long StreamPosition
		{
			get { return Input.Position; }
			set { Input.Position = value; }
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool TryParseDouble(String text,out double value)
		{
			// Accepts only an optional leading sign and a decimal point, so exponents and
			// thousands separators make it fail; the invariant culture keeps '.' as the separator.
			return double.TryParse(text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool TryParseInt(String text, out int value)
		{
			return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool TryParseLong(String text,out long value)
		{
			return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
		}


		public abstract GcPdfDocument Document { get; }

		/// <summary>
		/// The implementation must leave CurrentByte on the byte after the object, because
		/// ReadDictionary and ReadArray test it right after this call.
		/// </summary>
		public abstract IPdfObject ReadObject();
	}
}
