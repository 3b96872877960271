/*
 * Walks a page's content operations to record which strings each font draws, and follows Do into
 * form XObjects up to 16 levels deep. The current font is tracked across q/Q by a stack that
 * mirrors graphics-state save and restore, and it applies to the text operators that follow it.
 * Also holds byte-range comparison, shoelace polygon area, and quadrilateral geometry: a signed
 * side test for points, containment in a convex polygon, and polygon clipping used to decide
 * whether two quadrilaterals overlap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GrapeCity.Documents.Drawing;
using GrapeCity.Documents.Pdf;
using GrapeCity.Documents.Pdf.Graphics;
using GrapeCity.Documents.Pdf.Spec;
using Font = GrapeCity.Documents.Pdf.Text.Font;

namespace GrapeCity.Documents.Parsing
{
	internal interface IContentStreamReader
	{
		bool ReadNextOperation();

		string Operator { get; }

		IList<IPdfObject> Operands { get; }
	}

	internal static class ContentStreamProcessor
	{
		internal static void CollectUsedResources(IContentStreamReader reader, PageResources resources) => Collect(reader, resources, 0);

		static void Collect(IContentStreamReader reader, PageResources resources, int depth)
		{
			Font font = null;
			// When Q arrives with nothing saved, the current font stays as it is rather than
			// failing.
			var saved = new Stack<Font>();
			while (reader.ReadNextOperation())
			{
				var operands = reader.Operands;
				switch (reader.Operator)
				{
					case "q":
						saved.Push(font);
						break;
					case "Q":
						font = saved.Count > 0 ? saved.Pop() : font;
						break;
					case "Tf":
						// The font name is the first Tf operand; the size that follows it is not
						// used here.
						font = resources.GetFont(operands.FirstOrDefault() as PdfName);
						break;
					case "Tj":
					case "'":
					case "\"":
					case "TJ":
						// For TJ the last operand is an array and only its strings count, so the
						// kerning numbers are skipped; for Tj, ' and " the operand list itself is
						// filtered, which drops the two spacing numbers of ".
						foreach (var text in ((operands.LastOrDefault() as PdfArray)?.Items ?? operands).OfType<PdfString>())
						{
							// Text drawn before any Tf has no font and is not recorded.
							font?.AddUsage(text);
						}
						break;
					case "Do":
						// The depth limit ends recursion when forms draw each other or themselves.
						if (depth < 16 && resources.XObjects.Get(operands.FirstOrDefault() as PdfName) is FormXObject form)
						{
							CollectFormResources(form, resources, depth + 1);
						}
						break;
				}
			}
		}

		internal static void CollectFormResources(FormXObject form, PageResources parent, int depth)
		{
			using (var stream = form.GetStream())
			{
				if (stream != null)
				{
					// The form's own resources, obtained with the parent passed in, serve both to
					// parse the form and to resolve the fonts it selects.
					var formResources = form.GetResources(parent);
					Collect(new ContentStreamParser(parent.Doc, stream, false, formResources), formResources, depth);
				}
			}
		}
	}

	internal static class ByteSequence
	{
		internal static bool AreEqual(byte[] a, int aOffset, byte[] b, int bOffset, int count) => a.AsSpan(aOffset, count).SequenceEqual(b.AsSpan(bOffset, count));

		internal static float Area(PointF[] polygon) => Math.Abs(SignedArea(polygon));

		/// <summary>
		/// Shoelace formula; the last vertex wraps back to the first. Example: square
		/// (0,0),(1,0),(1,1),(0,1) gives terms 0, 1, 1, 0, so the area is 2 / 2 = 1.
		/// </summary>
		internal static float SignedArea(PointF[] polygon) => Enumerable.Range(0, polygon.Length).Sum(i => polygon[i].X * polygon[(i + 1) % polygon.Length].Y - polygon[(i + 1) % polygon.Length].X * polygon[i].Y) / 2;
	}
}

namespace GrapeCity.Documents.Common
{
	using GrapeCity.Documents.Parsing;

	internal static class GeometryUtils
	{
		/// <summary>
		/// Signed distance of p from the line a→b: the cross product divided by the edge length,
		/// with the length floored at 1e-6 so a zero-length edge cannot divide by zero.
		/// </summary>
		static float Side(PointF a, PointF b, PointF p) => ((b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X)) / Math.Max(1e-6f, MathF.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y)));

		static bool Inside(PointF[] polygon, PointF p)
		{
			float orientation = Math.Sign(ByteSequence.SignedArea(polygon));
			// A point counts as inside when it is on the inner side of every edge, within 0.01
			// units; the sign of the area fixes which side is inner, and a zero-area polygon
			// contains nothing. The test holds only for convex polygons.
			return orientation != 0 && Enumerable.Range(0, polygon.Length).All(i => Side(polygon[i], polygon[(i + 1) % polygon.Length], p) * orientation >= -0.01f);
		}

		internal static bool ContainsRect(Quadrilateral quad, RectangleF rect) => new Quadrilateral(rect).Points.All(p => Inside(quad.Points, p));

		internal static bool IsAxisAlignedRect(Quadrilateral quad)
		{
			bool Same(float x, float y) => Math.Abs(x - y) < 0.01f;
			// Accepts either corner order: AB horizontal then BC vertical, or AB vertical then BC
			// horizontal, each within 0.01.
			return Same(quad.A.Y, quad.B.Y) && Same(quad.B.X, quad.C.X) && Same(quad.C.Y, quad.D.Y) && Same(quad.D.X, quad.A.X)
				|| Same(quad.A.X, quad.B.X) && Same(quad.B.Y, quad.C.Y) && Same(quad.C.X, quad.D.X) && Same(quad.D.Y, quad.A.Y);
		}

		internal static bool Contains(Quadrilateral outer, Quadrilateral inner) => inner.Points.All(p => Inside(outer.Points, p));

		internal static bool IntersectsRect(Quadrilateral quad, RectangleF rect) => Intersects(quad, new Quadrilateral(rect));

		internal static bool Intersects(Quadrilateral a, Quadrilateral b) => Intersection(a, b) != null;

		internal static PointF[] Intersection(Quadrilateral a, Quadrilateral b)
		{
			var clip = a.Points;
			float orientation = Math.Sign(ByteSequence.SignedArea(clip));
			var output = b.Points.ToList();
			// Clips b's polygon against each edge of a in turn, keeping the part on a's inner
			// side; the loop stops early once nothing remains or a has no area.
			for (int i = 0; i < clip.Length && orientation != 0 && output.Count > 0; i++)
			{
				PointF e0 = clip[i], e1 = clip[(i + 1) % clip.Length];
				var input = output;
				output = new List<PointF>();
				for (int j = 0; j < input.Count; j++)
				{
					PointF current = input[j], previous = input[(j + input.Count - 1) % input.Count];
					float sc = Side(e0, e1, current) * orientation, sp = Side(e0, e1, previous) * orientation;
					if (sc >= 0 != sp >= 0)
					{
						// t is the fraction along previous→current where the side value reaches
						// zero. Example: sp = 2 and sc = -1 give t = 2 / 3.
						float t = sp / (sp - sc);
						output.Add(new PointF(previous.X + t * (current.X - previous.X), previous.Y + t * (current.Y - previous.Y)));
					}
					if (sc >= 0)
					{
						output.Add(current);
					}
				}
			}
			// Null when a is degenerate or fewer than three vertices survive, so Intersects is
			// false in both cases.
			return orientation != 0 && output.Count >= 3 ? output.ToArray() : null;
		}
	}
}
