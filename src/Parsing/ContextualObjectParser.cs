/*
 * Object parser bound to a DocumentContext, taking its Document from that context so references it
 * creates belong to that document.
 */
using GrapeCity.Documents.Pdf;
using System.IO;

namespace GrapeCity.Documents.Parsing
{
	internal class ContextualObjectParser : ObjectParserBase
	{
		public ContextualObjectParser(DocumentContext context, Stream stream) : base(stream)
		{
			this.context = context;
		}

		public override GcPdfDocument Document
		{
			get
			{
				return this.context.Document;
			}
		}

		public DocumentContext Context
		{
			get
			{
				return this.context;
			}
		}

		private DocumentContext context;
	}
}
