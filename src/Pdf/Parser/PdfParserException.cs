/*
 * Parser exception that carries, alongside the message and optional inner exception, the stream
 * offset supplied by whoever throws it.
 */
using System;

namespace GrapeCity.Documents.Pdf.Parser
{
	public class PdfParserException : PdfException
	{
		public PdfParserException(string message, long streamPosition) : this(message, null, streamPosition)
		{
		}

		public PdfParserException(string message, Exception innerException, long streamPosition) : base(message, innerException)
		{
			this.b = streamPosition;
		}

		public long StreamPosition
		{
			get
			{
				return this.b;
			}
		}

		private long b;
	}
}
