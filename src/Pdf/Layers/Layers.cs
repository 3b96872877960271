/*
 * Decides whether optional content is shown by checking its groups against the OFF array of the
 * catalog's default configuration.
 */
using System.Linq;
using GrapeCity.Documents.Pdf.Spec;

namespace GrapeCity.Documents.Pdf.Layers
{
	public class OptionalContentIdentifier
	{
		internal readonly IPdfDict Dict;

		internal OptionalContentIdentifier(IPdfDict dict)
		{
			Dict = dict;
		}
	}

	public class ViewState
	{
		readonly GcPdfDocument doc;
		readonly bool allVisible;

		public ViewState(GcPdfDocument doc, bool flag)
		{
			this.doc = doc;
			allVisible = flag;
		}

		public ViewMode Mode { get; set; }

		internal bool IsVisible(OptionalContentIdentifier identifier)
		{
			if (allVisible || identifier?.Dict == null)
			{
				return true;
			}
			var off = doc.Catalog?.Get<IPdfDict>(PdfName.Std.OCProperties, true)?.Get<IPdfDict>(PdfName.Std.D, true)?.GetObject(PdfName.Std.OFF) as IPdfArray;
			var groups = identifier.Dict.GetObject(PdfName.Std.OCGs);
			// Content is visible if any of its groups is missing from OFF; with no OCGs entry the
			// identifier's own dict is the group. For example, groups A and B with only A off
			// stays visible.
			return (groups is IPdfArray array ? array.Items.Select(i => i.Deref()) : new[] { groups ?? identifier.Dict }).Any(g => off == null || !off.Items.Any(i => i.Deref() == g));
		}

		public enum ViewMode
		{
			View,
			Print,
		}
	}
}
