/*
 * Decodes a PDF stream's filter chain by looking each filter name up in static tables and running
 * the matching decoder in order. Decode removes a leading Crypt filter and reports it through out
 * parameters. It rejects chains with an image filter anywhere but last. A trailing image filter is
 * not applied; its full name and parameters go back to the caller instead. The other filters run
 * in sequence, each writing a fresh MemoryStream that feeds the next, and failures are logged and
 * yield false or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GrapeCity.Documents.Pdf;
using GrapeCity.Documents.Pdf.Log;
using GrapeCity.Documents.Pdf.Localization;
using GrapeCity.Documents.Pdf.Spec;
namespace GrapeCity.Documents.Parsing
{
    internal abstract class ImageFilters
    {
        /// <summary>
        /// Maps full filter names and their abbreviations to shared singleton decoders;
        /// image-format names map to PassThroughFilter.Instance.
        /// </summary>
        private static Dictionary<PdfName, ImageFilters> decoders;

        /// <summary>
        /// Maps each image filter name to its full name, so the abbreviations DCT and CCF become
        /// DCTDecode and CCITTFaxDecode; membership here is what IsImageFilter and Decode treat as
        /// an image filter.
        /// </summary>
        public static Dictionary<PdfName, PdfName> ImageFilterNames;

        /// <summary>
        /// Holds only the RunLength, ASCII85 and ASCIIHex names with their abbreviations; Flate and
        /// LZW are left out.
        /// </summary>
        private static Dictionary<PdfName, ImageFilters> simpleDecoders;

        static ImageFilters()
        {
            decoders = new Dictionary<PdfName, ImageFilters>();
            ImageFilterNames = new Dictionary<PdfName, PdfName>();
            simpleDecoders = new Dictionary<PdfName, ImageFilters>();
            decoders.Add(PdfName.Std.FlateDecode, FlateFilter.Instance);
            decoders.Add(PdfName.Std.Fl, FlateFilter.Instance);
            decoders.Add(PdfName.Std.RunLengthDecode, RunLengthFilter.Instance);
            decoders.Add(PdfName.Std.RL, RunLengthFilter.Instance);
            decoders.Add(PdfName.Std.ASCII85Decode, Ascii85Filter.Instance);
            decoders.Add(PdfName.Std.A85, Ascii85Filter.Instance);
            decoders.Add(PdfName.Std.ASCIIHexDecode, AsciiHexFilter.Instance);
            decoders.Add(PdfName.Std.AHx, AsciiHexFilter.Instance);
            decoders.Add(PdfName.Std.LZWDecode, LzwFilter.Instance);
            decoders.Add(PdfName.Std.LZW, LzwFilter.Instance);
            decoders.Add(PdfName.Std.DCT, PassThroughFilter.Instance);
            decoders.Add(PdfName.Std.DCTDecode, PassThroughFilter.Instance);
            decoders.Add(PdfName.Std.JBIG2Decode, PassThroughFilter.Instance);
            decoders.Add(PdfName.Std.JPXDecode, PassThroughFilter.Instance);
            decoders.Add(PdfName.Std.CCITTFaxDecode, PassThroughFilter.Instance);
            decoders.Add(PdfName.Std.CCF, PassThroughFilter.Instance);
            ImageFilterNames.Add(PdfName.Std.DCT, PdfName.Std.DCTDecode);
            ImageFilterNames.Add(PdfName.Std.DCTDecode, PdfName.Std.DCTDecode);
            ImageFilterNames.Add(PdfName.Std.JBIG2Decode, PdfName.Std.JBIG2Decode);
            ImageFilterNames.Add(PdfName.Std.JPXDecode, PdfName.Std.JPXDecode);
            ImageFilterNames.Add(PdfName.Std.CCITTFaxDecode, PdfName.Std.CCITTFaxDecode);
            ImageFilterNames.Add(PdfName.Std.CCF, PdfName.Std.CCITTFaxDecode);
            simpleDecoders.Add(PdfName.Std.RunLengthDecode, RunLengthFilter.Instance);
            simpleDecoders.Add(PdfName.Std.RL, RunLengthFilter.Instance);
            simpleDecoders.Add(PdfName.Std.ASCII85Decode, Ascii85Filter.Instance);
            simpleDecoders.Add(PdfName.Std.A85, Ascii85Filter.Instance);
            simpleDecoders.Add(PdfName.Std.ASCIIHexDecode, AsciiHexFilter.Instance);
            simpleDecoders.Add(PdfName.Std.AHx, AsciiHexFilter.Instance);
        }

        /// <summary>
        /// Returns false on failure, which ApplyFilter passes straight back and Decode turns into a
        /// null result.
        /// </summary>
        protected abstract bool DecodeCore(Stream input, Stream output, int length, IPdfDict decodeParms);

        private static bool ApplyFilter(int index, PdfName[] filters, IPdfDict[] decodeParms, Stream input, Stream output, int length)
        {
            // Parameters are matched to filters by position, Crypt included; a null or too-short
            // decodeParms gives a null parameter dictionary.
            IPdfDict parms = ((decodeParms != null && decodeParms.Length > index) ? decodeParms[index] : null);
            PdfName name = filters[index];
            // Crypt has no entry in decoders, so Decode has to skip it before calling here or it
            // would be logged as unknown.
            if (!decoders.TryGetValue(name, out ImageFilters decoder))
            {
                GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Error, string.Format(Strings.UnknownFilter, name)));
                return false;
            }
            return decoder.DecodeCore(input, output, length, parms);
        }

        public static bool IsSimpleFilter(PdfName name)
        {
            if (name != null)
            {
                return simpleDecoders.ContainsKey(name);
            }
            return false;
        }

        public static bool IsImageFilter(PdfName name)
        {
            if (name != null)
            {
                return ImageFilterNames.ContainsKey(name);
            }
            return false;
        }

        public static Stream Decode(Stream stream, int length, PdfName[] filters, IPdfDict[] decodeParms, out PdfName imageFilter, out IPdfDict imageDecodeParms, out bool encrypted, out IPdfDict cryptParms)
        {
            // An empty filters array throws IndexOutOfRangeException here.
            encrypted = filters[0] == PdfName.Std.Crypt;
            int first;
            if (encrypted)
            {
                // Crypt parameters are read only when there is exactly one parameter entry per
                // filter.
                cryptParms = ((decodeParms != null && decodeParms.Length == filters.Length) ? decodeParms[0] : null);
                // A chain holding only Crypt returns the input stream untouched.
                if (filters.Length == 1)
                {
                    imageFilter = null;
                    imageDecodeParms = null;
                    return stream;
                }
                first = 1;
            }
            else
            {
                first = 0;
                cryptParms = null;
            }
            imageFilter = null;
            imageDecodeParms = null;
            // The loop stops before the last element. For example, [FlateDecode, DCTDecode]
            // passes, while [DCTDecode, FlateDecode] logs an error and returns null.
            for (int index = first; index < filters.Length - 1; index++)
            {
                if (IsImageFilter(filters[index]))
                {
                    GcPdfDocument.ParserLog?.AddItem(new LogEntryParser(LogEntrySeverity.Error, string.Format(Strings.ImageFilterNotLast, filters[index])));
                    return null;
                }
            }
            int end;
            int count;
            // For [Crypt, FlateDecode, DCT]: first is 1, imageFilter becomes DCTDecode, end is 2
            // and count is 1, so only FlateDecode is applied.
            if (ImageFilterNames.TryGetValue(filters[filters.Length - 1], out imageFilter))
            {
                end = filters.Length - 1;
                imageDecodeParms = ((decodeParms != null && decodeParms.Length == filters.Length) ? decodeParms[filters.Length - 1] : null);
            }
            else
            {
                end = filters.Length;
                imageDecodeParms = null;
            }
            count = end - first;
            // This happens when the chain is just an image filter, with or without a leading
            // Crypt. The original stream is returned rather than a copy.
            if (count == 0)
            {
                return stream;
            }
            if (count == 1)
            {
                MemoryStream result = new MemoryStream();
                if (ApplyFilter(first, filters, decodeParms, stream, result, length))
                {
                    return result;
                }
                // On failure the partly written buffer is disposed, and null signals the error.
                result.Dispose();
                return null;
            }
            MemoryStream firstBuffer = null;
            // Each stage writes into a new buffer, and that buffer becomes the next stage's input.
            for (int index = first; index < end; index++)
            {
                MemoryStream output = new MemoryStream();
                if (firstBuffer != null)
                {
                    // The previous output was left at its end after writing, so it is rewound
                    // before the next filter reads it.
                    firstBuffer.Position = 0;
                }
                // The first stage gets the caller's length, and each later stage gets the full
                // byte length of the previous output.
                if (!ApplyFilter(index, filters, decodeParms, firstBuffer ?? stream, output, firstBuffer == null ? length : (int)firstBuffer.Length))
                {
                    return null;
                }
                firstBuffer = output;
            }
            return firstBuffer;
        }
    }
}
