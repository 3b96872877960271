namespace GrapeCity.Documents.Pdf
{
    using GrapeCity.Documents.Common;
    using GrapeCity.Documents.Drawing;
    using GrapeCity.Documents.Imaging;
    using GrapeCity.Documents.Parsing;
    using GrapeCity.Documents.Pdf.Localization;
    using GrapeCity.Documents.Pdf.Graphics;
    using GrapeCity.Documents.Pdf.Graphics.Images;
    using GrapeCity.Documents.Pdf.Layers;
    using GrapeCity.Documents.Pdf.Spec;
    using GrapeCity.Documents.Pdf.Text;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Drawing;
    using GrapeCity.Documents.Pdf.Annotations;
    using Font = GrapeCity.Documents.Pdf.Text.Font;

    /// <summary>
    /// Represents a PDF document.
    /// </summary>
    public partial class GcPdfDocument
    {
        #region Optimize Fonts

        /// <summary>
        /// Optimizes fonts in this <see cref="GcPdfDocument"/>.
        /// </summary>
        /// <param name="options">An <see cref="OptimizeFontsOptions"/> object with the font optimization settings.</param>
        /// <returns>
        /// A <see cref="FontsUsageStats"/> object with the details about the performed optimization.
        /// </returns>
        /// <remarks>
        /// <para>
        /// Call <i>OptimizeFonts</i> to detect font duplicates in a document and remove them.
        /// </para>
        /// <para>
        /// Options passed as the <i>options</i> parameter control the optimization process.
        /// </para>
        /// <para>
        /// The method returns a <see cref="FontsUsageStats"/> object which contains information
        /// about optimization performed for each font subset.
        /// </para>
        /// <para>
        /// Continueing the example from the <see cref="GetFonts"/> method documentation,
        /// if we call the <see cref="OptimizeFonts"/> method and reobtain
        /// the list of fonts used in the document, we are going to see the the duplicate is
        /// removed.
        /// </para>
        /// </remarks>
        /// <example>
        /// <para>
        /// The following example illustrates how to call the <b>OptimizeFonts</b> method.
        /// </para>
        /// <code source = "PDF-GettingStarted\CS\PDF-GettingStarted\Program.cs" region="Program_OptimizeFonts" lang="C#" />
        /// </example>
        public FontsUsageStats OptimizeFonts(OptimizeFontsOptions options)
        {
            if (options == null) options = OptimizeFontsOptions.Default;

            var stats = new FontsUsageStats();

            var fonts = GetFonts();

            foreach (var f in fonts)
            {
                // Every font found is reset before usage is gathered, and the fonts kept are reset
                // again at the end.
                f.ResetNativeFont();
            }

            foreach (var page in Pages)
            {
                using (var pageStream = page.GetStream())
                {
                    // A page without a content stream is skipped, but its annotations are still
                    // scanned.
                    if (pageStream != null)
                    {
                        var resources = page.Resources;
                        var reader = new ContentStreamParser(this, pageStream, false, resources);
                        ContentStreamProcessor.CollectUsedResources(reader, resources);
                    }
                }

                // Annotation appearance forms are scanned too, so fonts used only there count.
                foreach (var annot in page.Annotations)
                {
                    annot.CollectUsedResources((name, formXObject) => CollectFormXObjectFonts(stats, page, name, formXObject));
                }
            }

            foreach (var font in fonts)
            {
                // Only embedded fonts are grouped. The rest are never compared, replaced or
                // rebuilt.
                if (font.FontFile != null)
                {
                    var baseFont = font.BaseFont;
                    // "ABCDEF+Arial" splits into subset "ABCDEF" and base "Arial". A '+' that
                    // comes first or last, or none at all, leaves the whole name as the base and
                    // the subset empty.
                    var isub = baseFont.IndexOf('+');

                    string subSetName;
                    string baseFontName;
                    if (isub > 0 && isub < baseFont.Length - 1)
                    {
                        subSetName = baseFont.Substring(0, isub);
                        baseFontName = baseFont.Substring(isub + 1);

                    }
                    else
                    {
                        subSetName = string.Empty;
                        baseFontName = baseFont;
                    }

                    var fontDescriptor = font.GetFontDescriptor();

                    FontsUsageStats.FontInfo fontInfo = null;
                    // A font joins the first group with the same base name whose first subset has
                    // the same type, kind and descriptor metrics. A font without a descriptor
                    // never matches, so it always opens a group of its own.
                    foreach (var fi in stats.Fonts)
                    {
                        if (fi.Name != baseFontName) continue;

                        var frequrentFont = fi.Subsets[0].Font;

                        if (font.GetType() != frequrentFont.GetType())
                            continue;

                        if (font.FontKind != frequrentFont.FontKind)
                            continue;

                        var refFontDescriptor = frequrentFont.GetFontDescriptor();
                        if ((fontDescriptor == null) != (refFontDescriptor == null))
                          continue;
                        if (fontDescriptor == null)
                            continue;

                        if (fontDescriptor.FontFamily != refFontDescriptor.FontFamily)
                            continue;

                        if (fontDescriptor.FontStretch != refFontDescriptor.FontStretch)
                            continue;

                        if (fontDescriptor.FontWeight != refFontDescriptor.FontWeight)
                            continue;

                        if (fontDescriptor.Flags != refFontDescriptor.Flags)
                            continue;

                        if (fontDescriptor.FontBBox != refFontDescriptor.FontBBox)
                            continue;

                        if (fontDescriptor.ItalicAngle != refFontDescriptor.ItalicAngle)
                            continue;

                        if (fontDescriptor.Ascent != refFontDescriptor.Ascent)
                            continue;

                        if (fontDescriptor.Descent != refFontDescriptor.Descent)
                            continue;

                        if (fontDescriptor.Leading != refFontDescriptor.Leading)
                            continue;

                        fontInfo = fi;
                        break;
                    }

                    if (fontInfo == null)
                    {
                        fontInfo = new FontsUsageStats.FontInfo()
                        {
                            Name = baseFontName,
                        };
                        stats.Fonts.Add(fontInfo);
                    }
                    FontsUsageStats.FontSubsetInfo subSet = new FontsUsageStats.FontSubsetInfo()
                    {
                        SubsetName = subSetName,
                        Font = font
                    };
                    fontInfo.Subsets.Add(subSet);
                }
            }

            //Find contained and same fonts in each font
            foreach (var fontInfo in stats.Fonts)
            {
                // Each pair in a group is compared once, and subsets without glyph usage take no
                // part.
                if (fontInfo.Subsets.Count <= 1) continue;

                for (int i = 0; i < fontInfo.Subsets.Count; i++)
                {
                    var font = fontInfo.Subsets[i];
                    if (font.Font.GlyphUsage == null) continue;

                    for (int j = i + 1; j < fontInfo.Subsets.Count; j++)
                    {
                        var sFont = fontInfo.Subsets[j];
                        if (sFont.Font.GlyphUsage == null) continue;
                        FindContainedAndSame(font, sFont);
                    }
                }
            }

            var remainingFonts = new List<Font>();

            foreach (var fontInfo in stats.Fonts)
            {
                List<FontsUsageStats.FontSubsetInfo> subsets = new List<FontsUsageStats.FontSubsetInfo>();
                subsets.AddRange(fontInfo.Subsets);
                // The largest subsets come first, so a font kept here absorbs the smaller subsets
                // it contains or equals. Those are removed from the list and are not kept
                // themselves.
                subsets.Sort((f1, f2) => f2.GlyphCount - f1.GlyphCount);

                for (int i = 0; i < subsets.Count; i++)
                {
                    var f = subsets[i];
                    // A font with no glyph usage is recorded with a null replacement, which later
                    // removes it from every font resource dictionary.
                    if (f.Font.GlyphUsage == null)
                    {
                        stats.FontReplacements.Add(new Tuple<FontsUsageStats.FontSubsetInfo, FontsUsageStats.FontSubsetInfo>(f, null));
                        continue;
                    }

                    remainingFonts.Add(f.Font);
                    foreach (var contains in f.Contains)
                    {
                        stats.FontReplacements.Add(new Tuple<FontsUsageStats.FontSubsetInfo, FontsUsageStats.FontSubsetInfo>(contains, f));
                        subsets.Remove(contains);
                    }

                    foreach (var same in f.Same)
                    {
                        stats.FontReplacements.Add(new Tuple<FontsUsageStats.FontSubsetInfo, FontsUsageStats.FontSubsetInfo>(same, f));
                        subsets.Remove(same);
                    }
                }

                // Merging needs MergeSubsets and at least two subsets left. Fonts whose native
                // font cannot be created, or repeats one already seen, are left out.
                if (options.MergeSubsets && subsets.Count >= 2)
                {
                    var mergeDict = new Dictionary<GrapeCity.Documents.Text.Font, Font>();
                    for (int i = 0; i < subsets.Count; i++)
                    {
                        var pdfFont = subsets[i].Font;
                        var nativeFont = pdfFont.CreateNativeFont();
                        if (nativeFont != null && !mergeDict.ContainsKey(nativeFont))
                        {
                            mergeDict.Add(nativeFont, pdfFont);
                        }
                    }

                    if (mergeDict.Count >= 2)
                    {
                        var mfonts = mergeDict.Keys.ToList();
                        var writer = new GrapeCity.Documents.Text.FontWriter();
                        int[] indexArray;
                        Byte[][] fArray;
                        if (writer.CompactFonts(mfonts, out indexArray, out fArray, GrapeCity.Documents.Text.FontSubsetFlags.ReplaceMissingGlyphsWithDefault | GrapeCity.Documents.Text.FontSubsetFlags.AllowCompositeGlyphs | GrapeCity.Documents.Text.FontSubsetFlags.UseNearestMappingForCmap))
                        {
                            // indexArray maps each input font, by its position in mfonts, to an
                            // output in fArray. Outputs from 1 up become new font files, and fonts
                            // mapped to 0 keep their own file. For example, {1, 1, 0} makes the
                            // first two fonts share fArray[1].
                            for (int i = 1; i < fArray.Length; i++)
                            {
                                var arr = fArray[i];
                                var mergeInfo = new FontsUsageStats.MergeInfo();
                                mergeInfo.NewFont = arr;
                                fontInfo.MergeInfos.Add(mergeInfo);

                                for (int j = 0; j < indexArray.Length; j++)
                                {
                                    if (indexArray[j] == i)
                                    {
                                        var nFont = mfonts[j];
                                        Font pf;
                                        if (mergeDict.TryGetValue(nFont, out pf))
                                        {
                                            mergeInfo.MergedFonts.Add(pf);
                                        }
                                    }
                                }
                            }

                            foreach (var mergeInfo in fontInfo.MergeInfos)
                            {
                                // Length1 is the byte length of the uncompressed TrueType program.
                                var fs = new FontFile(new ByteSource(mergeInfo.NewFont))
                                {
                                    Subtype = PdfName.Std.TrueType,
                                    Length1 = mergeInfo.NewFont.Length,
                                };

                                foreach (var font in mergeInfo.MergedFonts)
                                {
                                    // All merged fonts point at one FontFile instance, so it is
                                    // written once.
                                    font.FontFile = fs;
                                }
                            }
                        }
                    }

                }
            }

            // Replacements are applied only after every group is done, across page, form and
            // annotation resources.
            ForEachResources(resources => ApplyFontReplacements(stats, resources));

            //Remove unused glyphs
            if (options.RemoveUnusedGlyphs)
            {
                // Kept fonts are grouped by shared FontFile, as after merging, so each file is
                // rebuilt once from the union of the glyphs all its fonts use. Fonts without a
                // file are skipped, and a group whose native font cannot be created keeps its
                // file.
                List<MergedFontGroup> mFonts = new List<MergedFontGroup>();
                foreach (var f in remainingFonts)
                {
                    var fontFile = f.FontFile;
                    if (fontFile == null) continue;

                    var mf = mFonts.FirstOrDefault(_f => _f.FontFile == fontFile);
                    if (mf == null)
                    {
                        mf = new MergedFontGroup
                        {
                            FontFile = fontFile,
                            NativeFont = f.CreateNativeFont()
                        };
                        mFonts.Add(mf);
                    }
                    mf.Fonts.Add(f);
                }

                foreach (var mf in mFonts)
                {
                    if (mf.NativeFont == null) continue;

                    HashSet<ushort> glyphs = new HashSet<ushort>();
                    foreach (var f in mf.Fonts)
                    {
                        if (f.GlyphUsage != null)
                        {
                            foreach (var c in f.GlyphUsage.Glyphs.Values)
                            {
                                glyphs.Add(c.GlyphId);
                            }
                        }
                    }

                    var writer = new GrapeCity.Documents.Text.FontWriter();
                    var bytes = writer.GlyphsToArray(mf.NativeFont, glyphs, GrapeCity.Documents.Text.FontSubsetFlags.ReplaceMissingGlyphsWithDefault | GrapeCity.Documents.Text.FontSubsetFlags.AllowCompositeGlyphs | GrapeCity.Documents.Text.FontSubsetFlags.UseNearestMappingForCmap);

                    var fs = new FontFile(new ByteSource(bytes))
                    {
                        Subtype = PdfName.Std.TrueType,
                        Length1 = bytes.Length,
                    };

                    foreach (var f in mf.Fonts)
                    {
                        f.FontFile = fs;
                    }
                }
            }

            //Need to get rid of native fonts in pdf font objects in order to release the hold on the previous native font
            foreach (var f in remainingFonts)
            {
                f.ResetNativeFont();
            }

            return stats;
        }

        #endregion

        #region Duplicate Images

        /// <summary>
        /// Matches the same image object, not an equal one.
        /// </summary>
        private ImageUsage GetDuplicate(List<ImageGroup> images, PdfImageObjectBase img)
        {
            foreach (var entry in images)
            {
                foreach (var usage in entry.Usages)
                {
                    if (usage.Image == img)
                    {
                        return usage;
                    }
                }
            }
            return null;
        }

        private ImageGroup GetDuplicateInstance(List<ImageGroup> images, PdfImageObjectBase img)
        {
            foreach (var entry in images)
            {
                // Each group is compared only against its first usage.
                if (img.IsDuplicateOf(entry.Usages[0].Image))
                    return entry;
            }
            return null;
        }

        /// <summary>
        /// A further reference to an image already seen joins that image's usage. Otherwise the
        /// image starts a usage in a matching group or in a new group. The reference factory runs
        /// exactly once.
        /// </summary>
        private void AddDuplicate(List<ImageGroup> images, PdfImageObjectBase img, Func<ImageReference> f)
        {
            var usage = GetDuplicate(images, img);
            if (usage != null)
            {
                usage.References.Add(f.Invoke());
                return;
            }
            var entry = GetDuplicateInstance(images, img);
            if (entry == null)
            {
                entry = new ImageGroup();
                images.Add(entry);
            }
            usage = new ImageUsage(img);
            entry.Usages.Add(usage);
            usage.References.Add(f.Invoke());
        }

        /// <summary>
        /// If there are multiple images in the document with the same synopsis (size, filter, colorspace etc.), and the same stream,
        /// keeps one of them and replaces all the others with it.
        /// </summary>
        public void RemoveDuplicateImages()
        {
            var images = new ImageGroupCollection();

            //collect images
            ForEachResources(resources => CollectImages(images, resources));
            // Images referenced from widget appearance forms are collected as well.
            ForEachWidgetXObject((widget, dict, name, xobject) => CollectImage(images, widget, dict, name, xobject));

            //find duplicates
            foreach (var entry in images.Groups)
            {
                if (entry.Usages.Count > 1)
                {
                    // The usage with the most references survives, so the fewest references are
                    // rewritten. Ties may go either way.
                    entry.Usages.Sort((e1, e2) => e2.References.Count - e1.References.Count);
                    var img = entry.Usages[0].Image;
                    for (int i = 1; i < entry.Usages.Count; i++)
                    {
                        var e = entry.Usages[i];
                        foreach (var r in e.References)
                        {
                            r.Replace(img);
                        }
                    }
                }
            }
        }

        #endregion

        #region Redact

        /// <summary>
        /// Performs redaction on all <see cref="RedactAnnotation"/>s in the <see cref="Page"/>s.
        /// </summary>
        public void Redact(RedactOptions redactOptions = null)
        {
            // The set drops duplicates, and only annotations listed on a page are found. With
            // none, the method returns before options are defaulted.
            HashSet<RedactAnnotation> redactAnnotations = new HashSet<RedactAnnotation>();

            foreach (var page in Pages)
            {
                foreach (var annot in page.Annotations)
                {
                    if (annot is RedactAnnotation ra)
                    {
                        redactAnnotations.Add(ra);
                    }
                }
            }
            if (redactAnnotations.Count <= 0) return;
            if (redactOptions == null) redactOptions = RedactOptions.Default;
            RedactionEngine.Redact(redactAnnotations.ToArray(), redactOptions);
        }

        /// <summary>
        /// Performs the redaction on the specified <paramref name="redactAnnotations"/>.
        /// </summary>
        /// <param name="redactAnnotations">The <see cref="RedactAnnotation" />s for the redaction.</param>
        /// <param name="redactOptions">The <see cref="RedactOptions" />.</param>
        public void Redact(IList<RedactAnnotation> redactAnnotations, RedactOptions redactOptions = null)
        {
            // Every annotation is checked before any redaction, so one from another document fails
            // the whole call with nothing changed. An empty list does nothing.
            if (redactAnnotations == null) throw new ArgumentNullException();

            if (redactAnnotations.Count <= 0) return;

            foreach (var redact in redactAnnotations)
            {
                if (redact.Doc != this) throw new Exception(Strings.RedactionOnlyApplicable);
            }

            if (redactOptions == null) redactOptions = RedactOptions.Default;

            RedactionEngine.Redact(redactAnnotations, redactOptions);
        }

        /// <summary>
        /// Performs the redaction specified by a <see cref="RedactAnnotation"/>.
        /// </summary>
        /// <param name="redactAnnotation">The <see cref="RedactAnnotation" /> for the redaction.</param>
        /// <param name="redactOptions">The <see cref="RedactOptions" />.</param>
        public void Redact(RedactAnnotation redactAnnotation, RedactOptions redactOptions = null)
        {
            if (redactAnnotation == null)
                throw new ArgumentNullException();
            if (redactAnnotation.Doc != this)
                throw new Exception(Strings.RedactionOnlyApplicable);
            // The list overload repeats these checks.
            Redact(new RedactAnnotation[] { redactAnnotation }, redactOptions);
        }
        #endregion

        private void SaveAsImageFile(string filePath, ViewState viewState, OutputRange pageRange, SaveAsImageOptions options, ImageFormatSaver saver)
        {
            SaveAsImage(viewState, pageRange, options, (bitmap, pageIndex, index) =>
            {
                // filePath is a composite format string, and {0} gets the 1-based page number:
                // "page{0}.png" gives page3.png for the third page. Without a placeholder, every
                // page overwrites the same file. Literal braces must be doubled.
                saver(bitmap, string.Format(filePath, pageIndex + 1));
            });
        }

        private bool IsSaveImageCancelled(SaveAsImageOptions options)
        {
            if (options.CancellationToken.IsCancellationRequested)
                return true;
            return false;
        }

        /// <summary>
        /// Saves the document as an image sequence.
        /// </summary>
        /// <param name="viewState">The <see cref="ViewState"/> indicathing the state of the document viewer while rendering.</param>
        /// <param name="pageRange"> The page range for the conversion, if not specified, a PDF with all pages will be converted.</param>
        /// <param name="options"> The options for the conversion, if not specified, will use <see cref="SaveAsImageOptions.Default"/>.</param>
        /// <param name="saveMethod">Delegate of <see cref="SaveAsImageDelegate"/> definition.</param>
        public void SaveAsImage(ViewState viewState, OutputRange pageRange, SaveAsImageOptions options, SaveAsImageDelegate saveMethod)
        {
            var pages = Core.Pages.Items;
            // An empty document returns before the state check and the flush.
            if (pages.Count <= 0) return;

            // State is nonzero only while Save is writing.
            if (State != 0)
                throw new InvalidOperationException();
            Rasterize();

            if (options == null) options = SaveAsImageOptions.Default;

            if (options.Print)
            {
                // Print mode is set on the caller's view state itself, not on a copy.
                if (viewState == null) viewState = new ViewState(this, false) { Mode = ViewState.ViewMode.Print };
                else viewState.Mode = ViewState.ViewMode.Print;
            }
            else if (viewState == null) viewState = new ViewState(this, false);

            if (pageRange == null) pageRange = OutputRange.All;

            // There is no cache without UseRenderingCache. With it, a glyph path cache is used
            // unless UseGlyphBitmapCache is set; in that case cached rendering is used, optionally
            // with font sbits. The RenderingCache is created whenever UseRenderingCache is on.
            bool useGlyphPathCache = false, useRenderingCache = false, allowSbits = false;

            if (options.UseRenderingCache)
            {
                if (!options.UseGlyphBitmapCache)
                {
                    useGlyphPathCache = true;
                }
                else
                {
                    useRenderingCache = true;
                    allowSbits = options.AllowFontSbits;
                }
            }

            using (GcBitmap bitmap = BitmapFactory.CreateBitmap())
            {
                using (GlyphPathCache glyphPathCache = useGlyphPathCache ? new GlyphPathCache() : null)
                {
                    using (RenderingCache renderingCache = options.UseRenderingCache ? new RenderingCache(200) : null)
                    {
                        bitmap.GlyphPathCache = glyphPathCache;
                        // Page numbers from the range are 1-based, and i is the 0-based index.
                        int total = pageRange.GetPageCount(1, pages.Count);
                        var en = pageRange.GetEnumerator(1, pages.Count);
                        int pgIndex = 0;
                        while (en.MoveNext())
                        {
                            if (IsSaveImageCancelled(options))
                                return;

                            var pg = en.Current;
                            var i = pg - 1;
                            var page = pages[i];
                            var size = page.GetRenderSize(96, 96);
                            size.Width *= options.Zoom;
                            size.Height *= options.Zoom;
                            // The 96 dpi render size is zoomed, scaled to Resolution and rounded
                            // half up. An 8.5 x 11 inch page is 816 x 1056 at 96 dpi, so at 150
                            // dpi and zoom 1 the bitmap is 1275 x 1650.
                            int bitmapWidth = (int)(size.Width * options.Resolution / 96 + 0.5f);
                            int bitmapHeight = (int)(size.Height * options.Resolution / 96 + 0.5f);

                            // One bitmap is reused for all pages and reallocated only when the
                            // size changes.
                            if (bitmap.PixelWidth != bitmapWidth || bitmap.PixelHeight != bitmapHeight)
                            {
                                bitmap.DiscardImage();
                                bitmap.CreateImage(bitmapWidth, bitmapHeight, false, options.Resolution, options.Resolution);
                            }

                            using (var g = bitmap.CreateGraphics(options.BackColor))
                            {
                                if (g.IsBlendModeSupported(BlendMode.Normal))
                                    g.BlendMode = BlendMode.Normal;
                                Page.SetRenderingHints(g, useRenderingCache, allowSbits, options.InterpolationMode);
                                page.Draw(g, new RectangleF(0, 0, size.Width, size.Height), viewState, options.DrawAnnotations, options.DrawFormFields, renderingCache, options.IgnoreErrors, options.DrawAnnotationFilter);
                            }


                            // The callback gets the 0-based page index and the 0-based position in
                            // the output sequence.
                            saveMethod.Invoke(bitmap, i, pgIndex);
                            pgIndex++;
                            // Progress is pages done over pages requested. A cancelling handler
                            // stops the loop after the current page is saved, while the token is
                            // checked before each page is drawn.
                            if (!OnSavingDocument((float)pgIndex / total, true))
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Saves the document as an image sequence.
        /// </summary>
        /// <param name="pageRange"> The page range for the conversion, if not specified, a PDF with all pages will be converted.</param>
        /// <param name="options"> The options for the conversion, if not specified, will use <see cref="SaveAsImageOptions.Default"/>.</param>
        /// <param name="saveMethod">Delegate of <see cref="SaveAsImageDelegate"/> definition.</param>
        public void SaveAsImage(OutputRange pageRange, SaveAsImageOptions options, SaveAsImageDelegate saveMethod)
        {
            SaveAsImage(null, pageRange, options, saveMethod);
        }

        /// <summary>
        /// Saves the document as a Png image to the specified <paramref name="filePath" />.
        /// </summary>
        /// <param name="viewState">The <see cref="ViewState"/> indicathing the state of the document viewer while rendering.</param>
        /// <param name="filePath">A file path to save the PNG image</param>
        /// <param name="pageRange">The page range for the conversion, if not specified, a PDF with all pages will be converted.</param>
        /// <param name="options">The options for the conversion, if not specified, will use <see cref="SaveAsImageOptions.Default"/>.</param>
        public void SaveAsPng(string filePath, ViewState viewState, OutputRange pageRange = null, SaveAsImageOptions options = null)
        {
            SaveAsImageFile(filePath, viewState, pageRange, options, (bitmap, path) =>
            {
                bitmap.SaveAsPng(path);
            });
        }

        /// <summary>
        /// Saves the document as a Png image to the specified <paramref name="filePath" />.
        /// </summary>
        /// <param name="filePath">A file path to save the PNG image</param>
        /// <param name="pageRange">The page range for the conversion, if not specified, a PDF with all pages will be converted.</param>
        /// <param name="options">The options for the conversion, if not specified, will use <see cref="SaveAsImageOptions.Default"/>.</param>
        public void SaveAsPng(string filePath, OutputRange pageRange = null, SaveAsImageOptions options = null)
        {
            SaveAsPng(filePath, null, pageRange, options);
        }

        /// <summary>
        /// Saves the document as a Bmp image to the specified <paramref name="filePath" />.
        /// </summary>
        /// <param name="filePath">A file path to save the Bmp image</param>
        /// <param name="viewState">The <see cref="ViewState"/> indicathing the state of the document viewer while rendering.</param>
        /// <param name="pageRange">The page range for the conversion, if not specified, a PDF with all pages will be converted.</param>
        /// <param name="options">The options for the conversion, if not specified, will use <see cref="SaveAsImageOptions.Default"/>.</param>
        public void SaveAsBmp(string filePath, ViewState viewState, OutputRange pageRange = null, SaveAsImageOptions options = null)
        {
            SaveAsImageFile(filePath, viewState, pageRange, options, (bitmap, path) =>
            {
                bitmap.SaveAsBmp(path);
            });
        }

        /// <summary>
        /// Saves the document as a Bmp image to the specified <paramref name="filePath" />.
        /// </summary>
        /// <param name="filePath">A file path to save the Bmp image</param>
        /// <param name="pageRange">The page range for the conversion, if not specified, a PDF with all pages will be converted.</param>
        /// <param name="options">The options for the conversion, if not specified, will use <see cref="SaveAsImageOptions.Default"/>.</param>
        public void SaveAsBmp(string filePath, OutputRange pageRange = null, SaveAsImageOptions options = null)
        {
            SaveAsBmp(filePath, null, pageRange, options);
        }

        /// <summary>
        /// Saves the document as a Jpeg image to the specified <paramref name="filePath" />.
        /// </summary>
        /// <param name="filePath">A file path to save the JPEG image</param>
        /// <param name="viewState">The <see cref="ViewState"/> indicathing the state of the document viewer while rendering.</param>
        /// <param name="pageRange">The page range for the conversion, if not specified, a PDF with all pages will be converted.</param>
        /// <param name="options">The options for the conversion, if not specified, will use <see cref="SaveAsImageOptions.Default"/>.</param>
        public void SaveAsJpeg(string filePath, ViewState viewState, OutputRange pageRange = null, SaveAsImageOptions options = null)
        {
            SaveAsImageFile(filePath, viewState, pageRange, options, (bitmap, path) =>
            {
                bitmap.SaveAsJpeg(path);
            });
        }

        /// <summary>
        /// Saves the document as a Jpeg image to the specified <paramref name="filePath" />.
        /// </summary>
        /// <param name="filePath">A file path to save the JPEG image</param>
        /// <param name="pageRange">The page range for the conversion, if not specified, a PDF with all pages will be converted.</param>
        /// <param name="options">The options for the conversion, if not specified, will use <see cref="SaveAsImageOptions.Default"/>.</param>
        public void SaveAsJpeg(string filePath, OutputRange pageRange = null, SaveAsImageOptions options = null)
        {
            SaveAsJpeg(filePath, null, pageRange, options);
        }

        /// <summary>
        /// Saves the document as a Gif image to the specified <paramref name="filePath" />.
        /// </summary>
        /// <param name="filePath">A file path to save the GIF image</param>
        /// <param name="viewState">The <see cref="ViewState"/> indicathing the state of the document viewer while rendering.</param>
        /// <param name="pageRange">The page range for the conversion, if not specified, a PDF with all pages will be converted.</param>
        /// <param name="options">The options for the conversion, if not specified, will use <see cref="SaveAsImageOptions.Default"/>.</param>
        public void SaveAsGif(string filePath, ViewState viewState, OutputRange pageRange = null, SaveAsImageOptions options = null)
        {
            SaveAsImageFile(filePath, viewState, pageRange, options, (bitmap, path) =>
            {
                bitmap.SaveAsGif(path);
            });
        }

        /// <summary>
        /// Saves the document as a Gif image to the specified <paramref name="filePath" />.
        /// </summary>
        /// <param name="filePath">A file path to save the GIF image</param>
        /// <param name="pageRange">The page range for the conversion, if not specified, a PDF with all pages will be converted.</param>
        /// <param name="options">The options for the conversion, if not specified, will use <see cref="SaveAsImageOptions.Default"/>.</param>
        public void SaveAsGif(string filePath, OutputRange pageRange = null, SaveAsImageOptions options = null)
        {
            SaveAsGif(filePath, null, pageRange, options);
        }

        /// <summary>
        /// Saves the document as a Tif image to the specified <paramref name="stream" />.
        /// </summary>
        /// <param name="stream">The output Tiff image stream.</param>
        /// <param name="viewState">The <see cref="ViewState"/> indicathing the state of the document viewer while rendering.</param>
        /// <param name="pageRange">The page range for the conversion, if not specified, a PDF with all pages will be converted.</param>
        /// <param name="options">The options for the conversion, if not specified, will use <see cref="SaveAsImageOptions.Default"/>.</param>
        /// <param name="frameSettings">if not <b>null</b>, then specifies the <see cref="TiffFrameSettings"/> for a TIFF frame generated for each page of the input PDF document; otherwise the default settings are used for all frames.</param>
        public void SaveAsTiff(Stream stream, ViewState viewState, OutputRange pageRange = null, SaveAsImageOptions options = null,
            TiffFrameSettings frameSettings = null)
        {
            var pages = Core.Pages.Items;
            if (pages.Count <= 0) return;

            if (options == null) options = SaveAsImageOptions.Default;

            if (options.Print)
            {
                if (viewState == null) viewState = new ViewState(this, false) { Mode = ViewState.ViewMode.Print };
                else viewState.Mode = ViewState.ViewMode.Print;
            }
            else if (viewState == null) viewState = new ViewState(this, false);

            if (pageRange == null) pageRange = OutputRange.All;

            // An empty range returns before a TIFF writer is created on the stream.
            int total = pageRange.GetPageCount(1, pages.Count);
            if (total <= 0)
                return;

            bool useGlyphPathCache = false, useRenderingCache = false, allowSbits = false;

            if (options.UseRenderingCache)
            {
                if (!options.UseGlyphBitmapCache)
                {
                    useGlyphPathCache = true;
                }
                else
                {
                    useRenderingCache = true;
                    allowSbits = options.AllowFontSbits;
                }
            }

            using (GcTiffWriter tiffWriter = new GcTiffWriter(stream, false, false))
            {
                using (GcBitmap bitmap = BitmapFactory.CreateBitmap())
                {
                    using (GlyphPathCache glyphPathCache = useGlyphPathCache ? new GlyphPathCache() : null)
                    {
                        using (RenderingCache renderingCache = options.UseRenderingCache ? new RenderingCache(200) : null)
                        {
                            bitmap.GlyphPathCache = glyphPathCache;
                            var en = pageRange.GetEnumerator(1, pages.Count);
                            int pgIndex = 0;
                            while (en.MoveNext())
                            {
                                if (IsSaveImageCancelled(options))
                                    return;
                                var pg = en.Current;
                                var i = pg - 1;
                                var page = pages[i];
                                var size = page.GetRenderSize(96, 96);
                                size.Width *= options.Zoom;
                                size.Height *= options.Zoom;
                                int bitmapWidth = (int)(size.Width * options.Resolution / 96 + 0.5f);
                                int bitmapHeight = (int)(size.Height * options.Resolution / 96 + 0.5f);

                                if (bitmap.PixelWidth != bitmapWidth || bitmap.PixelHeight != bitmapHeight)
                                {
                                    bitmap.DiscardImage();
                                    bitmap.CreateImage(bitmapWidth, bitmapHeight, false, options.Resolution, options.Resolution);
                                }

                                using (var g = bitmap.CreateGraphics(options.BackColor))
                                {
                                    if (g.IsBlendModeSupported(BlendMode.Normal))
                                        g.BlendMode = BlendMode.Normal;
                                    Page.SetRenderingHints(g, useRenderingCache, allowSbits, options.InterpolationMode);
                                    page.Draw(g, new RectangleF(0, 0, size.Width, size.Height), viewState, options.DrawAnnotations, options.DrawFormFields, renderingCache, options.IgnoreErrors, options.DrawAnnotationFilter);
                                }

                                // Without frame settings, each frame uses Adobe Deflate.
                                TiffCompression compression = frameSettings != null ? frameSettings.Compression : TiffCompression.AdobeDeflate;
                                // CCITT compressions take only bilevel images, so the page is
                                // grayed, dithered and reduced to one bit from the blue channel,
                                // which after graying equals the other channels.
                                if (compression == TiffCompression.CcittFax4 || compression == TiffCompression.CcittFax3 ||
                                    compression == TiffCompression.CcittRle)
                                {
                                    bitmap.ApplyEffect(GrayscaleEffect.Get(GrayscaleStandard.BT601));
                                    bitmap.ApplyEffect(DitheringEffect.Get(DitheringMethod.FloydSteinberg));
                                    using (BilevelBitmap bilevelBitmap = bitmap.ToBilevelBitmap(ColorChannel.Blue, false, compression == TiffCompression.CcittRle))
                                    {
                                        tiffWriter.AppendFrame(bilevelBitmap, frameSettings);
                                    }
                                }
                                else
                                {
                                    // Other compressions take the color bitmap as it is.
                                    tiffWriter.AppendFrame(bitmap, frameSettings);
                                }

                                pgIndex++;
                                if (!OnSavingDocument((float)pgIndex / total, true))
                                    break;
                            }
                        }
                    }
                }
            }
        }
    }
}
