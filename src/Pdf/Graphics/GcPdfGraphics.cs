/*
 * Records drawing calls on a page as PDF content-stream text in a StringBuilder, and GetContent
 * wraps and encodes that text. Each call first maps its points through the inherited Transform.
 * The buffer therefore holds coordinates in the space set up by GetContent's leading cm, which is
 * the inverse of the page's user-to-device matrix at 72 dpi. Fills, strokes, text and XObject
 * draws each wrap themselves in their own q...Q pair, so their colour and matrix changes do not
 * leak. PushClip instead leaves its q open until the returned scope is disposed, so clips must be
 * disposed in reverse order of pushing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using GrapeCity.Documents.Drawing;
using GrapeCity.Documents.Imaging;
using GrapeCity.Documents.Pdf.Spec;
using GrapeCity.Documents.Text;

namespace GrapeCity.Documents.Pdf.Graphics
{
	internal class GcPdfGraphics : GcGraphics
	{
		readonly Page page;
		readonly StringBuilder content = new StringBuilder();

		internal GcPdfGraphics(Page page)
		{
			this.page = page;
		}

		public override float Resolution => 72;

		internal bool HasContent => content.Length > 0;

		internal byte[] GetContent()
		{
			Matrix3x2.Invert(page.GetUserToDeviceMatrix(72, 72, false), out var matrix);
			// The text opens only one q of its own but closes two Q, so it balances only after
			// content that left one q open. The cm then applies to every buffered operator.
			return Encoding.Latin1.GetBytes($"Q\nq {Format(matrix)} cm\n{content}Q\n");
		}

		/// <summary>
		/// Uses up to four decimals with no trailing zeros, in the invariant culture so the
		/// separator is always '.'. For example, 0.5 gives "0.5", 1.23456 gives "1.2346" and 2
		/// gives "2".
		/// </summary>
		static string Number(float value) => value.ToString("0.####", CultureInfo.InvariantCulture);

		/// <summary>
		/// Emits the six values in cm operand order a b c d e f, with the translation (M31 M32)
		/// last.
		/// </summary>
		static string Format(Matrix3x2 m) => string.Join(" ", new[] { m.M11, m.M12, m.M21, m.M22, m.M31, m.M32 }.Select(Number));

		/// <summary>
		/// Scales each 0–255 channel to 0–1 and drops alpha. For example, R=128 gives 128/255,
		/// written as "0.502".
		/// </summary>
		static string Rgb(Color color) => $"{Number(color.R / 255f)} {Number(color.G / 255f)} {Number(color.B / 255f)}";

		/// <summary>
		/// The writer has no numbering table, so an indirect object prints with its own object ID
		/// and generation 0.
		/// </summary>
		static string Syntax(IPdfObject obj)
		{
			var output = new MemoryStream();
			new ContentWriter(null, output, null, false).Write(obj);
			return Encoding.Latin1.GetString(output.ToArray());
		}

		/// <summary>
		/// Each figure starts a subpath with m at its first point and uses l for the rest. No h is
		/// written, so a shape is closed only if its last point repeats its first. The paint suffix
		/// then ends the path.
		/// </summary>
		void AddPath(IPath path, string paint)
		{
			foreach (var figure in ((GcPath)path).Figures)
			{
				for (int i = 0; i < figure.Count; i++)
				{
					var p = Transform.Transform(figure[i]);
					content.Append($"{Number(p.X)} {Number(p.Y)} {(i == 0 ? "m" : "l")}\n");
				}
			}
			content.Append(paint);
		}

		public override void FillPath(IPath path, Color color)
		{
			// The q here is closed by the Q in the paint suffix, so the rg fill colour stays local
			// to this fill.
			content.Append($"q {Rgb(color)} rg\n");
			AddPath(path, "f Q\n");
		}

		public override void DrawPath(IPath path, Color color, float width)
		{
			content.Append($"q {Rgb(color)} RG {Number(width)} w\n");
			AddPath(path, "S Q\n");
		}

		/// <summary>
		/// W n sets the clip without painting anything. The q stays open until the returned
		/// ClipScope is disposed.
		/// </summary>
		public override IDisposable PushClip(IPath clip)
		{
			content.Append("q\n");
			AddPath(clip, "W n\n");
			return new ClipScope(content);
		}

		public override void DrawTextLayout(TextLayout layout, PointF origin)
		{
			var helvetica = page.Doc.Core.Wrap(typeof(GcPdfGraphics), () => new PdfDictObject(new PdfDict()
			{
				[PdfName.Std.Type] = PdfName.Std.Font,
				[PdfName.Std.Subtype] = PdfName.Std.Type1,
				[PdfName.Std.BaseFont] = PdfName.Std.Helvetica,
				[PdfName.Std.Encoding] = PdfName.Std.WinAnsiEncoding,
			}));
			// Registers the font under the page's Font resources with base name Helv, and the
			// returned object is serialized as the Tf operand.
			var font = Syntax(page.Resources.Add(PdfName.Std.Font, "Helv", helvetica));
			float size = layout.DefaultFormat.FontSize * layout.FontScaleFactor;
			var lines = layout.Lines;
			for (int i = 0; i < lines.Length; i++)
			{
				var p = Transform.Transform(new PointF(origin.X, origin.Y + (i * (layout.Font.Ascent - layout.Font.Descent) + layout.Font.Ascent) * size / 1000));
				// The Latin1 round trip replaces each character above U+00FF with '?', so the
				// string holds only single-byte codes.
				var text = Syntax(new PdfString(Encoding.Latin1.GetString(Encoding.Latin1.GetBytes(lines[i]))));
				// The text matrix flips y so that glyphs stay upright in the y-down space the
				// buffered coordinates use.
				content.Append($"BT {font} {Number(size)} Tf {Rgb(layout.DefaultFormat.ForeColor)} rg 1 0 0 -1 {Number(p.X)} {Number(p.Y)} Tm {text} Tj ET\n");
			}
		}

		public override void DrawImage(GcBitmap image, RectangleF bounds, RectangleF? clip, ImageAlign align, float opacity)
		{
			var handler = page.Doc.ImageHandlers.GetImageHandler(image);
			// Opacity below 1 registers an ExtGState whose ca entry is the non-stroking alpha. Its
			// gs is applied inside the XObject's own q...Q.
			var state = opacity < 1 ? $"{Syntax(page.Resources.Add(PdfName.Std.ExtGState, "GS", new PdfDict { [PdfName.Get("ca")] = new PdfNumber(opacity) }))} gs " : "";
			// With a null clip, using disposes nothing. Otherwise the clip's open q is closed
			// right after the image draw.
			using (clip == null ? null : PushClip(new GcPath { Figures = { new Quadrilateral(clip.Value).Points.ToList() } }))
			{
				// Maps the unit image square onto bounds with y flipped: (0,0) goes to (X, Bottom)
				// and (1,1) goes to (Right, Y).
				DrawXObject(page.Resources.AddXObject(handler), new Matrix3x2(bounds.Width, 0, 0, -bounds.Height, bounds.X, bounds.Bottom), state);
			}
		}

		internal void DrawForm(FormXObject form, Matrix3x2 matrix) => DrawXObject(page.Resources.AddXObject(form), matrix);

		/// <summary>
		/// With Matrix3x2's row-vector convention, matrix * Transform applies the placement first
		/// and the current transform second.
		/// </summary>
		void DrawXObject(PdfName name, Matrix3x2 matrix, string state = "") => content.Append($"q {state}{Format(matrix * Transform)} cm {Syntax(name)} Do Q\n");

		/// <summary>
		/// When disposed, appends the Q that closes the q opened by PushClip.
		/// </summary>
		class ClipScope : IDisposable
		{
			readonly StringBuilder content;

			internal ClipScope(StringBuilder content)
			{
				this.content = content;
			}

			public void Dispose() => content.Append("Q\n");
		}
	}
}
