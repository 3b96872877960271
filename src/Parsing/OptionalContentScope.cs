/*
 * Stack entry pairing an optional content identifier with a visibility flag, both fixed at
 * construction.
 */
using GrapeCity.Documents.Pdf.Layers;

namespace GrapeCity.Documents.Parsing
{
	internal class OptionalContentScope : OptionalContentItem
	{
		public OptionalContentScope(OptionalContentIdentifier identifier, bool isVisible)
		{
			this.Identifier = identifier;
			this.IsVisible = isVisible;
		}

		public readonly OptionalContentIdentifier Identifier;

		public readonly bool IsVisible;
	}
}
