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
		internal static string p => "Catalog not found.";
		internal static string bj => "Unexpected end of file after '<'.";
		internal static string ci => "The 'stream' keyword is not followed by an end of line.";
		internal static string ca => "Invalid inline image.";
		internal static string bh => "Unknown filter {0}.";
		internal static string bk => "Image filter {0} is not the last one.";
	}
}
