// Stand-in for the maker's GrapeCity.Documents.Drawing library (not available): the graphics surface, paths and quadrilaterals that GcPdf calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using GrapeCity.Documents.Imaging;
using GrapeCity.Documents.Text;

namespace GrapeCity.Documents.Drawing
{
	public enum FigureEnd
	{
		Open,
		Closed,
	}

	public enum BlendMode
	{
		Normal,
	}

	public enum InterpolationMode
	{
	}

	public enum ImageAlign
	{
		StretchImage,
	}

	public interface IPath : IDisposable
	{
		void BeginFigure(PointF point);

		void AddLine(PointF point);

		void EndFigure(FigureEnd end);
	}

	public class GcPath : IPath
	{
		public readonly List<List<PointF>> Figures = new List<List<PointF>>();

		public void BeginFigure(PointF point) => Figures.Add(new List<PointF> { point });

		public void AddLine(PointF point) => Figures[Figures.Count - 1].Add(point);

		public void EndFigure(FigureEnd end)
		{
			if (end == FigureEnd.Closed)
			{
				AddLine(Figures[Figures.Count - 1][0]);
			}
		}

		public void Dispose()
		{
		}
	}

	public abstract class GcGraphics : IDisposable
	{
		public abstract float Resolution { get; }

		public virtual Matrix3x2 Transform { get; set; } = Matrix3x2.Identity;

		public BlendMode BlendMode { get; set; }

		public bool IsBlendModeSupported(BlendMode mode) => mode == BlendMode.Normal;

		public IPath CreatePath() => new GcPath();

		public TextLayout CreateTextLayout() => new TextLayout();

		public abstract IDisposable PushClip(IPath clip);

		public abstract void FillPath(IPath path, Color color);

		public abstract void DrawPath(IPath path, Color color, float width);

		public abstract void DrawTextLayout(TextLayout layout, PointF origin);

		public abstract void DrawImage(GcBitmap image, RectangleF bounds, RectangleF? clip, ImageAlign align, float opacity);

		public virtual void Dispose()
		{
		}
	}

	public struct Quadrilateral
	{
		public PointF A;
		public PointF B;
		public PointF C;
		public PointF D;

		public Quadrilateral(RectangleF rect)
		{
			A = new PointF(rect.Left, rect.Top);
			B = new PointF(rect.Right, rect.Top);
			C = new PointF(rect.Right, rect.Bottom);
			D = new PointF(rect.Left, rect.Bottom);
		}

		public PointF[] Points => new[] { A, B, C, D };

		public RectangleF ToRect()
		{
			var p = Points;
			return RectangleF.FromLTRB(p.Min(q => q.X), p.Min(q => q.Y), p.Max(q => q.X), p.Max(q => q.Y));
		}

		public float GetArea() => Math.Abs((A.X * B.Y - B.X * A.Y) + (B.X * C.Y - C.X * B.Y) + (C.X * D.Y - D.X * C.Y) + (D.X * A.Y - A.X * D.Y)) / 2;

		public void Multiply(float sx, float sy)
		{
			A = new PointF(A.X * sx, A.Y * sy);
			B = new PointF(B.X * sx, B.Y * sy);
			C = new PointF(C.X * sx, C.Y * sy);
			D = new PointF(D.X * sx, D.Y * sy);
		}

		public static bool operator ==(Quadrilateral a, Quadrilateral b) => a.A == b.A && a.B == b.B && a.C == b.C && a.D == b.D;

		public static bool operator !=(Quadrilateral a, Quadrilateral b) => !(a == b);

		public override bool Equals(object obj) => obj is Quadrilateral q && q == this;

		public override int GetHashCode() => HashCode.Combine(A, B, C, D);
	}

	public static class Extensions
	{
		public static PointF Transform(this Matrix3x2 matrix, PointF point)
		{
			var v = Vector2.Transform(new Vector2(point.X, point.Y), matrix);
			return new PointF(v.X, v.Y);
		}

		public static Quadrilateral Transform(this Matrix3x2 matrix, Quadrilateral quad) => new Quadrilateral { A = matrix.Transform(quad.A), B = matrix.Transform(quad.B), C = matrix.Transform(quad.C), D = matrix.Transform(quad.D) };

		public static void FillPolygon(this GcGraphics graphics, Quadrilateral quad, Color color)
		{
			var path = new GcPath();
			path.Figures.Add(quad.Points.ToList());
			graphics.FillPath(path, color);
		}
	}
}
