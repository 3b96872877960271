/*
 * Turns parsed content-stream operators into objects that keep their operands. Drawing operators
 * also keep the graphics state, transform and geometry captured when they were read. Each operator
 * writes itself back through ContentWriter, and subclasses change what is written: a path emits
 * its construction operators and its clip before the paint operator, an XObject Do emits the
 * resource name, and text operators put their possibly edited text object in place of the last
 * operand. Bounds are built by mapping a unit square, a form's BBox or the glyph ascent and
 * descent through the captured matrices. A form Do reads the form's own content into a nested
 * OperatorList as soon as it is constructed.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using GrapeCity.Documents.Drawing;
using GrapeCity.Documents.Pdf.Graphics;
using GrapeCity.Documents.Pdf.Graphics.Images;
using GrapeCity.Documents.Pdf.Layers;
using GrapeCity.Documents.Pdf.Spec;
using GrapeCity.Documents.Pdf.Text;

namespace GrapeCity.Documents.Pdf.Operators
{
	internal class Operator
	{
		internal string Name;
		internal List<IPdfObject> Operands;
		/// <summary>
		/// PageRenderer.Render skips operators with this set; Write does not look at it.
		/// </summary>
		internal bool Hidden;

		internal Operator(string name, IEnumerable<IPdfObject> operands)
		{
			Name = name;
			// ToList copies the sequence into a new list, so later edits to Operands leave the
			// caller's collection untouched.
			Operands = operands.ToList();
		}

		internal virtual void Write(ContentWriter writer) => writer.WriteOperator(Operands, Name);

		/// <summary>
		/// A Quadrilateral rather than a RectangleF lets a rotated or skewed placement keep its
		/// shape.
		/// </summary>
		internal static Quadrilateral TransformBox(Matrix3x2 matrix, RectangleF box) => matrix.Transform(new Quadrilateral(box));
	}

	internal interface IVisualOperator
	{
		RectangleF? GetBounds();
	}

	/// <summary>
	/// Painting operator for a path. Operators holds the construction operators that built the
	/// path, Clip is the optional clipping operator, and Figures holds the path's points.
	/// </summary>
	internal class VisualPathOperator : Operator, IVisualOperator
	{
		internal OperatorList Operators;
		internal Operator Clip;
		internal GraphicsState State;
		internal bool IsTilePatternUsed;
		internal List<List<PointF>> Figures;

		/// <summary>
		/// Painting operators such as f, S or n take no operands, so the base gets an empty list.
		/// </summary>
		internal VisualPathOperator(string name, OperatorList operators, Operator clip, GraphicsState state, List<List<PointF>> figures) : base(name, new IPdfObject[0])
		{
			Operators = operators;
			Clip = clip;
			State = state;
			Figures = figures;
			// Worked out once from the state at construction: true when the path fills with a
			// tiling fill, or strokes with a tiling stroke.
			IsTilePatternUsed = Fills && state.FillTiling || Strokes && state.StrokeTiling;
		}

		/// <summary>
		/// Only the first character of the name is tested, so "f*" and "b*" count too. For example,
		/// "b" and "B*" both fill and stroke, "s" only strokes, and "n" does neither.
		/// </summary>
		internal bool Fills => "fFBb".Contains(Name[0]);

		internal bool Strokes => "SsBb".Contains(Name[0]);

		/// <summary>
		/// Gives an axis-aligned box over every figure point, without line width, or null when
		/// there are no points (as for ClosePath).
		/// </summary>
		public RectangleF? GetBounds()
		{
			var points = Figures.SelectMany(f => f).ToList();
			return points.Count == 0 ? null : RectangleF.FromLTRB(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
		}

		/// <summary>
		/// The clip operator must follow path construction and precede the painting operator, so
		/// this order is what PDF requires.
		/// </summary>
		internal override void Write(ContentWriter writer)
		{
			foreach (var op in Operators)
			{
				op.Write(writer);
			}
			Clip?.Write(writer);
			base.Write(writer);
		}
	}

	internal class ClosePath : VisualPathOperator
	{
		/// <summary>
		/// Uses the "n" operator, which is in neither the fill set nor the stroke set, and has
		/// empty figures, so GetBounds returns null.
		/// </summary>
		internal ClosePath(OperatorList operators, Operator clip, GraphicsState state) : base("n", operators, clip, state, new List<List<PointF>>())
		{
		}
	}

	internal abstract class ImageXObjectOperator : Operator
	{
		internal PageResources Resources;
		internal PdfName XObjectName;
		internal PdfImageObjectBase Image;
		internal GraphicsState State;
		internal Matrix3x2 Matrix;

		protected ImageXObjectOperator() : base("Do", new IPdfObject[0])
		{
		}

		/// <summary>
		/// Images occupy the unit square in image space, and Matrix (the CTM captured at the Do)
		/// places it on the page.
		/// </summary>
		internal void GetBoundsEx(out Quadrilateral bounds) => bounds = TransformBox(Matrix, new RectangleF(0, 0, 1, 1));

		/// <summary>
		/// Operands is empty for images, so the XObject name is supplied here as the only operand.
		/// </summary>
		internal override void Write(ContentWriter writer) => writer.WriteOperator(new[] { XObjectName }, Name);
	}

	internal class DoImage : ImageXObjectOperator
	{
		internal DoImage(PdfName name, GraphicsState state, PageResources resources, PdfImageObjectBase image)
		{
			XObjectName = name;
			State = state;
			Resources = resources;
			Image = image;
			Matrix = state.Ctm;
		}
	}

	internal class DoFormXObject : Operator
	{
		internal FormXObject FormXObject;
		internal OperatorList Operators;
		internal PageResources Resources;
		internal GraphicsState State;

		/// <summary>
		/// Defaults to no view state, with errors ignored while the form content is read.
		/// </summary>
		internal DoFormXObject(PdfName name, GraphicsState state, PageResources resources, FormXObject form) : this(name, state, resources, form, null, true)
		{
		}

		internal DoFormXObject(PdfName name, GraphicsState state, PageResources resources, FormXObject form, ViewState viewState, bool ignoreErrors) : base("Do", new[] { name })
		{
			FormXObject = form;
			Resources = resources;
			State = state;
			using (var stream = form.GetStream())
			{
				var formResources = form.GetResources(resources);
				// Matrix3x2 applies left to right, so nested operators are read with the form
				// matrix applied before the current CTM. Rendering them later needs no extra
				// transform.
				Operators = OperatorList.Read(stream, form.Matrix * state.Ctm, formResources, ContentDefaults.Default, viewState, ignoreErrors);
			}
		}

		/// <summary>
		/// Uses the same form-matrix-then-CTM composition as the content read in the constructor,
		/// applied to the form's BBox.
		/// </summary>
		internal void GetBoundsEx(out Quadrilateral bounds) => bounds = TransformBox(FormXObject.Matrix * State.Ctm, FormXObject.BBox);
	}

	internal class InlineImage : Operator
	{
		internal PdfImage Image;
		internal Matrix3x2 Matrix;
		internal PageResources Resources;
		internal GraphicsState State;

		internal InlineImage(PdfInlineImage image, GraphicsState state, PageResources resources) : base("EI", new[] { image })
		{
			Image = image.Image;
			State = state;
			Resources = resources;
			Matrix = state.Ctm;
		}

		/// <summary>
		/// Always returns true. The color is whatever fill color the state held when the image was
		/// read.
		/// </summary>
		internal bool TryGetNonstrokeColor(out Color color)
		{
			State.GetFillColor(out color);
			return true;
		}

		internal void GetBoundsEx(out Quadrilateral bounds) => bounds = TransformBox(Matrix, new RectangleF(0, 0, 1, 1));

		/// <summary>
		/// Operands[0] is the PdfInlineImage given to the constructor, and it writes its own data.
		/// </summary>
		internal override void Write(ContentWriter writer) => ((PdfInlineImage)Operands[0]).Write(writer);
	}

	internal abstract class ShowTextBase : Operator
	{
		internal DecodedGlyphs Glyphs;
		internal GraphicsState State;

		protected ShowTextBase(string name, DecodedGlyphs glyphs, GraphicsState state, IEnumerable<IPdfObject> operands) : base(name, operands)
		{
			Glyphs = glyphs;
			State = state;
		}

		protected abstract IPdfObject TextOperand { get; }

		/// <summary>
		/// Spans from the first run's left edge to the last run's right edge, between ascent and
		/// descent, with each corner mapped by its run's own matrix. For example, one run of width
		/// 10 with ascent 0.8 and descent -0.2 maps the corners (0,0.8), (10,0.8), (10,-0.2) and
		/// (0,-0.2). The result is null when there are no glyphs.
		/// </summary>
		internal void GetBoundsEx(out Quadrilateral? bounds)
		{
			bounds = null;
			if (Glyphs.Count > 0)
			{
				GlyphRun first = Glyphs[0], last = Glyphs[Glyphs.Count - 1];
				bounds = new Quadrilateral
				{
					A = first.Matrix.Transform(new PointF(0, Glyphs.Ascent)),
					B = last.Matrix.Transform(new PointF(last.Width, Glyphs.Ascent)),
					C = last.Matrix.Transform(new PointF(last.Width, Glyphs.Descent)),
					D = first.Matrix.Transform(new PointF(0, Glyphs.Descent)),
				};
			}
		}

		/// <summary>
		/// Keeps every operand but the last (such as the spacing values of the " operator) and
		/// writes TextOperand in place of the original text. If Operands is empty, Take(-1) yields
		/// nothing and only TextOperand is written.
		/// </summary>
		internal override void Write(ContentWriter writer) => writer.WriteOperator(Operands.Take(Operands.Count - 1).Append(TextOperand), Name);
	}

	internal class ShowText : ShowTextBase
	{
		internal PdfString Text;

		internal ShowText(string name, DecodedGlyphs glyphs, GraphicsState state, IEnumerable<IPdfObject> operands) : base(name, glyphs, state, operands)
		{
			// Falls back to an empty string when the last operand is missing or is not a string,
			// so TextOperand is never null.
			Text = Operands.LastOrDefault() as PdfString ?? new PdfString(new byte[0], 0, 0);
		}

		protected override IPdfObject TextOperand => Text;
	}

	internal class ShowText1 : ShowText
	{
		internal ShowText1(DecodedGlyphs glyphs, GraphicsState state, IEnumerable<IPdfObject> operands) : base("'", glyphs, state, operands)
		{
		}
	}

	internal class ShowText2 : ShowText
	{
		internal ShowText2(DecodedGlyphs glyphs, GraphicsState state, IEnumerable<IPdfObject> operands) : base("\"", glyphs, state, operands)
		{
		}
	}

	internal class ShowTextGlyphPositioning : ShowTextBase
	{
		internal PdfArray Text;

		internal ShowTextGlyphPositioning(DecodedGlyphs glyphs, GraphicsState state, PdfArray text) : base("TJ", glyphs, state, new[] { text })
		{
			// Write uses this field, not the original operand, so a null array is written as an
			// empty one.
			Text = text ?? new PdfArray();
		}

		protected override IPdfObject TextOperand => Text;
	}
}
