/*
 * Parses a content stream into operators while replaying the graphics state, so each painting,
 * text and XObject operator carries device-space geometry and a snapshot of the state in force.
 * Path construction operators collect into a side list and device-space figures until a painting
 * operator turns them into one VisualPathOperator. A pending W or W* is attached to that same
 * painter. Text operators advance the text matrix run by run. Marked-content operators maintain an
 * optional-content stack that sets Hidden on operators recorded afterward, and a thread-static
 * depth limits form nesting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using GrapeCity.Documents.Drawing;
using GrapeCity.Documents.Parsing;
using GrapeCity.Documents.Pdf.Graphics;
using GrapeCity.Documents.Pdf.Graphics.Images;
using GrapeCity.Documents.Pdf.Layers;
using GrapeCity.Documents.Pdf.Spec;
using GrapeCity.Documents.Pdf.Text;

namespace GrapeCity.Documents.Pdf.Operators
{
	internal class OperatorList : List<Operator>
	{
		static readonly string[] pathConstruction = { "m", "l", "c", "v", "y", "h", "re" };
		/// <summary>
		/// Counts nested Read calls on this thread. At depth 16 or more, a form Do stays a plain
		/// Operator.
		/// </summary>
		[ThreadStatic]
		static int depth;

		internal static OperatorList Build(Page page, RectangleF bounds, float dpiX, float dpiY, bool ignoreUnreadableObjects)
		{
			using (var stream = page.GetStream())
			{
				// The page matrix becomes the initial CTM.
				return Read(stream, page.GetMatrix(bounds, dpiX, dpiY), page.Resources, ContentDefaults.Default, null, ignoreUnreadableObjects);
			}
		}

		// A stream that could not be decoded (null) reads as empty content.
		internal static OperatorList Read(Stream stream, Matrix3x2 matrix, PageResources resources, ContentDefaults defaults, ViewState viewState, bool ignoreErrors) => stream == null ? new OperatorList() : Read(new ContentStreamParser(resources.Doc, stream, true, resources), matrix, resources, defaults, viewState, ignoreErrors);

		internal static OperatorList Read(IContentStreamReader reader, Matrix3x2 matrix, PageResources resources, ContentDefaults defaults, ViewState viewState, bool ignoreErrors)
		{
			var ops = new OperatorList();
			viewState ??= new ViewState(resources.Doc, false);
			var gs = new GraphicsState { Ctm = matrix };
			var saved = new Stack<GraphicsState>();
			var oc = new OptionalContentStack();
			Matrix3x2 tm = Matrix3x2.Identity, tlm = Matrix3x2.Identity;
			var path = new OperatorList();
			var figures = new List<List<PointF>>();
			Operator clip = null;
			// The current point in user space, used by v and by curve flattening.
			Vector2 current = default;
			// Incremented before the try and decremented in finally, so an exception cannot leave
			// the counter raised.
			depth++;
			try
			{
				while (reader.ReadNextOperation())
				{
					string name = reader.Operator;
					var operands = reader.Operands.ToList();
					// Missing or non-numeric operands read as 0, so a malformed operator still
					// proceeds.
					float Number(int i) => i < operands.Count && operands[i] is PdfNumber n ? (float)n.Value : 0;
					Vector2 Vector(int i) => new Vector2(Number(i), Number(i + 1));
					PointF ToDevice(Vector2 v) => gs.Ctm.Transform(new PointF(v.X, v.Y));
					void Curve(Vector2 p1, Vector2 p2, Vector2 p3)
					{
						var p0 = current;
						// Flattens the Bézier into 8 points at t = 1/8 … 1, since the start point
						// is already in the figure. At t=0.5 the point is (p0+3p1+3p2+p3)/8.
						for (int k = 1; k <= 8; k++)
						{
							float t = k / 8f, s = 1 - t;
							figures.LastOrDefault()?.Add(ToDevice(s * s * s * p0 + 3 * s * s * t * p1 + 3 * s * t * t * p2 + t * t * t * p3));
						}
						current = p3;
					}
					// Moves the line matrix down by the leading and resets tm to the new line
					// start.
					void NextLine() => tm = tlm = Matrix3x2.CreateTranslation(0, -gs.Leading) * tlm;
					Operator op = null;
					switch (name)
					{
						case "q":
							saved.Push(gs.Clone());
							break;
						case "Q":
							// An unmatched Q keeps the current state.
							gs = saved.Count > 0 ? saved.Pop() : gs;
							break;
						case "cm":
							// The operand matrix is premultiplied, so it applies before the
							// existing CTM.
							gs.Ctm = new Matrix3x2(Number(0), Number(1), Number(2), Number(3), Number(4), Number(5)) * gs.Ctm;
							break;
						case "w":
							gs.LineWidth = Number(0);
							break;
						case "g":
						case "rg":
						case "k":
						case "sc":
						case "scn":
							gs.FillColor = ColorOf(operands);
							// Pattern names are not numbers, so ColorOf sees only the numeric
							// components, and none gives black. Tiling records whether the named
							// pattern is type 1.
							gs.FillTiling = IsTiling(operands, resources);
							break;
						case "G":
						case "RG":
						case "K":
						case "SC":
						case "SCN":
							gs.StrokeColor = ColorOf(operands);
							gs.StrokeTiling = IsTiling(operands, resources);
							break;
						case "m":
							figures.Add(new List<PointF> { ToDevice(current = Vector(0)) });
							break;
						case "l":
							figures.LastOrDefault()?.Add(ToDevice(current = Vector(0)));
							break;
						case "c":
							Curve(Vector(0), Vector(2), Vector(4));
							break;
						case "v":
							// v uses the current point as the first control point.
							Curve(current, Vector(0), Vector(2));
							break;
						case "y":
							// y repeats the end point as the second control point.
							Curve(Vector(0), Vector(2), Vector(2));
							break;
						case "h":
							// h appends the figure's first point to close it. With no figure, the
							// null check skips the whole call, including figures.Last().
							figures.LastOrDefault()?.Add(figures.Last()[0]);
							break;
						case "re":
							var corner = Vector(0);
							// Builds a closed five-point figure before the CTM. For example, 10 20
							// 30 40 re gives (10,20),(40,20),(40,60),(10,60),(10,20).
							figures.Add(new[] { corner, corner + new Vector2(Number(2), 0), corner + Vector(2), corner + new Vector2(0, Number(3)), corner }.Select(ToDevice).ToList());
							current = corner;
							break;
						case "W":
						case "W*":
							clip = new Operator(name, operands);
							// continue skips recording, so W and W* appear only as the clip of the
							// next painter.
							continue;
						case "S":
						case "s":
						case "f":
						case "F":
						case "f*":
						case "B":
						case "B*":
						case "b":
						case "b*":
						case "n":
							// The painter takes the collected construction operators, the pending
							// clip, a state snapshot and the figures. All of these then reset for
							// the next path.
							op = new VisualPathOperator(name, path, clip, gs.Clone(), figures);
							path = new OperatorList();
							figures = new List<List<PointF>>();
							clip = null;
							break;
						case "BT":
							tm = tlm = Matrix3x2.Identity;
							break;
						case "Tf":
							gs.Font = resources.GetFont(operands.FirstOrDefault() as PdfName);
							gs.FontSize = Number(1);
							break;
						case "Tc":
							gs.CharSpacing = Number(0);
							break;
						case "Tw":
							gs.WordSpacing = Number(0);
							break;
						case "Tz":
							// Tz is a percentage, so Tz 50 gives Scale 0.5.
							gs.Scale = Number(0) / 100;
							break;
						case "TL":
							gs.Leading = Number(0);
							break;
						case "Ts":
							gs.Rise = Number(0);
							break;
						case "Tr":
							gs.RenderMode = (int)Number(0);
							break;
						case "TD":
							// TD x y also sets the leading to -y, so a following T* repeats the
							// same vertical step.
							gs.Leading = -Number(1);
							tm = tlm = Matrix3x2.CreateTranslation(Vector(0)) * tlm;
							break;
						case "Td":
							tm = tlm = Matrix3x2.CreateTranslation(Vector(0)) * tlm;
							break;
						case "Tm":
							tm = tlm = new Matrix3x2(Number(0), Number(1), Number(2), Number(3), Number(4), Number(5));
							break;
						case "T*":
							NextLine();
							break;
						case "Tj":
						case "'":
						case "\"":
						case "TJ":
							if (name == "\"")
							{
								gs.WordSpacing = Number(0);
								gs.CharSpacing = Number(1);
							}
							if (name == "'" || name == "\"")
							{
								NextLine();
							}
							// With no font, ascent and descent default to 1 and -0.2 of the font
							// size.
							var glyphs = new DecodedGlyphs { Font = gs.Font, Ascent = (gs.Font?.Ascent ?? 1000) / 1000, Descent = (gs.Font?.Descent ?? -200) / 1000 };
							// TJ's last operand is an array of strings and adjustments. Tj, ' and
							// " use their last operand, the string.
							foreach (var item in (operands.LastOrDefault() as PdfArray)?.Items ?? operands.TakeLast(1).ToList())
							{
								// A number is an adjustment in thousandths of text space, and a
								// positive one moves left: -250 gives a run of Width 0.25.
								var runs = item is PdfNumber number ? new List<GlyphRun> { new GlyphRun { Width = (float)-number.Value / 1000 } } : gs.Font?.Decode(item as PdfString, gs) ?? new List<GlyphRun>();
								foreach (var run in runs)
								{
									// Glyph space reaches device space through size and horizontal
									// scale, then rise, then the text matrix, then the CTM.
									run.Matrix = new Matrix3x2(gs.FontSize * gs.Scale, 0, 0, gs.FontSize, 0, gs.Rise) * tm * gs.Ctm;
									// Advances by (width + spacing) * size * scale, so width 0.5,
									// spacing 0, size 12 and scale 1 move 6 units.
									tm = Matrix3x2.CreateTranslation((run.Width + run.Spacing) * gs.FontSize * gs.Scale, 0) * tm;
									glyphs.Add(run);
								}
							}
							op = name == "Tj" ? new ShowText(name, glyphs, gs.Clone(), operands) : name == "'" ? new ShowText1(glyphs, gs.Clone(), operands)
								: name == "\"" ? new ShowText2(glyphs, gs.Clone(), operands) : new ShowTextGlyphPositioning(glyphs, gs.Clone(), operands.FirstOrDefault() as PdfArray);
							break;
						case "Do":
							var xobject = resources.XObjects.Get(operands.FirstOrDefault() as PdfName);
							if (xobject is PdfImageObjectBase image)
							{
								op = new DoImage((PdfName)operands[0], gs.Clone(), resources, image);
							}
							else if (xobject is FormXObject form && depth < 16)
							{
								op = new DoFormXObject((PdfName)operands[0], gs.Clone(), resources, form, viewState, ignoreErrors);
							}
							// Unknown XObjects and forms past the depth limit become a plain
							// Operator below.
							break;
						case "EI":
							if (operands.FirstOrDefault() is PdfInlineImage inline)
							{
								op = new InlineImage(inline, gs.Clone(), resources);
							}
							break;
						case "BDC":
							// /OC with a property name is visible only inside a visible parent
							// when the view state shows its group. Other tags push an empty scope,
							// so EMC stays balanced.
							if (operands.FirstOrDefault() == PdfName.Std.OC && operands.ElementAtOrDefault(1) is PdfName properties)
							{
								var identifier = new OptionalContentIdentifier(resources.GetResource(PdfName.Std.Properties, properties) as IPdfDict);
								oc.BeginScope(identifier, (oc.CurrentScope?.IsVisible ?? true) && viewState.IsVisible(identifier));
							}
							else
							{
								oc.PushEmpty();
							}
							break;
						case "BMC":
							oc.PushEmpty();
							break;
						case "EMC":
							oc.PopScope();
							break;
					}
					// Construction operators go only to the pending path, never to ops.
					if (pathConstruction.Contains(name))
					{
						path.Add(new Operator(name, operands));
						continue;
					}
					op ??= new Operator(name, operands);
					// Hidden reflects the innermost scope at the moment the operator is recorded.
					op.Hidden = oc.CurrentScope != null && !oc.CurrentScope.IsVisible;
					ops.Add(op);
				}
			}
			catch (Exception) when (ignoreErrors)
			{
			}
			finally
			{
				// With ignoreErrors set, an exception ends parsing and the operators read so far
				// are returned.
				depth--;
			}
			return ops;
		}

		internal static Color ColorOf(List<IPdfObject> operands)
		{
			// Scales operands to 0–255 with clamping, so 0.5 gives 127.
			var n = operands.OfType<PdfNumber>().Select(v => (int)Math.Clamp(v.Value * 255, 0, 255)).ToArray();
			// One value is gray, three are RGB, and four are CMYK converted as
			// (255-c)*(255-k)/255. Any other count gives black.
			return n.Length == 1 ? Color.FromArgb(n[0], n[0], n[0]) : n.Length == 3 ? Color.FromArgb(n[0], n[1], n[2])
				: n.Length == 4 ? Color.FromArgb((255 - n[0]) * (255 - n[3]) / 255, (255 - n[1]) * (255 - n[3]) / 255, (255 - n[2]) * (255 - n[3]) / 255) : Color.Black;
		}

		/// <summary>
		/// True only when the last operand names a pattern resource whose PatternType is 1.
		/// </summary>
		static bool IsTiling(List<IPdfObject> operands, PageResources resources) => operands.LastOrDefault() is PdfName pattern && (resources.GetResource(PdfName.Std.Pattern, pattern) as IPdfDict).GetInt(PdfName.Std.PatternType, 0) == 1;
	}
}
