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
		const float overlap = 0.05f;

		class PageRedaction
		{
			public Page Page;
			public readonly List<AnnotationArea> Areas = new List<AnnotationArea>();
			public readonly List<RedactionTarget> Targets = new List<RedactionTarget>();
			public OperatorList Operators;
			public bool NeedsRasterize;

			public static PageRedaction Create(Page page, RedactOptions options)
			{
				var e = new PageRedaction();
				e.Page = page;
				var sz = page.GetRenderSize(72, 72);
				e.Operators = OperatorList.Build(page, new RectangleF(0, 0, sz.Width, sz.Height), 72, 72, options.IgnoreUnreadableObjects);
				return e;
			}
		}

		class AnnotationArea
		{
			public RedactAnnotation Annotation;
			public List<Quadrilateral> Quads = new List<Quadrilateral>();
		}
		class RedactionTarget
		{
			public RedactAnnotation Annotation;
			public Quadrilateral Quad;
		}

		readonly IList<RedactAnnotation> annotations;
		readonly RedactOptions options;
		readonly GcPdfDocument doc;
		readonly Dictionary<Page, PageRedaction> pages = new Dictionary<Page, PageRedaction>();

		private RedactionEngine(IList<RedactAnnotation> annotations, RedactOptions options)
		{
			this.annotations = annotations;
			this.options = options;
			doc = annotations[0].Doc; // tous doivent être du même doc
		}

		bool CoversRect(IList<RedactionTarget> targets, RectangleF rect)
		{
			var bb = -options.Precision;
			rect.Inflate(bb, bb);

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

		static float CoveredFraction(IList<RedactionTarget> targets, Quadrilateral quad)
		{
			var c = 0f;
			foreach (var d in targets)
			{
				var e = GeometryUtils.Intersection(d.Quad, quad);
				if (e != null)
				{
					c += ByteSequence.Area(e);
				}
			}
			return c / quad.GetArea();
		}

		static readonly ByteList glyphBytes = new ByteList();

		static internal bool RemoveRedundantQuads(Quadrilateral quad, List<Quadrilateral> quads, int start)
		{
			for (var i = quads.Count - 1; i >= start; i--)
			{
				var bi = quads[i];
				if (GeometryUtils.Contains(quad, bi) || quad == bi)
				{
					quads.RemoveAt(i);
				}
				else if (GeometryUtils.Contains(bi, quad))
				{
					return false;
				}
			}
			return true;
		}

		public static void DrawOverlayText(GcGraphics g, IList<Quadrilateral> quads, SysDraw.Color fillColor, string text, GDText.Font font, float fontSize, SysDraw.Color textColor, bool repeat, VariableTextJustification justification)
		{
			for (var j = 0; j < quads.Count; j++)
			{
				var q = quads[j];
				var rec = q.ToRect();

				g.FillPolygon(q, fillColor);
				if (!string.IsNullOrEmpty(text))
				{
					using (var h1 = g.CreatePath())
					{
						h1.BeginFigure(q.A);
						h1.AddLine(q.B);
						h1.AddLine(q.C);
						h1.AddLine(q.D);
						h1.EndFigure(FigureEnd.Closed);

						using (g.PushClip(h1))
						{
							var textLayout = g.CreateTextLayout();
							textLayout.WrapMode = GDText.WrapMode.NoWrap;
							textLayout.MaxWidth = rec.Width;
							textLayout.MaxHeight = rec.Height;
							textLayout.DefaultFormat.Font = font;
							textLayout.DefaultFormat.ForeColor = textColor;
							textLayout.Append(text);
							if (fontSize <= 0)
							{
								textLayout.DefaultFormat.FontSize = 1;
								textLayout.FontScaleFactor = 1;
								TextLayoutFitter.f(textLayout);
							}
							else
							{
								textLayout.DefaultFormat.FontSize = fontSize;
								textLayout.PerformLayout(true);
							}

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

		static void DrawOverlay(Page page, GcGraphics g, RedactAnnotation annotation, IList<Quadrilateral> quads)
		{
			var fxo = annotation.OverlayAppearanceStream;
			if (fxo != null)
			{
				var udm = page.GetUserToDeviceMatrix(g.Resolution, g.Resolution, false);
				var r = BitmapFactory.f(annotation.Page, annotation.Rect);
				fxo.h(g, r, null, udm, page.GrObjReader, null, ContentDefaults.b); // h réalise le clip
			}
			else
			{
				var da = annotation.OverlayAppearance;
				da.e(out var font, out var fsize, out var color, DefaultFonts.q, 0, SysDraw.Color.Black, true);
				DrawOverlayText(g, quads, annotation.OverlayFillColor, annotation.OverlayText, font, fsize, color, annotation.OverlayTextRepeat, annotation.Justification);
			}
		}

		bool CopyImages { get => options.CopyImagesOnRedact; }

		bool UsesTilePattern(OperatorList ops, List<RedactionTarget> targets)
		{
			for (var i = 0; i < ops.Count; i++)
			{
				var aai = ops[i];
				var ii = aai as VisualPathOperator;
				if (ii != null)
				{
					var r = ii.GetBounds();
					if ((r != null) && TouchesRect(targets, r.Value) && ii.IsTilePatternUsed)
					{
						return true;
					}
				}
				else
				{
					var aaj = aai as DoFormXObject;
					if (aaj != null && UsesTilePattern(aaj.Operators, targets))
					{
						return true;
					}
				}
			}
			return false;
		}

		PageRedaction GetPage(Page page)
		{
			if (pages.TryGetValue(page, out var e))
			{
				return e;
			}
			e = PageRedaction.Create(page, options);
			pages.Add(page, e);
			return e;
		}

		abstract class RedactionStrategy
		{
			public abstract bool TryRedactOperator(RedactionEngine engine, OperatorList ops, List<RedactionTarget> targets, ref int index, ImageXObjectOperator op);
			public abstract void Finish(RedactionEngine engine);
			public static GcBitmap GetRedactedImage(RedactionEngine engine, PdfImageObjectBase image, ImageXObjectOperator op)
			{
				GcBitmap r = null;
				var pdfImage = image as PdfImage;
				if (pdfImage != null)
				{
					op.bj.d(out var fore);
					try
					{
						r = pdfImage.GetNativeImage(fore, SysDraw.Color.Transparent);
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
						r = created ? newOne : newOne.Clone(false, false);
					}
					catch
					{
						if (!engine.options.IgnoreUnreadableObjects)
						{
							throw;
						}
					}
				}
				return r;
			}
		}

		bool RedactImageOperator(OperatorList ops, List<RedactionTarget> targets, ref int index, ImageXObjectOperator op)
		{
			return strategy.TryRedactOperator(this, ops, targets, ref index, op);
		}

		bool RedactText(OperatorList ops, List<RedactionTarget> targets, ref int index, ShowTextBase op)
		{
			op.GetBoundsEx(out var z);
			if (!z.HasValue)
			{
				return false; // par exemple si il y a invisible font, donc pas de contenu à effacer
			}
			if (Covers(targets, z.Value))
			{
				if (op is ShowText1 showText1)
				{
					showText1.d.Clear();// on enlève le DecodedGlyphs
					showText1.Text.Clear();
					index++;
				}
				else if (op is ShowText2 showText2)
				{
					showText2.d.Clear();
					showText2.Text.Clear();
					index++;
				}
				else
				{
					ops.RemoveAt(index);
				}
				return true;
			}

			if (!Touches(targets, z.Value))
			{
				return false; // aucune modif
			}

			var decs = op.d;
			var newDecs = op.d.ce();
			var i = 0;
			var somethingRedacted = false;
			while (i < decs.Count)
			{
				while ((i < decs.Count) && (CoveredFraction(targets, decs.cf(i)) < overlap))
				{
					newDecs.Add(decs[i]);
					i++;
				}
				if (i < decs.Count) // reste des trucs à traiter
				{
					var startRedact = i;
					do
					{
						i++;
					} while ((i < decs.Count) && (CoveredFraction(targets, decs.cf(i)) >= overlap));
					var redactLength = 0f;
					for (var k = startRedact; k < i; k++)
					{
						redactLength += decs[k].a + decs[k].b;
					}
					newDecs.Add(new GlyphRun() { a = redactLength });
					somethingRedacted = true;
				}
			}

			if (!somethingRedacted)
			{
				return false; // aucune modif
			}

			var somethingStillVisible = newDecs.FirstOrDefault(j => j.c != null) != null;
			if (!somethingStillVisible)
			{
				if (op is ShowText1 showText1)
				{
					showText1.d.Clear();// on enlève le DecodedGlyphs
					showText1.Text.Clear();
					index++;
				}
				else if (op is ShowText2 showText2)
				{
					showText2.d.Clear();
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
				var newString = new PdfArray();
				glyphBytes.Clear();

				foreach (var j in newDecs)
				{
					if (j.c == null)
					{
						if (glyphBytes.Count > 0)
						{
							newString.Add(new PdfString(glyphBytes.Buffer, 0, glyphBytes.Count));
							glyphBytes.Clear();
						}
						newString.Add(new PdfNumber(-j.a * 1000));
					}
					else
					{
						var l = j.c.a;
						var n = j.c.b;
						var m = 8 * (j.c.b - 1);
						for (var k = 0; k < n; k++)
						{
							glyphBytes.Add((byte)((l >> m) & 0xFF));
							m -= 8;
						}
					}
				}
				if (glyphBytes.Count > 0)
				{
					newString.Add(new PdfString(glyphBytes.Buffer, 0, glyphBytes.Count));
				}
				if (op is ShowTextGlyphPositioning stgp)
				{
					stgp.d = newDecs;
					stgp.Text = newString;
					index++;
				}
				else
				{
					var stgpn = new ShowTextGlyphPositioning(newDecs, op.bhb, newString);
					if (op is ShowText1 showText1)
					{
						showText1.d.Clear();
						showText1.Text.Clear();
						ops.Insert(index + 1, stgpn);
						index += 2;
					}
					else if (op is ShowText2 showText2)
					{
						showText2.d.Clear();
						showText2.Text.Clear();
						ops.Insert(index + 1, stgpn);
						index += 2;
					}
					else
					{
						ops[index] = stgpn;
						index++;
					}
				}
			}
			return true;
		}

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
				var x = RedactOperators(op.Operators, targets);
				if (x)
				{
					var oldPdfStream = op.FormXObject; // le PdfStream d'origine
					var otc = oldPdfStream.e(); // un clone temporaire
					MemoryStream os = new MemoryStream();
					ContentWriter auu = new ContentWriter(otc.Doc, os, null, false);

					foreach (var item in op.Operators)
					{
						item.jd(auu); // on écrit dans le clone
					}
					otc.SetContent(os, true);

					var rr = op.j; // resources du DoFormXObject
					var pn = rr.j(otc); // on remplace ou on crée le Pdfname de l'objet otc
					var dfx = new DoFormXObject(pn, op.c, rr, otc);
					ops[index] = dfx; // on peut continuer à vérifier d'autres do*, d'autres texts, d'autres images
					index++;
				}
				return x;
			}
			return false;
		}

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
				var pdfImage = op.i;
				if (pdfImage != null)
				{
					if (pdfImage.Width <= 1 && pdfImage.Height <= 1)
					{
						ops.RemoveAt(index);
						return true;
					}

					var m = Matrix3x2.Multiply(MatrixConstants.q, op.Matrix);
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
						var rr = op.j;
						var pn = rr.j(pdfHandler); // on remplace ou on crée le Pdfname de l'objet
						var di = new DoImage(pn, op.c, rr, pdfHandler);
						ops[index] = di; // on peut continuer à vérifier d'autres do*, d'autres texts, d'autres images
						index++;
						return true;
					}
				}
				ops.RemoveAt(index);
				return true;
			}
			return false;
		}

		bool RedactPath(OperatorList ops, List<RedactionTarget> targets, ref int index, VisualPathOperator op)
		{
			var r = op.GetBounds();
			if (r != null && CoversRect(targets, r.Value))
			{
				ops[index] = new ClosePath(op.Operators, op.b, op.c);
				return true;
			}
			return false;
		}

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

		bool RedactOperators(OperatorList ops, List<RedactionTarget> targets)
		{
			var ret = false;
			var i = 0;
			while (i < ops.Count)
			{
				var ai = ops[i];
				var b1 = false;
				var go = ai as ImageXObjectOperator;
				if (go != null)
				{
					b1 = RedactImageOperator(ops, targets, ref i, go);
				}
				else
				{
					var shtb = ai as ShowTextBase;
					if (shtb != null)
					{
						b1 = RedactText(ops, targets, ref i, shtb);
					}
					else
					{
						var dfx = ai as DoFormXObject;
						if (dfx != null)
						{
							b1 = RedactForm(ops, targets, ref i, dfx);
						}
						else
						{
							var ii = ai as InlineImage;
							if (ii != null)
							{
								b1 = RedactInlineImage(ops, targets, ref i, ii);
							}
							else
							{
								var vp = ai as VisualPathOperator; // normalement Fill, Stroke, Ipath
								if (vp != null)
								{
									b1 = RedactPath(ops, targets, ref i, vp);
								}
								else
								{
									var vo = ai as IVisualOperator;
									if (vo != null)
									{
										b1 = RedactVisual(ops, targets, ref i, vo);
									}
								}
							}
						}
					}
				}
				if (b1)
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

			static public bool RemoveOperator(OperatorList ops, ref int index, ImageXObjectOperator op, ImageUsage usage)
			{
				ops.RemoveAt(index);
				var rr = op.bg;
				var pn = op.bh;
				var cre = usage.FindEntry(rr, pn);
				if (cre != null && !cre.KeepResource)
				{
					rr.j.i(pn);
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

			public override bool Apply(RedactionEngine engine, OperatorList ops, List<RedactionTarget> targets, ref int index, ImageXObjectOperator op)
			{
				var rr = op.bg;
				var pn = op.bh;
				var cre = usage.FindEntry(rr, pn);
				if (cre != null)
				{
					var img = RedactionStrategy.GetRedactedImage(engine, op.bi, op);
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

					if (op.bi is PdfImageHandler imageHandler && !usage.UsedByAnnotation && !cre.KeepResource && cre.Count <= 1) // image utilisée une seule fois
					{
						imageHandler.Image = img; // juste remplacer l'image dans ce PdfImageHandler
						index++;
						return true; // aucun changement dans OperatorList, on continue
					}
					else
					{
						var pdfHandler = engine.doc.ImageHandlers.GetImageHandler(img);

						if (op.bi.TryGetValue(PdfName.Std.OC, out var ok))
						{
							pdfHandler.Set(PdfName.Std.OC, ok); // dans le cas d'un OCG, conserver le OC
						}

						if (!cre.KeepResource && cre.Count <= 1)
						{
							rr.j.k(pn, pdfHandler); // on remplace l'image dans cette resource sans changer son Pdfname
							index++;
							return true; // aucun changement dans OperatorList, on continue
						}

						var newPdfName = rr.j(pdfHandler);
						op.bh = newPdfName;
						op.bi = pdfHandler;
						if (!cre.KeepResource) // on enlève l'ancienne
						{
							rr.j.i(pn);
						}
						rr.j.k(newPdfName, pdfHandler);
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
					var u22 = engine.GetPage(pg);
					ret.MarkUnredactedUses(engine, u22.Operators);

					var udm2 = pg.GetUserToDeviceMatrix(72, 72, false);
					foreach (var i in pg.Annotations)
					{
						i.al((a1, b2) =>
						{
							if (used.Add(b2))
							{
								using (var s = b2.GetStream())
								{
									if (s != null)
									{
										pg.ad(i, b2, udm2, out var m, out var res);
										var opls = OperatorList.b(new ContentStreamParser(engine.doc, s, true, res), m, res, ContentDefaults.b, null, false);
										ret.MarkUnredactedUses(engine, opls);
									}
								}
							}
							return true;
						});
						if (i is WidgetAnnotation wa)
						{
							wa.g(markImageUsed);
						}
					}
				}

				return ret;
			}

			readonly Dictionary<PdfImageObjectBase, ImageUsage> usages = new Dictionary<PdfImageObjectBase, ImageUsage>();
			readonly Dictionary<ImageXObjectOperator, ImageOperationHandler> handlers = new Dictionary<ImageXObjectOperator, ImageOperationHandler>();

			public override bool TryRedactOperator(RedactionEngine engine, OperatorList ops, List<RedactionTarget> targets, ref int index, ImageXObjectOperator op)
			{
				return handlers.TryGetValue(op, out var r) && r.Apply(engine, ops, targets, ref index, op);
			}

			public override void Finish(RedactionEngine engine)
			{
			}

			private void MarkUnredactedUses(RedactionEngine engine, OperatorList ops)
			{
				for (var i = 0; i < ops.Count; i++)
				{
					var j = ops[i];
					var k = j as ImageXObjectOperator;
					if (k != null)
					{
						if (handlers.ContainsKey(k) == false
							&& usages.TryGetValue(k.bi, out var pdfIO))
						{
							var rr = k.bg;
							var pn = k.bh;
							var e = pdfIO.FindEntry(rr, pn);
							if (e != null)
							{
								e.KeepResource = true;
							}
							else
							{
								pdfIO.UsedByAnnotation = true;
							}
						}
					}
					var m = j as DoFormXObject;
					if (m != null)
					{
						MarkUnredactedUses(engine, m.Operators);
					}
				}
			}
			private void CollectImages(RedactionEngine engine, PageRedaction page, FormXObject form, OperatorList ops, List<RedactionTarget> targets)
			{
				for (var i = 0; i < ops.Count; i++)
				{
					var j = ops[i];
					var g = j as ImageXObjectOperator;
					if (g != null)
					{
						var pimb = g.bi;
						if (pimb == null)
						{
							continue;
						}
						g.GetBoundsEx(out var q);
						ImageUsage c1 = null;
						if (engine.Covers(targets, q))
						{
							c1 = GetUsage(pimb);
							this.handlers.Add(g, new RemoveImageHandler(c1));
						}
						else if (engine.Touches(targets, q))
						{
							c1 = GetUsage(pimb);

							if (pimb.Width <= 1 && pimb.Height <= 1)
							{
								this.handlers.Add(g, new RemoveImageHandler(c1));
								continue;
							}

							var m = Matrix3x2.Multiply(MatrixConstants.q, g.Matrix);
							if (!Matrix3x2.Invert(m, out m))
							{
								this.handlers.Add(g, new RemoveImageHandler(c1));
								continue;
							}
							this.handlers.Add(g, new ReplaceImageHandler(c1, m));
						}
						if (c1 != null)
						{
							var rr = g.bg;
							var pn = g.bh;
							var q1 = c1.FindEntry(rr, pn);
							if (q1 == null)
							{
								q1 = new ImageUsage.ImageUsageEntry(rr, pn);
								c1.entries.Add(q1);
							}
							q1.Count++;
						}
					}
					var l = j as DoFormXObject;
					if (l != null)
					{
						CollectImages(engine, page, l.FormXObject, l.Operators, targets);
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

		class ImageMergeStrategy : RedactionStrategy
		{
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
					var tmpz = new TransformedReference(reference, matrix);
					transformed.Add(reference.Operator, tmpz);
				}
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
						foreach (var k in transformed.Values)
						{
							// on applique les masques à chaque image.. pour garantir que les memes images respecteront les différents masques
							foreach (var redAnn in k.Reference.Group.Page.Targets)
							{
								var pi = k.Matrix.Transform(redAnn.Quad);
								pi.Multiply(img.Width, img.Height);
								g.FillPolygon(pi, redAnn.Annotation.OverlayFillColor);
							}
						}
					}
					if (Image is PdfImageHandler pdfIH)
					{
						pdfIH.Image = img; // remplace l'image
					}
					else
					{
						Handler = engine.doc.ImageHandlers.GetImageHandler(img);
					}
				}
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
				public void ApplyToOperator(OperatorList ops, ref int index, ImageXObjectOperator op)
				{
					if (direct.Count > 0)
					{
						ops.RemoveAt(index);
						var rr = op.bg;
						rr.j.j(Image); // mets à jour les resources
						return;
					}
					else
					{
						if (Handler != null)
						{
							var img = op.bi;
							if (img.TryGetValue(PdfName.Std.OC, out var ok))
							{
								Handler.Set(PdfName.Std.OC, ok); // dans le cas d'un OCG, conserver le OC
							}
							op.bi = Handler;
							var rr = op.bg;
							rr.j.l(img, Handler); // mets à jour les resources
						}
					}
					index++;
				}
			}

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

			public override bool TryRedactOperator(RedactionEngine engine, OperatorList ops, List<RedactionTarget> targets, ref int index, ImageXObjectOperator op)
			{
				if (!groups.TryGetValue(op.bi, out var h))
				{
					return false;
				}
				h.ApplyToOperator(ops, ref index, op);
				return true;
			}

			readonly Dictionary<OperatorList, FormContext> formContexts = new Dictionary<OperatorList, FormContext>();
			readonly Dictionary<PdfImageObjectBase, ImageMergeGroup> groups = new Dictionary<PdfImageObjectBase, ImageMergeGroup>();

			ImageOperatorReference CreateReference(ImageXObjectOperator op, PageRedaction page, FormXObject form, OperatorList ops, int index)
			{
				if (!formContexts.TryGetValue(ops, out var f))
				{
					f = new FormContext(page, form, ops);
					formContexts.Add(ops, f);
				}
				return new ImageOperatorReference(op, index, f);
			}

			bool ApplyGroups(PageRedaction page, HashSet<FormXObject> visited, OperatorList ops)
			{
				var f = false;
				var i = 0;
				while (i < ops.Count)
				{
					var j = ops[i];
					var g = j as ImageXObjectOperator;
					if (g != null)
					{
						if (groups.TryGetValue(g.bi, out var pdfIO))
						{
							pdfIO.ApplyToOperator(ops, ref i, g);
							f = true;
							i--;
						}
					}
					else
					{
						var j4 = j as DoFormXObject;
						if (j4 != null)
						{
							var p = j4.FormXObject;
							if (visited.Add(p))
							{
								if (ApplyGroups(page, visited, j4.Operators))
								{
									p.i(j4.Operators);
								}
							}
						}
					}
					i++;
				}
				return f;
			}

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
					var u22 = engine.GetPage(pg);
					if (u22.Areas.Count <= 0)
					{
						if (ApplyGroups(u22, used, u22.Operators))
						{
							u22.Page.SetContent(u22.Operators);
						}
					}

					var udm2 = pg.GetUserToDeviceMatrix(72, 72, false);
					foreach (var i in pg.Annotations)
					{
						i.al((a1, b2) =>
						{
							if (used.Add(b2))
							{
								using (var s = b2.GetStream())
								{
									if (s != null)
									{
										pg.ad(i, b2, udm2, out var m, out var res);
										var opls = OperatorList.b(new ContentStreamParser(engine.doc, s, true, res), m, res, ContentDefaults.b, null, false);
										if (ApplyGroups(null, used, opls))
										{
											b2.i(opls);
										}
									}
								}
							}
							return true;
						});
						if (i is WidgetAnnotation wa)
						{
							wa.g(applyToImage);
						}
					}
				}
			}

			private void CollectImages(RedactionEngine engine, PageRedaction page, FormXObject form, OperatorList ops, List<RedactionTarget> targets)
			{
				for (var i = 0; i < ops.Count; i++)
				{
					var j = ops[i];
					var g = j as ImageXObjectOperator;
					if (g != null)
					{
						var pimb = g.bi;
						if (pimb == null)
						{
							continue;
						}
						g.GetBoundsEx(out var q);
						if (engine.Covers(targets, q))
						{
							var group = GetGroup(pimb);
							var reference = CreateReference(g, page, form, ops, i);
							group.AddDirect(reference);
						}
						else if (engine.Touches(targets, q))
						{
							var group = GetGroup(pimb);
							var reference = CreateReference(g, page, form, ops, i);
							if (group.HasDirectOperators())
							{
								group.AddDirect(reference);
							}
							else if (pimb.Width <= 1 && pimb.Height <= 1)
							{
								group.AddDirect(reference);
							}
							else
							{
								var m = Matrix3x2.Multiply(MatrixConstants.q, g.Matrix);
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
					var l = j as DoFormXObject;
					if (l != null)
					{
						CollectImages(engine, page, l.FormXObject, l.Operators, targets);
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

		void RedactPage(PageRedaction page)
		{
			RedactOperators(page.Operators, page.Targets);
			page.Page.SetContent(page.Operators);

			var gg = page.Page.Graphics;
			foreach (var i in page.Areas)
			{
				DrawOverlay(page.Page, gg, i.Annotation, i.Quads);
			}
		}

		void Run()
		{
			foreach (var i in this.annotations)
			{
				foreach (var pg in i.Pages)
				{
					var u = GetPage(pg);
					var udm = pg.GetUserToDeviceMatrix(72, 72, false);
					var quads = new AnnotationArea { Annotation = i };
					var iqs = i.PdfArea;
					if (iqs != null && iqs.Count > 0)
					{
						for (int j = 0; j < iqs.Count; j++)
						{
							var tmp = iqs[j];
							tmp = udm.Transform(tmp);
							quads.Quads.Add(tmp);
						}
					}
					else
					{
						var rr = new Quadrilateral(i.PdfRect);
						rr = udm.Transform(rr);
						quads.Quads.Add(rr);
					}
					u.Areas.Add(quads);
				}
			}

			/*
			 * supprime les redacts qui se chevauchent dans la meme page. Nécessaire juste pour pas appliquer 2 options differents sur la meme redact.
			 */
			foreach (var i in pages.Values)
			{
				if (i.Areas.Count > 0)
				{
					for (var j = 0; j < i.Areas.Count; j++)
					{
						var redAnn = i.Areas[j];
						for (var k = 0; k < redAnn.Quads.Count; k++)
						{
							var l = redAnn.Quads[k];
							var b = RemoveRedundantQuads(l, redAnn.Quads, k + 1); // on continue de valider sur le reste de cette redArea, on efface les doublons dedans
							if (b)
							{
								// on dépasse la premiere RedArea, mais joue pour toutes les suivantes.
								for (var m = j + 1; m < i.Areas.Count && b; m++)
								{
									b = RemoveRedundantQuads(l, i.Areas[m].Quads, 0);
								}
							}

							if (b == false)
							{
								redAnn.Quads.RemoveAt(k);
								k--;
							}
						}
					}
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
				i.Pages.Clear();
			}

			/*
			 * Sort out affected annotations.
			 */
			foreach (var i in pages.Values)
			{
				if (i.Areas.Count > 0)
				{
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
					i.NeedsRasterize = UsesTilePattern(i.Operators, i.Targets);
				}
			}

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

		void RasterizePage(PageRedaction page)
		{
			var ro = options.RenderOptions;
			page.Page.i(null, ro.Zoom, ro.BackColor, ro.Resolution, false, false, ro.UseRenderingCache, ro.UseGlyphBitmapCache, ro.AllowFontSbits, true, ro.InterpolationMode, null, out var img, out var g, out var sz);

			var sz1 = page.Page.GetRenderSize(g.Resolution, g.Resolution);
			var m = Matrix3x2.Identity;
			m.M11 = sz.Width / sz1.Width;
			m.M22 = sz.Height / sz1.Height;
			var m1 = m;
			m1.M11 *= g.Resolution / 72;
			m1.M22 *= g.Resolution / 72;
			g.Transform = m1;

			for (var i = 0; i < page.Targets.Count; i++)
			{
				g.FillPolygon(page.Targets[i].Quad, page.Targets[i].Annotation.OverlayFillColor);
			}
			g.Dispose();

			page.Page.ContentStreams.Clear();

			var gg = page.Page.Graphics;
			var sz3 = page.Page.GetRenderSize(gg.Resolution, gg.Resolution);
			gg.DrawImage(img, new RectangleF(0, 0, sz3.Width, sz3.Height), null, ImageAlign.StretchImage, 1);
			foreach (var i in page.Areas)
			{
				DrawOverlay(page.Page, gg, i.Annotation, i.Quads);
			}
		}

		static void FillTargets(GcBitmap bitmap, Matrix3x2 matrix, IList<RedactionTarget> targets)
		{
			using (var g = bitmap.CreateGraphics())
			{
				for (var i = 0; i < targets.Count; i++)
				{
					var ri = targets[i];
					var q = matrix.Transform(ri.Quad); // transformation de l'annotation pour en faire des coordonnées locales
					q.Multiply(bitmap.Width, bitmap.Height);
					g.FillPolygon(q, ri.Annotation.OverlayFillColor);
				}
			}
		}

		public static void Redact(IList<RedactAnnotation> annotations, RedactOptions options)
		{
			var q = new RedactionEngine(annotations, options);
			q.Run();
		}
	}
}
