/*
 * Exception type for PDF errors, optionally wrapping the underlying cause.
 */
using System;

namespace GrapeCity.Documents.Pdf
{
	public class PdfException : Exception
	{
		public PdfException(string message) : base(message)
		{
		}

		public PdfException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
