/*
 * Holds the form XObject type plus the state and serialization helpers that content rendering
 * uses. FormXObject fits its transformed BBox into a target rectangle. It then either hands itself
 * to a PDF graphics target as an XObject, or parses its own content into operators and renders
 * them. GraphicsState is the per-q mutable state, copied by Clone. ContentWriter turns PDF objects
 * and operators into content-stream bytes, and can renumber indirect objects through its Numbers
 * table and Pending queue.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Numerics;
using System.Text;
using GrapeCity.Documents.Drawing;
using GrapeCity.Documents.Imaging;
using GrapeCity.Documents.Parsing;
using GrapeCity.Documents.Pdf.Operators;
using GrapeCity.Documents.Pdf.Spec;
using Font = GrapeCity.Documents.Pdf.Text.Font;

namespace GrapeCity.Documents.Pdf.Graphics
{
	public interface IXObject
	{
	}

	public class FormXObject : PdfStreamObject, IXObject
	{
		internal FormXObject(PdfStreamObject source) : base(source)
		{
		}

		/// <summary>
		/// Rewinds to position 0 before copying, so the whole stream is taken whatever its current
		/// position. This requires a seekable stream.
		/// </summary>
		public void SetContent(Stream stream, bool flag)
		{
			var data = new MemoryStream();
			stream.Position = 0;
			stream.CopyTo(data);
			SetContent(data.ToArray());
		}

		internal Matrix3x2 Matrix => this.GetObject(PdfName.Std.Matrix).ToMatrix();

		internal RectangleF BBox => this.GetObject(PdfName.Std.BBox).ToRect();

		internal PageResources GetResources(PageResources fallback) => PageResources.Get(Doc, this.Get<IPdfDict>(PdfName.Std.Resources, true)) ?? fallback;

		internal Matrix3x2 GetPlacement(RectangleF rect)
		{
			// Transforms the four BBox corners by /Matrix and takes their bounding rectangle.
			var box = Matrix.Transform(new Quadrilateral(BBox)).ToRect();
			// Moves the box to the origin, scales it to rect's size and moves it to rect's corner;
			// an axis of zero size scales by 1. For example, box (10,10,100,50) into rect
			// (0,0,200,100) translates by (-10,-10) and scales by 2 on both axes.
			return Matrix3x2.CreateTranslation(-box.X, -box.Y) * Matrix3x2.CreateScale(box.Width > 0 ? rect.Width / box.Width : 1, box.Height > 0 ? rect.Height / box.Height : 1) * Matrix3x2.CreateTranslation(rect.X, rect.Y);
		}

		internal FormXObject Clone()
		{
			// The dictionary is copied, so key changes on the clone do not touch the original,
			// although the value objects are shared. The content bytes are set separately.
			var clone = new FormXObject(new PdfStreamObject(new Dictionary<PdfName, IPdfObject>(Dict), null, null)) { Doc = Doc };
			clone.SetContent(GetBytes());
			return clone;
		}

		internal void SetContent(OperatorList operators) => SetContent(ContentWriter.Write(Doc, operators));

		internal void Draw(GcGraphics graphics, RectangleF bounds, object arg3, Matrix3x2 matrix, PageResources resources, object arg6, ContentDefaults defaults)
		{
			// The placement maps form space into bounds, and matrix is applied after it.
			var placement = GetPlacement(bounds) * matrix;
			if (graphics is GcPdfGraphics pdfGraphics)
			{
				// A PDF target references the form as an XObject instead of replaying its
				// operators.
				pdfGraphics.DrawForm(this, placement);
				return;
			}
			using (var stream = GetStream())
			{
				var formResources = GetResources(resources);
				// Other targets get the form's operators parsed with /Matrix applied before the
				// placement. Parsing uses the form's own resources, or the caller's when it has
				// none.
				Page.Render(graphics, OperatorList.Read(stream, Matrix * placement, formResources, defaults, null, true), null);
			}
		}
	}

	/// <summary>
	/// Graphics state tracked while reading content: q pushes a Clone and Q restores it.
	/// MemberwiseClone shares the Font reference between copies.
	/// </summary>
	internal class GraphicsState
	{
		internal Matrix3x2 Ctm = Matrix3x2.Identity;
		internal Color FillColor = Color.Black;
		internal Color StrokeColor = Color.Black;
		internal bool FillTiling;
		internal bool StrokeTiling;
		internal float LineWidth = 1;
		internal Font Font;
		internal float FontSize;
		internal float CharSpacing;
		internal float WordSpacing;
		/// <summary>
		/// Horizontal scaling as a fraction, so Tz 100 gives 1.
		/// </summary>
		internal float Scale = 1;
		internal float Leading;
		internal float Rise;
		internal int RenderMode;

		internal GraphicsState Clone() => (GraphicsState)MemberwiseClone();

		internal void GetFillColor(out Color fillColor) => fillColor = FillColor;
	}

	internal class ContentDefaults
	{
		internal static readonly ContentDefaults Default = new ContentDefaults();
	}

	internal static class MatrixConstants
	{
		/// <summary>
		/// Maps (x,y) to (x, 1-y), flipping the unit square onto itself.
		/// </summary>
		internal static readonly Matrix3x2 FlipUnitSquare = new Matrix3x2(1, 0, 0, -1, 0, 1);
	}

	internal static class BitmapFactory
	{
		internal static GcBitmap CreateBitmap() => new GcBitmap();

		internal static RectangleF DeviceToUserRect(Page page, RectangleF rect)
		{
			// Maps a device rectangle back to user space at 72 dpi and returns the bounding box of
			// its transformed corners.
			Matrix3x2.Invert(page.GetUserToDeviceMatrix(72, 72, false), out var inverse);
			return inverse.Transform(new Quadrilateral(rect)).ToRect();
		}
	}

	/// <summary>
	/// Writes PDF syntax to a stream. Of the constructor's arguments, only the stream is kept.
	/// </summary>
	internal class ContentWriter
	{
		readonly Stream stream;
		/// <summary>
		/// When null, indirect objects are written with their own ID. When set, each new object
		/// gets the next sequential number and is queued in Pending so its body can be written
		/// afterward.
		/// </summary>
		internal Dictionary<PdfIndirectObjectBase, int> Numbers;
		internal readonly Queue<PdfIndirectObjectBase> Pending = new Queue<PdfIndirectObjectBase>();

		internal ContentWriter(GcPdfDocument doc, Stream stream, object context, bool compress)
		{
			this.stream = stream;
		}

		internal static byte[] Write(GcPdfDocument doc, IEnumerable<Operator> operators)
		{
			var output = new MemoryStream();
			var writer = new ContentWriter(doc, output, null, false);
			foreach (var op in operators)
			{
				op.Write(writer);
			}
			return output.ToArray();
		}

		/// <summary>
		/// Latin1 writes characters above U+00FF as '?'.
		/// </summary>
		internal void Write(string text) => Write(Encoding.Latin1.GetBytes(text));

		internal void Write(byte[] data) => stream.Write(data);

		/// <summary>
		/// Each operand is followed by a space, then the name and a newline. An empty name gives a
		/// bare newline, which is how inline image entries are written.
		/// </summary>
		internal void WriteOperator(IEnumerable<IPdfObject> operands, string name)
		{
			foreach (var operand in operands)
			{
				Write(operand);
				Write(" ");
			}
			Write(name + "\n");
		}

		internal void Write(IPdfObject obj)
		{
			switch (obj)
			{
				case PdfName name:
					var text = new StringBuilder("/");
					foreach (char c in name.Name)
					{
						// Delimiters, '#' and characters outside printable ASCII become #XX. For
						// example, the name "A B" is written as /A#20B.
						text.Append(c < 0x21 || c > 0x7E || "#()<>[]{}/%".IndexOf(c) >= 0 ? "#" + ((int)c).ToString("X2") : c.ToString());
					}
					Write(text.ToString());
					break;
				case PdfString s when (s.Flags & PdfStringFlags.HexFormat) != 0:
					Write("<" + Convert.ToHexString(s.Bytes) + ">");
					break;
				case PdfString s:
					var escaped = new List<byte> { (byte)'(' };
					foreach (var b in s.Bytes)
					{
						// Parentheses and backslash get a backslash escape, and CR becomes \r,
						// because a bare CR inside a literal string would be read as a line end.
						escaped.AddRange(b == '(' || b == ')' || b == '\\' ? new[] { (byte)'\\', b } : b == '\r' ? "\\r"u8.ToArray() : new[] { b });
					}
					escaped.Add((byte)')');
					Write(escaped.ToArray());
					break;
				case PdfArray array:
					Write("[");
					for (int i = 0; i < array.Items.Count; i++)
					{
						Write(i > 0 ? " " : "");
						Write(array.Items[i]);
					}
					Write("]");
					break;
				// This case comes before IPdfDict, so an object matching both is written as a
				// reference, not inlined.
				case PdfIndirectObjectBase indirect:
					Write($"{Number(indirect)} 0 R");
					break;
				case IPdfDict dict:
					WriteDict(dict.Dict);
					break;
				case PdfRef reference:
					var target = reference.Resolve();
					if (target != null)
					{
						Write(target);
					}
					else
					{
						// An unresolved reference keeps its original ID and generation when not
						// renumbering, and is written as null when renumbering.
						Write(Numbers == null ? $"{reference.ObjID.ID} {reference.ObjID.Gen} R" : "null");
					}
					break;
				default:
					Write(obj?.ToString() ?? "null");
					break;
			}
		}

		internal int Number(PdfIndirectObjectBase obj)
		{
			int number = obj.ObjID.ID;
			if (Numbers != null && !Numbers.TryGetValue(obj, out number))
			{
				// Numbers start at 1 in first-use order, so the third distinct object seen gets 3.
				Numbers.Add(obj, number = Numbers.Count + 1);
				Pending.Enqueue(obj);
			}
			return number;
		}

		void WriteDict(Dictionary<PdfName, IPdfObject> dict)
		{
			Write("<<");
			foreach (var entry in dict)
			{
				Write(entry.Key);
				Write(" ");
				Write(entry.Value);
			}
			Write(">>");
		}

		internal void WriteBody(PdfIndirectObjectBase obj)
		{
			if (!(obj is PdfStreamObject stream))
			{
				if (obj is IPdfDict dictObject)
				{
					WriteDict(dictObject.Dict);
				}
				else
				{
					Write(obj.Value);
				}
				return;
			}
			// Changed data is Flate-compressed and marked FlateDecode. Unchanged data goes out as
			// stored, with its dictionary's existing filters.
			var data = stream.IsChanged ? FlateFilter.Encode(stream.Data) : stream.Data;
			// /Length is recomputed from the bytes actually written, replacing any copied value.
			var dict = new Dictionary<PdfName, IPdfObject>(stream.Dict) { [PdfName.Std.Length] = PdfNumber.GetOrCreate(data.Length) };
			if (stream.IsChanged)
			{
				dict[PdfName.Std.Filter] = PdfName.Std.FlateDecode;
			}
			WriteDict(dict);
			Write("\nstream\n");
			Write(data);
			Write("\nendstream");
		}
	}
}
