/*
 * Empty base type for entries held on the optional content stack.
 */
using GrapeCity.Documents.Pdf;

namespace GrapeCity.Documents.Parsing
{
	internal class OptionalContentItem
	{
	}
}
