/*
 * Supplies fixed English error messages for parsing, inline images, filters, encryption and
 * redaction. Each property returns a constant literal, with no culture lookup. InvalidNumber,
 * UnknownFilter and ImageFilterNotLast contain a {0} placeholder that string.Format fills.
 */
namespace GrapeCity.Documents.Pdf.Localization
{
	internal static class Strings
	{
		internal static string InvalidEOF => "Unexpected end of file.";
		internal static string InvalidEndOfPdfDictionary => "Invalid end of dictionary.";
		internal static string InvalidPdfDictionaryKey => "Dictionary key is not a name.";
		internal static string InvalidPdfArray => "Unexpected end of file in an array.";
		internal static string InvalidPdfString => "Unexpected end of file in a string.";
		internal static string InvalidHexadecimalDigit => "Invalid hexadecimal digit.";
		internal static string InvalidNumber => "Invalid number: {0}.";
		internal static string EncryptedDocument => "Encrypted documents are not supported.";
		internal static string RedactionOnlyApplicable => "A redact annotation can only be applied to its own document.";
		internal static string CatalogNotFound => "Catalog not found.";
		internal static string InvalidEOFAfterLessThan => "Unexpected end of file after '<'.";
		internal static string StreamKeywordWithoutEndOfLine => "The 'stream' keyword is not followed by an end of line.";
		internal static string InvalidInlineImage => "Invalid inline image.";
		internal static string UnknownFilter => "Unknown filter {0}.";
		internal static string ImageFilterNotLast => "Image filter {0} is not the last one.";
	}
}
