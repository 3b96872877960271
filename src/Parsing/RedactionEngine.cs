/*
 * Redacts PDF page content lying under redaction annotations. Run first turns each annotation's
 * areas into device-space quads at 72 dpi for every page. It then drops quads contained in other
 * quads, flattens the rest into per-page targets, and removes page annotations whose Rect touches
 * a target. Each affected page is then either rasterized, when a tile-pattern path touches a
 * target, or its operator list is walked so that text, paths, forms and images are removed or
 * trimmed before the overlay is drawn. Images go through one of two strategies chosen from the
 * options: per-operator rewrite handlers, or one merged redacted bitmap per image object. The
 * strategy must be built after targets exist and before any page is edited, and its Finish runs
 * last to fix up other pages, annotation appearances and widget XObjects that share the same
 * images.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GrapeCity.Documents.Pdf;
using GrapeCity.Documents.Pdf.Text;
using GrapeCity.Documents.Pdf.Operators;
using GrapeCity.Documents.Pdf.Graphics;
using SysDraw = System.Drawing;
using RectangleF = System.Drawing.RectangleF;
using OS = GrapeCity.Documents.Pdf.Operators;
using GDText = GrapeCity.Documents.Text;
using System.Numerics;
using GrapeCity.Documents.Common;
using GrapeCity.Documents.Imaging;
using GrapeCity.Documents.Pdf.Annotations;
using GrapeCity.Documents.Pdf.Spec;
using System.IO;
using GcBitmap = GrapeCity.Documents.Imaging.GcBitmap;
using GrapeCity.Documents.Drawing;
using static GrapeCity.Documents.Drawing.Extensions;
using GrapeCity.Documents.Pdf.Graphics.Images;

namespace GrapeCity.Documents.Parsing
{
	internal class RedactionEngine
	{
		/// <summary>
		/// A glyph counts as redacted once at least 5% of its quad is covered by targets; a glyph
		/// with 0.04 of its area covered is kept, one with 0.06 is replaced by a gap.
		/// </summary>
		const float overlap = 0.05f;

		/// <summary>
		/// Per-page state shared by the whole run: Areas keeps each annotation's quads for drawing
		/// overlays, Targets is the flattened list used for every hit test, and Operators is the
		/// parsed content that gets edited and written back.
		/// </summary>
		class PageRedaction
		{
			public Page Page;
			public readonly List<AnnotationArea> Areas = new List<AnnotationArea>();
			public readonly List<RedactionTarget> Targets = new List<RedactionTarget>();
			public OperatorList Operators;
			public bool NeedsRasterize;

			public static PageRedaction Create(Page page, RedactOptions options)
			{
				var redaction = new PageRedaction();
				redaction.Page = page;
				var size = page.GetRenderSize(72, 72);
				// The operator list is built at 72 dpi so operator bounds share a space with quads
				// transformed by GetUserToDeviceMatrix(72, 72) in Run.
				redaction.Operators = OperatorList.Build(page, new RectangleF(0, 0, size.Width, size.Height), 72, 72, options.IgnoreUnreadableObjects);
				return redaction;
			}
		}

		/// <summary>
		/// The quads of one annotation on one page, in device space; they can shrink when Run
		/// removes redundant quads.
		/// </summary>
		class AnnotationArea
		{
			public RedactAnnotation Annotation;
			public List<Quadrilateral> Quads = new List<Quadrilateral>();
		}
		/// <summary>
		/// One quad with its annotation; the annotation supplies OverlayFillColor when the quad is
		/// painted into images or rasterized pages.
		/// </summary>
		class RedactionTarget
		{
			public RedactAnnotation Annotation;
			public Quadrilateral Quad;
		}

		readonly IList<RedactAnnotation> annotations;
		readonly RedactOptions options;
		readonly GcPdfDocument doc;
		/// <summary>
		/// Cache filled by GetPage, so each page's operator list is parsed once and the same
		/// operator instances are seen by strategy setup, redaction and Finish.
		/// </summary>
		readonly Dictionary<Page, PageRedaction> pages = new Dictionary<Page, PageRedaction>();

		private RedactionEngine(IList<RedactAnnotation> annotations, RedactOptions options)
		{
			this.annotations = annotations;
			this.options = options;
			// At least one annotation is required, and all of them are taken to belong to this
			// document.
			doc = annotations[0].Doc; // tous doivent être du même doc
		}

		/// <summary>
		/// Shrinks rect by Precision on every side, so a rect whose edges stick out by less than
		/// Precision still counts as covered. Negative sizes are clamped to zero; with Precision 1,
		/// a 10x1 rect becomes 8 wide and 0 high. The rect must fit inside one target, so coverage
		/// split across two targets does not count.
		/// </summary>
		bool CoversRect(IList<RedactionTarget> targets, RectangleF rect)
		{
			var deflate = -options.Precision;
			rect.Inflate(deflate, deflate);

			if (rect.Width < 0)
			{
				rect.Width = 0;
			}
			if (rect.Height < 0)
			{
				rect.Height = 0;
			}

			for (var i = 0; i < targets.Count; i++)
			{
				if (GeometryUtils.ContainsRect(targets[i].Quad, rect))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Axis-aligned quads take the rect path with its Precision tolerance; rotated or skewed
		/// quads use exact quad containment with no tolerance.
		/// </summary>
		bool Covers(IList<RedactionTarget> targets, Quadrilateral quad)
		{
			if (GeometryUtils.IsAxisAlignedRect(quad))
			{
				return CoversRect(targets, quad.ToRect());
			}

			for (var i = 0; i < targets.Count; i++)
			{
				if (GeometryUtils.Contains(targets[i].Quad, quad))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The opposite tolerance to CoversRect: rect grows by Precision, so a shape that misses a
		/// target by less than Precision still counts as touching.
		/// </summary>
		bool TouchesRect(IList<RedactionTarget> targets, RectangleF rect)
		{
			rect.Inflate(options.Precision, options.Precision);
			for (var i = 0; i < targets.Count; i++)
			{
				if (GeometryUtils.IntersectsRect(targets[i].Quad, rect))
				{
					return true;
				}
			}
			return false;
		}

		bool Touches(IList<RedactionTarget> targets, Quadrilateral quad)
		{
			if (GeometryUtils.IsAxisAlignedRect(quad))
			{
				return TouchesRect(targets, quad.ToRect());
			}

			for (var i = 0; i < targets.Count; i++)
			{
				if (GeometryUtils.Intersects(targets[i].Quad, quad))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Adds ByteSequence.Area of the intersection with each target and divides by the quad's
		/// own area. Overlapping targets are each counted, so the result is not capped at 1.
		/// </summary>
		static float CoveredFraction(IList<RedactionTarget> targets, Quadrilateral quad)
		{
			var covered = 0f;
			foreach (var target in targets)
			{
				var intersection = GeometryUtils.Intersection(target.Quad, quad);
				if (intersection != null)
				{
					covered += ByteSequence.Area(intersection);
				}
			}
			return covered / quad.GetArea();
		}

		/// <summary>
		/// Scratch buffer reused by RedactText to collect glyph code bytes; it is cleared before
		/// each rebuild and after each flushed string.
		/// </summary>
		static readonly ByteList glyphBytes = new ByteList();

		/// <summary>
		/// Scans quads from the end down to start and removes each one that quad contains or
		/// equals. It returns false at the first one that contains quad, meaning quad itself is
		/// redundant; removals already made from the tail stay in place.
		/// </summary>
		static internal bool RemoveRedundantQuads(Quadrilateral quad, List<Quadrilateral> quads, int start)
		{
			for (var i = quads.Count - 1; i >= start; i--)
			{
				var other = quads[i];
				if (GeometryUtils.Contains(quad, other) || quad == other)
				{
					quads.RemoveAt(i);
				}
				else if (GeometryUtils.Contains(other, quad))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// For each quad, fills the polygon, then clips to the same quad and lays out the text
		/// without wrapping inside the quad's bounding rect.
		/// </summary>
		public static void DrawOverlayText(GcGraphics g, IList<Quadrilateral> quads, SysDraw.Color fillColor, string text, GDText.Font font, float fontSize, SysDraw.Color textColor, bool repeat, VariableTextJustification justification)
		{
			for (var j = 0; j < quads.Count; j++)
			{
				var q = quads[j];
				var rec = q.ToRect();

				g.FillPolygon(q, fillColor);
				if (!string.IsNullOrEmpty(text))
				{
					using (var clipPath = g.CreatePath())
					{
						clipPath.BeginFigure(q.A);
						clipPath.AddLine(q.B);
						clipPath.AddLine(q.C);
						clipPath.AddLine(q.D);
						clipPath.EndFigure(FigureEnd.Closed);

						using (g.PushClip(clipPath))
						{
							var textLayout = g.CreateTextLayout();
							textLayout.WrapMode = GDText.WrapMode.NoWrap;
							textLayout.MaxWidth = rec.Width;
							textLayout.MaxHeight = rec.Height;
							textLayout.DefaultFormat.Font = font;
							textLayout.DefaultFormat.ForeColor = textColor;
							textLayout.Append(text);
							// A size of zero or below means auto-size: the layout starts at size 1
							// and TextLayoutFitter.Fit scales it to the rect.
							if (fontSize <= 0)
							{
								textLayout.DefaultFormat.FontSize = 1;
								textLayout.FontScaleFactor = 1;
								TextLayoutFitter.Fit(textLayout);
							}
							else
							{
								textLayout.DefaultFormat.FontSize = fontSize;
								textLayout.PerformLayout(true);
							}

							// Tiles the text from the top-left corner in steps of the content
							// width and height. The do-while loops draw at least one copy per row
							// even when the text is wider than the rect, and the clip hides
							// anything that overflows.
							if (repeat)
							{
								var y = rec.Y;
								do
								{
									var x = rec.X;
									do
									{
										g.DrawTextLayout(textLayout, new SysDraw.PointF(x, y));
										x += textLayout.ContentWidth;
									} while (x < rec.Right - textLayout.ContentWidth);
									y += textLayout.ContentHeight;
								} while (y < rec.Bottom - textLayout.ContentHeight);
							}
							else // single
							{
								// Only x depends on justification; a single copy is always placed
								// at the top of the rect.
								float x;
								switch (justification)
								{
									case VariableTextJustification.Centered:
										x = rec.X + (rec.Width - textLayout.ContentWidth) / 2;
										break;
									case VariableTextJustification.RightJustified:
										x = rec.Right - textLayout.ContentWidth;
										break;
									default:
										x = rec.Left;
										break;
								}

								g.DrawTextLayout(textLayout, new SysDraw.PointF(x, rec.Y));
							}

						}
					}
				}
			}
		}

		/// <summary>
		/// A custom overlay appearance stream is drawn into the annotation rect, converted back to
		/// user space, and does its own clipping. Otherwise the overlay text is drawn with
		/// Helvetica, size 0 and black passed as defaults, and size 0 selects auto-fit in
		/// DrawOverlayText.
		/// </summary>
		static void DrawOverlay(Page page, GcGraphics g, RedactAnnotation annotation, IList<Quadrilateral> quads)
		{
			var form = annotation.OverlayAppearanceStream;
			if (form != null)
			{
				var userToDevice = page.GetUserToDeviceMatrix(g.Resolution, g.Resolution, false);
				var rect = BitmapFactory.DeviceToUserRect(annotation.Page, annotation.Rect);
				form.Draw(g, rect, null, userToDevice, page.Resources, null, ContentDefaults.Default); // Draw réalise le clip
			}
			else
			{
				var appearance = annotation.OverlayAppearance;
				appearance.GetFontAndColor(out var font, out var fsize, out var color, DefaultFonts.Helvetica, 0, SysDraw.Color.Black, true);
				DrawOverlayText(g, quads, annotation.OverlayFillColor, annotation.OverlayText, font, fsize, color, annotation.OverlayTextRepeat, annotation.Justification);
			}
		}

		bool CopyImages { get => options.CopyImagesOnRedact; }

		/// <summary>
		/// Recurses into form XObjects and returns true when any path whose bounds touch a target
		/// uses a tile pattern; paths with no bounds are skipped. Run rasterizes such pages instead
		/// of editing their operators.
		/// </summary>
		bool UsesTilePattern(OperatorList ops, List<RedactionTarget> targets)
		{
			for (var i = 0; i < ops.Count; i++)
			{
				var op = ops[i];
				var path = op as VisualPathOperator;
				if (path != null)
				{
					var bounds = path.GetBounds();
					if ((bounds != null) && TouchesRect(targets, bounds.Value) && path.IsTilePatternUsed)
					{
						return true;
					}
				}
				else
				{
					var form = op as DoFormXObject;
					if (form != null && UsesTilePattern(form.Operators, targets))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Pages are built lazily on first use and cached, so edits made to Operators survive until
		/// SetContent and Finish.
		/// </summary>
		PageRedaction GetPage(Page page)
		{
			if (pages.TryGetValue(page, out var redaction))
			{
				return redaction;
			}
			redaction = PageRedaction.Create(page, options);
			pages.Add(page, redaction);
			return redaction;
		}

		/// <summary>
		/// TryRedactOperator is called for each image XObject operator during the operator walk and
		/// follows the same index contract as the other Redact methods; Finish runs once after all
		/// pages are done.
		/// </summary>
		abstract class RedactionStrategy
		{
			public abstract bool TryRedactOperator(RedactionEngine engine, OperatorList ops, List<RedactionTarget> targets, ref int index, ImageXObjectOperator op);
			public abstract void Finish(RedactionEngine engine);
			/// <summary>
			/// Decodes the image into a bitmap that can be painted on. A PdfImage is decoded with
			/// the operator's current fill color over a transparent background; any other image is
			/// cast to PdfImageHandler. If ToGcBitmap returns an existing bitmap, it is cloned so
			/// painting leaves the shared original unchanged. Decode errors return null when
			/// IgnoreUnreadableObjects is set and are rethrown otherwise.
			/// </summary>
			public static GcBitmap GetRedactedImage(RedactionEngine engine, PdfImageObjectBase image, ImageXObjectOperator op)
			{
				GcBitmap bitmap = null;
				var pdfImage = image as PdfImage;
				if (pdfImage != null)
				{
					op.State.GetFillColor(out var fore);
					try
					{
						bitmap = pdfImage.GetNativeImage(fore, SysDraw.Color.Transparent);
					}
					catch
					{
						if (!engine.options.IgnoreUnreadableObjects)
						{
							throw;
						}
					}
				}
				else
				{
					var pdfHandler = (PdfImageHandler)image;
					try
					{
						var newOne = pdfHandler.ToGcBitmap(out var created);
						bitmap = created ? newOne : newOne.Clone(false, false);
					}
					catch
					{
						if (!engine.options.IgnoreUnreadableObjects)
						{
							throw;
						}
					}
				}
				return bitmap;
			}
		}

		/// <summary>
		/// The strategy field must already be set; Run creates it before any page reaches
		/// RedactOperators.
		/// </summary>
		bool RedactImageOperator(OperatorList ops, List<RedactionTarget> targets, ref int index, ImageXObjectOperator op)
		{
			return strategy.TryRedactOperator(this, ops, targets, ref index, op);
		}

		/// <summary>
		/// Returns true only when something changed, and in that case has already placed index on
		/// the next unhandled operator, either by advancing it or by removing the current one.
		/// Returning false leaves the advance to RedactOperators.
		/// </summary>
		bool RedactText(OperatorList ops, List<RedactionTarget> targets, ref int index, ShowTextBase op)
		{
			op.GetBoundsEx(out var bounds);
			if (!bounds.HasValue)
			{
				return false; // par exemple si il y a invisible font, donc pas de contenu à effacer
			}
			// Fully covered text: ShowText1 and ShowText2 operators are emptied in place and kept,
			// and any other text operator is removed outright.
			if (Covers(targets, bounds.Value))
			{
				if (op is ShowText1 showText1)
				{
					showText1.Glyphs.Clear();// on enlève le DecodedGlyphs
					showText1.Text.Clear();
					index++;
				}
				else if (op is ShowText2 showText2)
				{
					showText2.Glyphs.Clear();
					showText2.Text.Clear();
					index++;
				}
				else
				{
					ops.RemoveAt(index);
				}
				return true;
			}

			if (!Touches(targets, bounds.Value))
			{
				return false; // aucune modif
			}

			// Splits the glyphs into alternating runs of kept glyphs and redacted glyphs. Each
			// redacted run collapses into one GlyphRun with no Code and a Width equal to the
			// summed Width plus Spacing, so following glyphs keep their positions. With widths
			// 0.5, 0.6 and 0.4 and only the middle glyph covered, newGlyphs becomes [g0, gap 0.6,
			// g2].
			var glyphs = op.Glyphs;
			var newGlyphs = op.Glyphs.CreateEmpty();
			var i = 0;
			var somethingRedacted = false;
			while (i < glyphs.Count)
			{
				while ((i < glyphs.Count) && (CoveredFraction(targets, glyphs.GetQuad(i)) < overlap))
				{
					newGlyphs.Add(glyphs[i]);
					i++;
				}
				if (i < glyphs.Count) // reste des trucs à traiter
				{
					var startRedact = i;
					do
					{
						i++;
					} while ((i < glyphs.Count) && (CoveredFraction(targets, glyphs.GetQuad(i)) >= overlap));
					var redactLength = 0f;
					for (var k = startRedact; k < i; k++)
					{
						redactLength += glyphs[k].Width + glyphs[k].Spacing;
					}
					newGlyphs.Add(new GlyphRun() { Width = redactLength });
					somethingRedacted = true;
				}
			}

			if (!somethingRedacted)
			{
				return false; // aucune modif
			}

			// No run keeps a Code, so every glyph was redacted; this is handled the same way as
			// full coverage.
			var somethingStillVisible = newGlyphs.FirstOrDefault(run => run.Code != null) != null;
			if (!somethingStillVisible)
			{
				if (op is ShowText1 showText1)
				{
					showText1.Glyphs.Clear();// on enlève le DecodedGlyphs
					showText1.Text.Clear();
					index++;
				}
				else if (op is ShowText2 showText2)
				{
					showText2.Glyphs.Clear();
					showText2.Text.Clear();
					index++;
				}
				else
				{
					ops.RemoveAt(index);
				}
			}
			else
			{
				// Rebuilds a TJ-style array: consecutive glyph codes are packed into one string,
				// and each gap becomes the number -Width*1000, since TJ numbers are in thousandths
				// of a text-space unit and a negative value moves the pen forward. A gap 0.6 wide
				// becomes -600.
				var newString = new PdfArray();
				glyphBytes.Clear();

				foreach (var run in newGlyphs)
				{
					if (run.Code == null)
					{
						if (glyphBytes.Count > 0)
						{
							newString.Add(new PdfString(glyphBytes.Buffer, 0, glyphBytes.Count));
							glyphBytes.Clear();
						}
						newString.Add(new PdfNumber(-run.Width * 1000));
					}
					else
					{
						// Writes the code as Length bytes, most significant first; code 0x0141
						// with length 2 gives 0x01 and then 0x41.
						var code = run.Code.Value;
						var length = run.Code.Length;
						var shift = 8 * (run.Code.Length - 1);
						for (var k = 0; k < length; k++)
						{
							glyphBytes.Add((byte)((code >> shift) & 0xFF));
							shift -= 8;
						}
					}
				}
				if (glyphBytes.Count > 0)
				{
					newString.Add(new PdfString(glyphBytes.Buffer, 0, glyphBytes.Count));
				}
				// An existing glyph-positioning operator is updated in place. Other text operators
				// get a new one: ShowText1 and ShowText2 are emptied and kept with the new
				// operator inserted after them, and index += 2 skips both; any other operator is
				// replaced in its slot.
				if (op is ShowTextGlyphPositioning glyphPositioning)
				{
					glyphPositioning.Glyphs = newGlyphs;
					glyphPositioning.Text = newString;
					index++;
				}
				else
				{
					var newGlyphPositioning = new ShowTextGlyphPositioning(newGlyphs, op.State, newString);
					if (op is ShowText1 showText1)
					{
						showText1.Glyphs.Clear();
						showText1.Text.Clear();
						ops.Insert(index + 1, newGlyphPositioning);
						index += 2;
					}
					else if (op is ShowText2 showText2)
					{
						showText2.Glyphs.Clear();
						showText2.Text.Clear();
						ops.Insert(index + 1, newGlyphPositioning);
						index += 2;
					}
					else
					{
						ops[index] = newGlyphPositioning;
						index++;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// A fully covered form is removed. A touched form has its operators redacted recursively;
		/// if anything changed, they are serialized into a clone of the form stream, and that clone
		/// is registered in the operator's resources and used by a new operator. The original form
		/// stream stays unchanged for any other reference to it.
		/// </summary>
		bool RedactForm(OperatorList ops, List<RedactionTarget> targets, ref int index, DoFormXObject op)
		{
			op.GetBoundsEx(out var quad);
			if (Covers(targets, quad))
			{
				ops.RemoveAt(index);
				return true;
			}
			if (Touches(targets, quad))
			{
				var redacted = RedactOperators(op.Operators, targets);
				if (redacted)
				{
					var oldPdfStream = op.FormXObject; // le PdfStream d'origine
					var clone = oldPdfStream.Clone(); // un clone temporaire
					MemoryStream output = new MemoryStream();
					ContentWriter writer = new ContentWriter(clone.Doc, output, null, false);

					foreach (var item in op.Operators)
					{
						item.Write(writer); // on écrit dans le clone
					}
					clone.SetContent(output, true);

					var rr = op.Resources; // resources du DoFormXObject
					var pn = rr.AddXObject(clone); // on remplace ou on crée le Pdfname de l'objet clone
					var newOp = new DoFormXObject(pn, op.State, rr, clone);
					ops[index] = newOp; // on peut continuer à vérifier d'autres do*, d'autres texts, d'autres images
					index++;
				}
				return redacted;
			}
			return false;
		}

		/// <summary>
		/// A fully covered inline image is removed, and so is a touched one that is at most 1x1,
		/// has a non-invertible matrix, or cannot be decoded. Otherwise the targets are painted
		/// into the decoded bitmap, and the inline image is replaced by a DoImage pointing at a new
		/// XObject resource.
		/// </summary>
		bool RedactInlineImage(OperatorList ops, List<RedactionTarget> targets, ref int index, InlineImage op)
		{
			op.GetBoundsEx(out var quad);
			if (Covers(targets, quad))
			{
				ops.RemoveAt(index);
				return true;
			}
			if (Touches(targets, quad))
			{
				var pdfImage = op.Image;
				if (pdfImage != null)
				{
					if (pdfImage.Width <= 1 && pdfImage.Height <= 1)
					{
						ops.RemoveAt(index);
						return true;
					}

					// FlipUnitSquare times the image matrix maps the image's unit square to device
					// space. Its inverse maps target quads back into that unit square, and
					// FillTargets then scales them by the bitmap's pixel size.
					var m = Matrix3x2.Multiply(MatrixConstants.FlipUnitSquare, op.Matrix);
					if (!Matrix3x2.Invert(m, out m))
					{
						ops.RemoveAt(index);
						return true;
					}

					op.TryGetNonstrokeColor(out var fillColor);
					GcBitmap img = null;
					try
					{
						img = pdfImage.GetNativeImage(fillColor, SysDraw.Color.Transparent); // on le fait sur image originale
					}
					catch
					{
						if (!options.IgnoreUnreadableObjects)
						{
							throw;
						}
					}
					if (img != null)
					{
						FillTargets(img, m, targets);
						var pdfHandler = doc.ImageHandlers.GetImageHandler(img);
						var rr = op.Resources;
						var pn = rr.AddXObject(pdfHandler); // on remplace ou on crée le Pdfname de l'objet
						var newOp = new DoImage(pn, op.State, rr, pdfHandler);
						ops[index] = newOp; // on peut continuer à vérifier d'autres do*, d'autres texts, d'autres images
						index++;
						return true;
					}
				}
				ops.RemoveAt(index);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Only paths covered entirely are changed: they are replaced by a ClosePath built from the
		/// same operators, clip and state. Paths that are only partly covered are left unchanged.
		/// </summary>
		bool RedactPath(OperatorList ops, List<RedactionTarget> targets, ref int index, VisualPathOperator op)
		{
			var r = op.GetBounds();
			if (r != null && CoversRect(targets, r.Value))
			{
				ops[index] = new ClosePath(op.Operators, op.Clip, op.State);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Any other visual operator is removed only when fully covered; index stays put because
		/// the removal shifts the next operator into its slot.
		/// </summary>
		bool RedactVisual(OperatorList ops, List<RedactionTarget> targets, ref int index, IVisualOperator op)
		{
			var r = op.GetBounds();
			if (r != null && CoversRect(targets, r.Value))
			{
				ops.RemoveAt(index);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Dispatches each operator to the first matching type test, with image XObjects, text,
		/// forms, inline images and paths tested before generic visual operators. Operators
		/// matching none are left untouched. Index advances only when the handler reports no
		/// change, because handlers that change something have already moved or removed the current
		/// operator.
		/// </summary>
		bool RedactOperators(OperatorList ops, List<RedactionTarget> targets)
		{
			var ret = false;
			var i = 0;
			while (i < ops.Count)
			{
				var op = ops[i];
				var redacted = false;
				var image = op as ImageXObjectOperator;
				if (image != null)
				{
					redacted = RedactImageOperator(ops, targets, ref i, image);
				}
				else
				{
					var text = op as ShowTextBase;
					if (text != null)
					{
						redacted = RedactText(ops, targets, ref i, text);
					}
					else
					{
						var form = op as DoFormXObject;
						if (form != null)
						{
							redacted = RedactForm(ops, targets, ref i, form);
						}
						else
						{
							var inline = op as InlineImage;
							if (inline != null)
							{
								redacted = RedactInlineImage(ops, targets, ref i, inline);
							}
							else
							{
								var path = op as VisualPathOperator; // normalement Fill, Stroke, Ipath
								if (path != null)
								{
									redacted = RedactPath(ops, targets, ref i, path);
								}
								else
								{
									var visual = op as IVisualOperator;
									if (visual != null)
									{
										redacted = RedactVisual(ops, targets, ref i, visual);
									}
								}
							}
						}
					}
				}
				if (redacted)
				{
					ret = true;
				}
				else
				{
					i++;
				}
			}
			return ret;
		}

		/// <summary>
		/// Tracks, for one image object, each resources/name pair through which targeted operators
		/// reach it and how many such operators use that pair. KeepResource marks a pair that an
		/// unredacted operator also uses. UsedByAnnotation marks a use that goes through no
		/// collected pair, such as a widget XObject or an unregistered pair.
		/// </summary>
		class ImageUsage
		{
			public class ImageUsageEntry
			{
				public readonly PageResources ResourceDict;
				public readonly PdfName Name;
				public int Count;
				public bool KeepResource;

				public ImageUsageEntry(PageResources resourceDict, PdfName name)
				{
					this.ResourceDict = resourceDict;
					this.Name = name;
				}
			}
			public bool UsedByAnnotation;
			public readonly List<ImageUsageEntry> entries = new List<ImageUsageEntry>();
			/// <summary>
			/// Resources are matched by reference identity and the name by equality.
			/// </summary>
			public ImageUsageEntry FindEntry(PageResources resources, PdfName name)
			{
				foreach (var i in entries)
				{
					if (ReferenceEquals(i.ResourceDict, resources) && i.Name == name)
					{
						return i;
					}
				}
				return null;
			}
		}

		abstract class ImageOperationHandler
		{
			public readonly ImageUsage usage;

			public abstract bool Apply(RedactionEngine engine, OperatorList ops, List<RedactionTarget> targets, ref int index, ImageXObjectOperator op);

			public ImageOperationHandler(ImageUsage usage)
			{
				this.usage = usage;
			}

			/// <summary>
			/// Removes the operator, so index already points at the next one, and deletes the
			/// resource name unless an unredacted operator still needs it. Always returns true.
			/// </summary>
			static public bool RemoveOperator(OperatorList ops, ref int index, ImageXObjectOperator op, ImageUsage usage)
			{
				ops.RemoveAt(index);
				var rr = op.Resources;
				var pn = op.XObjectName;
				var entry = usage.FindEntry(rr, pn);
				if (entry != null && !entry.KeepResource)
				{
					rr.XObjects.Remove(pn);
				}
				return true;
			}
		}

		class RemoveImageHandler : ImageOperationHandler
		{
			public RemoveImageHandler(ImageUsage usage) : base(usage)
			{
			}

			public override bool Apply(RedactionEngine engine, OperatorList ops, List<RedactionTarget> targets, ref int index, ImageXObjectOperator op)
			{
				return RemoveOperator(ops, ref index, op, usage);
			}
		}

		class ReplaceImageHandler : ImageOperationHandler
		{
			public readonly Matrix3x2 InverseMatrix;

			public ReplaceImageHandler(ImageUsage usage, Matrix3x2 inverseMatrix) : base(usage)
			{
				this.InverseMatrix = inverseMatrix;
			}

			/// <summary>
			/// Paints every target into a decoded copy through the stored inverse matrix, then
			/// installs the copy in one of three ways. A PdfImageHandler used only through this
			/// single pair is updated in place. A pair used once, but whose image is shared or is
			/// not a handler, gets a new handler under the same name. Otherwise a new name is added
			/// and the operator is pointed at it, and the old name is dropped unless kept.
			/// </summary>
			public override bool Apply(RedactionEngine engine, OperatorList ops, List<RedactionTarget> targets, ref int index, ImageXObjectOperator op)
			{
				var rr = op.Resources;
				var pn = op.XObjectName;
				var entry = usage.FindEntry(rr, pn);
				if (entry != null)
				{
					var img = RedactionStrategy.GetRedactedImage(engine, op.Image, op);
					if (img == null)
					{
						return RemoveOperator(ops, ref index, op, usage);
					}

					using (var g = img.CreateGraphics())
					{
						foreach (var redAnn in targets) // on fait le rect avec le fill color de l'annotation
						{
							var q = InverseMatrix.Transform(redAnn.Quad); // transformation de l'annotation pour en faire des coordonnées locales
							q.Multiply(img.Width, img.Height);
							g.FillPolygon(q, redAnn.Annotation.OverlayFillColor);
						}
					}

					if (op.Image is PdfImageHandler imageHandler && !usage.UsedByAnnotation && !entry.KeepResource && entry.Count <= 1) // image utilisée une seule fois
					{
						imageHandler.Image = img; // juste remplacer l'image dans ce PdfImageHandler
						index++;
						return true; // aucun changement dans OperatorList, on continue
					}
					else
					{
						var pdfHandler = engine.doc.ImageHandlers.GetImageHandler(img);

						// The OC entry is copied so the replacement keeps the original's
						// optional-content membership.
						if (op.Image.TryGetValue(PdfName.Std.OC, out var oc))
						{
							pdfHandler.Set(PdfName.Std.OC, oc); // dans le cas d'un OCG, conserver le OC
						}

						if (!entry.KeepResource && entry.Count <= 1)
						{
							rr.XObjects.Set(pn, pdfHandler); // on remplace l'image dans cette resource sans changer son Pdfname
							index++;
							return true; // aucun changement dans OperatorList, on continue
						}

						var newPdfName = rr.AddXObject(pdfHandler);
						op.XObjectName = newPdfName;
						op.Image = pdfHandler;
						if (!entry.KeepResource) // on enlève l'ancienne
						{
							rr.XObjects.Remove(pn);
						}
						rr.XObjects.Set(newPdfName, pdfHandler);
						index++;
						return true; // le doImage pointe sur une nouvelle image
					}
				}
				else
				{
					return RemoveOperator(ops, ref index, op, usage);
				}
			}
		}

		/// <summary>
		/// After registering handlers, scans the operators of every page of the document, plus each
		/// annotation appearance form, to flag images that are also used without being redacted.
		/// The used set makes each appearance form parse only once, and widget XObjects that
		/// reference a tracked image mark it UsedByAnnotation.
		/// </summary>
		class ImageRewriteStrategy : RedactionStrategy
		{
			public static ImageRewriteStrategy Create(RedactionEngine engine)
			{
				var ret = new ImageRewriteStrategy();
				foreach (var i in engine.pages.Values)
				{
					if (i.Areas.Count >= 0)
					{
						ret.CollectImages(engine, i, null, i.Operators, i.Targets);
					}
				}
				var used = new HashSet<FormXObject>();
				Func<IPdfDict, PdfName, IXObject, bool> markImageUsed = (dict, name, xobj) =>
				{
					var img = xobj as PdfImageObjectBase;
					if (img != null && ret.usages.TryGetValue(img, out var usage))
					{
						usage.UsedByAnnotation = true;
					}
					return true;
				};

				foreach (var pg in engine.doc.Pages)
				{
					var redaction = engine.GetPage(pg);
					ret.MarkUnredactedUses(engine, redaction.Operators);

					var userToDevice = pg.GetUserToDeviceMatrix(72, 72, false);
					foreach (var i in pg.Annotations)
					{
						i.ForEachAppearance((key, form) =>
						{
							if (used.Add(form))
							{
								using (var s = form.GetStream())
								{
									if (s != null)
									{
										pg.GetAppearancePlacement(i, form, userToDevice, out var m, out var res);
										var operators = OperatorList.Read(new ContentStreamParser(engine.doc, s, true, res), m, res, ContentDefaults.Default, null, false);
										ret.MarkUnredactedUses(engine, operators);
									}
								}
							}
							return true;
						});
						if (i is WidgetAnnotation wa)
						{
							wa.ForEachXObject(markImageUsed);
						}
					}
				}

				return ret;
			}

			readonly Dictionary<PdfImageObjectBase, ImageUsage> usages = new Dictionary<PdfImageObjectBase, ImageUsage>();
			readonly Dictionary<ImageXObjectOperator, ImageOperationHandler> handlers = new Dictionary<ImageXObjectOperator, ImageOperationHandler>();

			/// <summary>
			/// Handlers are keyed by operator instance, so only operators registered during
			/// CollectImages are handled; all others return false and RedactOperators advances past
			/// them.
			/// </summary>
			public override bool TryRedactOperator(RedactionEngine engine, OperatorList ops, List<RedactionTarget> targets, ref int index, ImageXObjectOperator op)
			{
				return handlers.TryGetValue(op, out var handler) && handler.Apply(engine, ops, targets, ref index, op);
			}

			public override void Finish(RedactionEngine engine)
			{
			}

			/// <summary>
			/// For image operators that have no handler but whose image is tracked, sets
			/// KeepResource when their pair is known and UsedByAnnotation when it is not. Recurses
			/// into forms.
			/// </summary>
			private void MarkUnredactedUses(RedactionEngine engine, OperatorList ops)
			{
				for (var i = 0; i < ops.Count; i++)
				{
					var op = ops[i];
					var image = op as ImageXObjectOperator;
					if (image != null)
					{
						if (handlers.ContainsKey(image) == false
							&& usages.TryGetValue(image.Image, out var usage))
						{
							var rr = image.Resources;
							var pn = image.XObjectName;
							var entry = usage.FindEntry(rr, pn);
							if (entry != null)
							{
								entry.KeepResource = true;
							}
							else
							{
								usage.UsedByAnnotation = true;
							}
						}
					}
					var form = op as DoFormXObject;
					if (form != null)
					{
						MarkUnredactedUses(engine, form.Operators);
					}
				}
			}
			/// <summary>
			/// Decides per operator: fully covered gives a remove handler; touched gives a replace
			/// handler unless the image is at most 1x1 or its matrix cannot be inverted, in which
			/// case it is removed. Each targeted operator adds one to its pair's Count, which later
			/// tells ReplaceImageHandler whether the pair is used once. Forms are searched
			/// recursively with the page's targets.
			/// </summary>
			private void CollectImages(RedactionEngine engine, PageRedaction page, FormXObject form, OperatorList ops, List<RedactionTarget> targets)
			{
				for (var i = 0; i < ops.Count; i++)
				{
					var op = ops[i];
					var image = op as ImageXObjectOperator;
					if (image != null)
					{
						var pdfImage = image.Image;
						if (pdfImage == null)
						{
							continue;
						}
						image.GetBoundsEx(out var quad);
						ImageUsage usage = null;
						if (engine.Covers(targets, quad))
						{
							usage = GetUsage(pdfImage);
							this.handlers.Add(image, new RemoveImageHandler(usage));
						}
						else if (engine.Touches(targets, quad))
						{
							usage = GetUsage(pdfImage);

							if (pdfImage.Width <= 1 && pdfImage.Height <= 1)
							{
								this.handlers.Add(image, new RemoveImageHandler(usage));
								continue;
							}

							var m = Matrix3x2.Multiply(MatrixConstants.FlipUnitSquare, image.Matrix);
							if (!Matrix3x2.Invert(m, out m))
							{
								this.handlers.Add(image, new RemoveImageHandler(usage));
								continue;
							}
							this.handlers.Add(image, new ReplaceImageHandler(usage, m));
						}
						if (usage != null)
						{
							var rr = image.Resources;
							var pn = image.XObjectName;
							var entry = usage.FindEntry(rr, pn);
							if (entry == null)
							{
								entry = new ImageUsage.ImageUsageEntry(rr, pn);
								usage.entries.Add(entry);
							}
							entry.Count++;
						}
					}
					var doForm = op as DoFormXObject;
					if (doForm != null)
					{
						CollectImages(engine, page, doForm.FormXObject, doForm.Operators, targets);
					}
				}
			}

			private ImageUsage GetUsage(PdfImageObjectBase image)
			{
				if (this.usages.TryGetValue(image, out var ret))
				{
					return ret;
				}
				ret = new ImageUsage();
				usages.Add(image, ret);
				return ret;
			}
		}

		/// <summary>
		/// Groups targeted operators by image object and applies one decision to every use of that
		/// image. If any use is fully covered, too small or non-invertible, the image is removed
		/// everywhere. Otherwise the masks of all touching uses are painted into one redacted
		/// bitmap, which replaces the image for every operator that draws it.
		/// </summary>
		class ImageMergeStrategy : RedactionStrategy
		{
			/// <summary>
			/// An operator list together with its page and form; references collected from the same
			/// list share one context.
			/// </summary>
			public class FormContext
			{
				public readonly PageRedaction Page;
				public readonly FormXObject Form;
				public readonly OperatorList Operators;

				public FormContext(PageRedaction page, FormXObject form, OperatorList operators)
				{
					this.Page = page;
					this.Form = form;
					this.Operators = operators;
				}
			}

			public class ImageOperatorReference
			{
				public readonly ImageXObjectOperator Operator;
				public readonly int Index;
				public readonly FormContext Group;

				public ImageOperatorReference(ImageXObjectOperator op, int index, FormContext group)
				{
					this.Operator = op;
					this.Index = index;
					this.Group = group;
				}
			}
			/// <summary>
			/// direct holds uses that force removal, and transformed holds uses to paint with their
			/// inverse matrices. Adding a direct use promotes every transformed one, and
			/// CollectImages adds transformed uses only while there is no direct one, so
			/// transformed is non-empty only while direct is empty.
			/// </summary>
			public class ImageMergeGroup
			{
				private class TransformedReference
				{
					public readonly ImageOperatorReference Reference;
					public readonly Matrix3x2 Matrix;
					public TransformedReference(ImageOperatorReference reference, Matrix3x2 matrix)
					{
						this.Reference = reference;
						this.Matrix = matrix;
					}
				}
				public readonly PdfImageObjectBase Image;
				public PdfImageHandler Handler;
				readonly Dictionary<ImageXObjectOperator, ImageOperatorReference> direct = new Dictionary<ImageXObjectOperator, ImageOperatorReference>();
				readonly Dictionary<ImageXObjectOperator, TransformedReference> transformed = new Dictionary<ImageXObjectOperator, TransformedReference>();

				public ImageMergeGroup(PdfImageObjectBase image)
				{
					Image = image;
				}

				private void PromoteTransformed()
				{
					foreach (var i in transformed.Values)
					{
						direct.Add(i.Reference.Operator, i.Reference);
					}
					transformed.Clear();
				}
				public bool HasDirectOperators() => direct.Count > 0;
				public void AddDirect(ImageOperatorReference reference)
				{
					direct.Add(reference.Operator, reference);
					if (transformed.Count > 0)
					{
						PromoteTransformed();
					}
				}

				public void AddTransformed(ImageOperatorReference reference, Matrix3x2 matrix)
				{
					var transformedReference = new TransformedReference(reference, matrix);
					transformed.Add(reference.Operator, transformedReference);
				}
				/// <summary>
				/// Decodes the image once, using the fill color of the first transformed operator.
				/// For every transformed use, paints all targets of that use's page through that
				/// use's matrix, so a single bitmap honors every mask. If decoding fails, all uses
				/// are promoted to direct and the image is removed instead. A PdfImageHandler is
				/// updated in place; any other image gets a new Handler for later substitution.
				/// </summary>
				public void RenderMerged(RedactionEngine engine)
				{
					if (transformed.Count <= 0)
					{
						return;
					}

					var img = RedactionStrategy.GetRedactedImage(engine, Image, transformed.First().Key);
					if (img == null)
					{
						PromoteTransformed();
						return;
					}

					using (var g = img.CreateGraphics())
					{
						foreach (var entry in transformed.Values)
						{
							// on applique les masques à chaque image.. pour garantir que les memes images respecteront les différents masques
							foreach (var redAnn in entry.Reference.Group.Page.Targets)
							{
								var quad = entry.Matrix.Transform(redAnn.Quad);
								quad.Multiply(img.Width, img.Height);
								g.FillPolygon(quad, redAnn.Annotation.OverlayFillColor);
							}
						}
					}
					if (Image is PdfImageHandler imageHandler)
					{
						imageHandler.Image = img; // remplace l'image
					}
					else
					{
						Handler = engine.doc.ImageHandlers.GetImageHandler(img);
					}
				}
				/// <summary>
				/// Used for widget XObject dictionaries: removes the name when the image is to be
				/// removed, otherwise swaps in Handler if one was created. An in-place update needs
				/// no change here.
				/// </summary>
				public void ApplyToDict(IPdfDict dict, PdfName name, PdfImageObjectBase image)
				{
					if (direct.Count > 0)
					{
						dict.Remove(name);
					}
					else
					{
						if (Handler != null)
						{
							dict.Set(name, Handler); // on utilise le nouveau PdfImageHandler
						}
					}
				}
				/// <summary>
				/// When the group forces removal, removes the operator and every name for this
				/// image in its resources, leaving index unchanged. Otherwise it swaps the operator
				/// to Handler, keeping the OC entry, and advances index.
				/// </summary>
				public void ApplyToOperator(OperatorList ops, ref int index, ImageXObjectOperator op)
				{
					if (direct.Count > 0)
					{
						ops.RemoveAt(index);
						var rr = op.Resources;
						rr.XObjects.RemoveAll(Image); // mets à jour les resources
						return;
					}
					else
					{
						if (Handler != null)
						{
							var img = op.Image;
							if (img.TryGetValue(PdfName.Std.OC, out var oc))
							{
								Handler.Set(PdfName.Std.OC, oc); // dans le cas d'un OCG, conserver le OC
							}
							op.Image = Handler;
							var rr = op.Resources;
							rr.XObjects.Replace(img, Handler); // mets à jour les resources
						}
					}
					index++;
				}
			}

			/// <summary>
			/// Only pages that have areas are collected. Merged bitmaps are rendered right away so
			/// that later substitutions during RedactPage and Finish are ready.
			/// </summary>
			public static ImageMergeStrategy Create(RedactionEngine engine)
			{
				var ret = new ImageMergeStrategy();
				foreach (var i in engine.pages.Values)
				{
					if (i.Areas.Count > 0)
					{
						ret.CollectImages(engine, i, null, i.Operators, i.Targets);
					}
				}
				foreach (var group in ret.groups.Values)
				{
					group.RenderMerged(engine);
				}
				return ret;
			}

			/// <summary>
			/// Every operator of a grouped image is handled, even when it does not touch this
			/// page's targets, so all uses stay consistent.
			/// </summary>
			public override bool TryRedactOperator(RedactionEngine engine, OperatorList ops, List<RedactionTarget> targets, ref int index, ImageXObjectOperator op)
			{
				if (!groups.TryGetValue(op.Image, out var group))
				{
					return false;
				}
				group.ApplyToOperator(ops, ref index, op);
				return true;
			}

			/// <summary>
			/// Keyed by OperatorList instance, so every reference taken from one list shares its
			/// context.
			/// </summary>
			readonly Dictionary<OperatorList, FormContext> formContexts = new Dictionary<OperatorList, FormContext>();
			readonly Dictionary<PdfImageObjectBase, ImageMergeGroup> groups = new Dictionary<PdfImageObjectBase, ImageMergeGroup>();

			ImageOperatorReference CreateReference(ImageXObjectOperator op, PageRedaction page, FormXObject form, OperatorList ops, int index)
			{
				if (!formContexts.TryGetValue(ops, out var context))
				{
					context = new FormContext(page, form, ops);
					formContexts.Add(ops, context);
				}
				return new ImageOperatorReference(op, index, context);
			}

			/// <summary>
			/// Applies group decisions to a page or appearance stream that was not redacted
			/// directly. The i-- before the shared i++ compensates for ApplyToOperator's own index
			/// handling: after a removal the net step is 0, so the next operator is read; after a
			/// swap it is +1. Each form is visited once, and a changed form is rewritten in place
			/// with SetContent.
			/// </summary>
			bool ApplyGroups(PageRedaction page, HashSet<FormXObject> visited, OperatorList ops)
			{
				var changed = false;
				var i = 0;
				while (i < ops.Count)
				{
					var op = ops[i];
					var image = op as ImageXObjectOperator;
					if (image != null)
					{
						if (groups.TryGetValue(image.Image, out var group))
						{
							group.ApplyToOperator(ops, ref i, image);
							changed = true;
							i--;
						}
					}
					else
					{
						var doForm = op as DoFormXObject;
						if (doForm != null)
						{
							var form = doForm.FormXObject;
							if (visited.Add(form))
							{
								if (ApplyGroups(page, visited, doForm.Operators))
								{
									form.SetContent(doForm.Operators);
								}
							}
						}
					}
					i++;
				}
				return changed;
			}

			/// <summary>
			/// Pages with areas were already handled through TryRedactOperator during RedactPage,
			/// so only pages without areas are processed here. Every annotation appearance form is
			/// then processed with a null page, and widget XObjects go through ApplyToDict. Sharing
			/// the used set keeps any form from being rewritten twice.
			/// </summary>
			public override void Finish(RedactionEngine engine)
			{
				var used = new HashSet<FormXObject>();
				Func<IPdfDict, PdfName, IXObject, bool> applyToImage = (dict, name, xobj) =>
				{
					var img = xobj as PdfImageObjectBase;
					if (img != null && groups.TryGetValue(img, out var group))
					{
						group.ApplyToDict(dict, name, img);
					}
					return true;
				};
				foreach (var pg in engine.doc.Pages)
				{
					var redaction = engine.GetPage(pg);
					if (redaction.Areas.Count <= 0)
					{
						if (ApplyGroups(redaction, used, redaction.Operators))
						{
							redaction.Page.SetContent(redaction.Operators);
						}
					}

					var userToDevice = pg.GetUserToDeviceMatrix(72, 72, false);
					foreach (var i in pg.Annotations)
					{
						i.ForEachAppearance((key, form) =>
						{
							if (used.Add(form))
							{
								using (var s = form.GetStream())
								{
									if (s != null)
									{
										pg.GetAppearancePlacement(i, form, userToDevice, out var m, out var res);
										var operators = OperatorList.Read(new ContentStreamParser(engine.doc, s, true, res), m, res, ContentDefaults.Default, null, false);
										if (ApplyGroups(null, used, operators))
										{
											form.SetContent(operators);
										}
									}
								}
							}
							return true;
						});
						if (i is WidgetAnnotation wa)
						{
							wa.ForEachXObject(applyToImage);
						}
					}
				}
			}

			/// <summary>
			/// Fully covered uses become direct. A touched use also becomes direct when its group
			/// already has direct uses, when the image is at most 1x1, or when its matrix cannot be
			/// inverted; otherwise it is added as transformed with the inverse matrix.
			/// </summary>
			private void CollectImages(RedactionEngine engine, PageRedaction page, FormXObject form, OperatorList ops, List<RedactionTarget> targets)
			{
				for (var i = 0; i < ops.Count; i++)
				{
					var op = ops[i];
					var image = op as ImageXObjectOperator;
					if (image != null)
					{
						var pdfImage = image.Image;
						if (pdfImage == null)
						{
							continue;
						}
						image.GetBoundsEx(out var quad);
						if (engine.Covers(targets, quad))
						{
							var group = GetGroup(pdfImage);
							var reference = CreateReference(image, page, form, ops, i);
							group.AddDirect(reference);
						}
						else if (engine.Touches(targets, quad))
						{
							var group = GetGroup(pdfImage);
							var reference = CreateReference(image, page, form, ops, i);
							if (group.HasDirectOperators())
							{
								group.AddDirect(reference);
							}
							else if (pdfImage.Width <= 1 && pdfImage.Height <= 1)
							{
								group.AddDirect(reference);
							}
							else
							{
								var m = Matrix3x2.Multiply(MatrixConstants.FlipUnitSquare, image.Matrix);
								if (!Matrix3x2.Invert(m, out m))
								{
									group.AddDirect(reference);
								}
								else
								{
									group.AddTransformed(reference, m);
								}
							}
						}
					}
					var doForm = op as DoFormXObject;
					if (doForm != null)
					{
						CollectImages(engine, page, doForm.FormXObject, doForm.Operators, targets);
					}
				}
			}

			private ImageMergeGroup GetGroup(PdfImageObjectBase image)
			{
				if (this.groups.TryGetValue(image, out var ret))
				{
					return ret;
				}
				ret = new ImageMergeGroup(image);
				groups.Add(image, ret);
				return ret;
			}
		}

		/// <summary>
		/// Edits the operators, writes them back with SetContent, and only then draws the overlays
		/// through page.Graphics, so the overlays are added after the redacted content.
		/// </summary>
		void RedactPage(PageRedaction page)
		{
			RedactOperators(page.Operators, page.Targets);
			page.Page.SetContent(page.Operators);

			var pageGraphics = page.Page.Graphics;
			foreach (var i in page.Areas)
			{
				DrawOverlay(page.Page, pageGraphics, i.Annotation, i.Quads);
			}
		}

		void Run()
		{
			foreach (var i in this.annotations)
			{
				foreach (var pg in i.Pages)
				{
					var redaction = GetPage(pg);
					// 72 dpi matches the resolution used to build the operator lists, so target
					// quads and operator bounds share one space.
					var userToDevice = pg.GetUserToDeviceMatrix(72, 72, false);
					var area = new AnnotationArea { Annotation = i };
					// Uses the annotation's PdfArea quads when it has any, and otherwise the whole
					// PdfRect as a single quad.
					var pdfArea = i.PdfArea;
					if (pdfArea != null && pdfArea.Count > 0)
					{
						for (int j = 0; j < pdfArea.Count; j++)
						{
							var quad = pdfArea[j];
							quad = userToDevice.Transform(quad);
							area.Quads.Add(quad);
						}
					}
					else
					{
						var quad = new Quadrilateral(i.PdfRect);
						quad = userToDevice.Transform(quad);
						area.Quads.Add(quad);
					}
					redaction.Areas.Add(area);
				}
			}

			/*
			 * supprime les redacts qui se chevauchent dans la meme page. Nécessaire juste pour pas appliquer 2 options differents sur la meme redact.
			 */
			foreach (var i in pages.Values)
			{
				// Each quad is checked against the later quads of its own area, starting at k+1,
				// and then against every quad of the later areas. If it lies inside another quad
				// it is dropped, and k-- revisits the shifted slot. For example, a quad from area
				// A inside a quad from area B is dropped here, while B's quad survives; of two
				// equal quads, the first one is kept.
				if (i.Areas.Count > 0)
				{
					for (var j = 0; j < i.Areas.Count; j++)
					{
						var redAnn = i.Areas[j];
						for (var k = 0; k < redAnn.Quads.Count; k++)
						{
							var quad = redAnn.Quads[k];
							var keep = RemoveRedundantQuads(quad, redAnn.Quads, k + 1); // on continue de valider sur le reste de cette redArea, on efface les doublons dedans
							if (keep)
							{
								// on dépasse la premiere RedArea, mais joue pour toutes les suivantes.
								for (var m = j + 1; m < i.Areas.Count && keep; m++)
								{
									keep = RemoveRedundantQuads(quad, i.Areas[m].Quads, 0);
								}
							}

							if (keep == false)
							{
								redAnn.Quads.RemoveAt(k);
								k--;
							}
						}
					}
					// Areas left with no quads are dropped, so they yield no targets and no
					// overlay.
					for (var k = i.Areas.Count - 1; k >= 0; k--)
					{
						if (i.Areas[k].Quads.Count <= 0)
						{
							i.Areas.RemoveAt(k);
						}
					}
				}
			}

			/*
			 * on recalcule pour chaque page, les redact areas. Donc chaque quad point=1 redact
			 */
			foreach (var i in pages.Values)
			{
				if (i.Areas.Count > 0)
				{
					foreach (var j in i.Areas)
					{
						for (var k = 0; k < j.Quads.Count; k++)
						{
							i.Targets.Add(new RedactionTarget { Annotation = j.Annotation, Quad = j.Quads[k] });
						}
					}
				}
			}

			/*
			 * Clear previous overlay appearance.
			 */
			foreach (var i in this.annotations)
			{
				// This must come after the area loop above, which reads these page lists.
				i.Pages.Clear();
			}

			/*
			 * Sort out affected annotations.
			 */
			foreach (var i in pages.Values)
			{
				if (i.Areas.Count > 0)
				{
					// Iterates backwards so RemoveAt does not skip entries. A removed widget is
					// also detached from its field, and a field left with no widgets is removed
					// from the AcroForm.
					for (int j = i.Page.Annotations.Count - 1; j >= 0; j--)
					{
						var ann = i.Page.Annotations[j];
						if (TouchesRect(i.Targets, ann.Rect))
						{
							i.Page.Annotations.RemoveAt(j);

							if (ann is WidgetAnnotation w)
							{
								var fld = w.Field;
								if (fld != null)
								{
									fld.Widgets.Remove(w);
									if (fld.Widgets.Count <= 0)
									{
										doc.AcroForm.Fields.Remove(fld);
									}
								}
							}
						}
					}
				}
			}

			foreach (var i in pages.Values)
			{
				if (i.Areas.Count > 0)
				{
					// Decided before any operator is edited, while the page content is still
					// original.
					i.NeedsRasterize = UsesTilePattern(i.Operators, i.Targets);
				}
			}

			// Created after targets exist and before any page is edited, because the strategies
			// register handlers against the operator instances in the cached page lists.
			if (CopyImages)
			{
				strategy = ImageRewriteStrategy.Create(this);
			}
			else
			{
				strategy = ImageMergeStrategy.Create(this);
			}

			/*
			 * on applique la modification sur chaque page
			 */
			foreach (var i in pages.Values)
			{
				if (i.Areas.Count > 0)
				{
					if (i.NeedsRasterize)
					{
						RasterizePage(i);
					}
					else
					{
						RedactPage(i);
					}
				}
			}

			/*
			 * on met à jour les ojets
			 */
			strategy.Finish(this);
		}

		RedactionStrategy strategy;

		/// <summary>
		/// Renders the page to a bitmap, fills the targets on it, replaces all page content with
		/// that bitmap stretched over the page, and then draws the overlays. M11 and M22 map 72-dpi
		/// device quads onto bitmap pixels. For example, at Resolution 144 with a bitmap as wide as
		/// the render size, M11 = 1 * 144/72 = 2, so a target at x = 100 is filled at pixel 200.
		/// </summary>
		void RasterizePage(PageRedaction page)
		{
			var renderOptions = options.RenderOptions;
			page.Page.RenderToBitmap(null, renderOptions.Zoom, renderOptions.BackColor, renderOptions.Resolution, false, false, renderOptions.UseRenderingCache, renderOptions.UseGlyphBitmapCache, renderOptions.AllowFontSbits, true, renderOptions.InterpolationMode, null, out var img, out var g, out var size);

			var renderSize = page.Page.GetRenderSize(g.Resolution, g.Resolution);
			var m = Matrix3x2.Identity;
			m.M11 = size.Width / renderSize.Width;
			m.M22 = size.Height / renderSize.Height;
			var transform = m;
			transform.M11 *= g.Resolution / 72;
			transform.M22 *= g.Resolution / 72;
			g.Transform = transform;

			for (var i = 0; i < page.Targets.Count; i++)
			{
				g.FillPolygon(page.Targets[i].Quad, page.Targets[i].Annotation.OverlayFillColor);
			}
			g.Dispose();

			// Cleared only after rendering, since rendering reads these streams.
			page.Page.ContentStreams.Clear();

			var pageGraphics = page.Page.Graphics;
			var pageSize = page.Page.GetRenderSize(pageGraphics.Resolution, pageGraphics.Resolution);
			pageGraphics.DrawImage(img, new RectangleF(0, 0, pageSize.Width, pageSize.Height), null, ImageAlign.StretchImage, 1);
			foreach (var i in page.Areas)
			{
				DrawOverlay(page.Page, pageGraphics, i.Annotation, i.Quads);
			}
		}

		/// <summary>
		/// Maps each target quad into the image's unit square through matrix, scales it by the
		/// pixel size, and fills it with that target's annotation color. With x = 0.5 after the
		/// transform and a 200-pixel-wide bitmap, the fill lands at pixel x 100.
		/// </summary>
		static void FillTargets(GcBitmap bitmap, Matrix3x2 matrix, IList<RedactionTarget> targets)
		{
			using (var g = bitmap.CreateGraphics())
			{
				for (var i = 0; i < targets.Count; i++)
				{
					var target = targets[i];
					var q = matrix.Transform(target.Quad); // transformation de l'annotation pour en faire des coordonnées locales
					q.Multiply(bitmap.Width, bitmap.Height);
					g.FillPolygon(q, target.Annotation.OverlayFillColor);
				}
			}
		}

		/// <summary>
		/// Each call builds a new engine and runs it once; an engine is never reused.
		/// </summary>
		public static void Redact(IList<RedactAnnotation> annotations, RedactOptions options)
		{
			var engine = new RedactionEngine(annotations, options);
			engine.Run();
		}
	}
}
