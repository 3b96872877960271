/*
 * Wrappers over annotation and form-field dictionaries. Every list they expose is a SyncedList,
 * which rewrites the backing PDF array after each change. Wrappers come from Doc.Core.Wrap, so a
 * dictionary reached from a page, a field or the form always yields one shared object. Page
 * rectangles convert between PDF space and 72-dpi page coordinates. Widgets can walk the XObjects
 * of their appearance forms, and DefaultAppearance reads size and colour from a DA string.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Numerics;
using GrapeCity.Documents.Drawing;
using GrapeCity.Documents.Pdf.AcroForms;
using GrapeCity.Documents.Pdf.Graphics;
using GrapeCity.Documents.Pdf.Operators;
using GrapeCity.Documents.Pdf.Spec;
using GDText = GrapeCity.Documents.Text;

namespace GrapeCity.Documents.Pdf.Annotations
{
	/// <summary>
	/// Each insert, removal, replacement or clear calls sync with the whole list so the backing PDF
	/// array is rebuilt from it; the constructor copies the items without calling sync.
	/// </summary>
	internal class SyncedList<T> : Collection<T>
	{
		readonly Action<IList<T>> sync;

		internal SyncedList(IEnumerable<T> items, Action<IList<T>> sync) : base(items.ToList())
		{
			this.sync = sync;
		}

		protected override void InsertItem(int index, T item)
		{
			base.InsertItem(index, item);
			sync(this);
		}

		protected override void RemoveItem(int index)
		{
			base.RemoveItem(index);
			sync(this);
		}

		protected override void SetItem(int index, T item)
		{
			base.SetItem(index, item);
			sync(this);
		}

		protected override void ClearItems()
		{
			base.ClearItems();
			sync(this);
		}
	}

	internal class AnnotationCollection : SyncedList<AnnotationBase>
	{
		/// <summary>
		/// Annots entries that do not resolve to dictionaries are dropped. On every change sync
		/// rebuilds Annots and sets each item's page, document and P back-reference.
		/// </summary>
		internal AnnotationCollection(Page page) : base(page.Dict.Get<IPdfArray>(PdfName.Std.Annots, true)?.Items.Select(i => AnnotationBase.Get(page, i.Deref() as IPdfDict)).Where(a => a != null) ?? Enumerable.Empty<AnnotationBase>(), items =>
		{
			var array = new PdfArray();
			foreach (var annotation in items)
			{
				annotation.page = page;
				annotation.Doc = page.Doc;
				annotation.Dict.Set(PdfName.Std.P, page.Dict);
				array.Add(annotation.Dict);
			}
			page.Dict.Set(PdfName.Std.Annots, array);
		})
		{
		}
	}

	public class AnnotationBase
	{
		internal readonly IPdfDict Dict;
		internal Page page;

		internal AnnotationBase(IPdfDict dict)
		{
			Dict = dict;
		}

		/// <summary>
		/// The cache key is the dictionary plus AnnotationBase, so the subtype is chosen once, and
		/// later calls return that first instance whatever page is passed.
		/// </summary>
		internal static AnnotationBase Get(Page page, IPdfDict dict) => dict == null ? null : page.Doc.Core.Wrap(dict, () =>
		{
			var subtype = dict.Get<PdfName>(PdfName.Std.Subtype, true);
			var a = subtype == PdfName.Std.Redact ? new RedactAnnotation(dict) : subtype == PdfName.Std.Widget ? new WidgetAnnotation(dict) : new AnnotationBase(dict);
			a.Doc = page.Doc;
			a.page = page;
			return a;
		});

		public GcPdfDocument Doc { get; internal set; }

		public Page Page
		{
			get => page;
			set
			{
				// Moves the annotation between collections; the new page's sync is what assigns
				// the page field.
				page?.Annotations.Remove(this);
				value?.Annotations.Add(this);
			}
		}

		/// <summary>
		/// With no page, the identity matrix makes Rect equal PdfRect.
		/// </summary>
		Matrix3x2 PageMatrix => Page?.GetUserToDeviceMatrix(72, 72, false) ?? Matrix3x2.Identity;

		public RectangleF Rect
		{
			// The PDF rectangle's four corners are transformed to page coordinates and converted
			// back with ToRect.
			get => PageMatrix.Transform(new Quadrilateral(PdfRect)).ToRect();
			set
			{
				// The setter applies the inverse matrix, so a value set through Rect reads back
				// through PdfRect in PDF space.
				Matrix3x2.Invert(PageMatrix, out var inverse);
				PdfRect = inverse.Transform(new Quadrilateral(value)).ToRect();
			}
		}

		public RectangleF PdfRect
		{
			get => Dict.GetObject(PdfName.Std.Rect).ToRect();
			set => Dict.Set(PdfName.Std.Rect, value.ToPdfArray());
		}

		internal void CollectUsedResources(Action<PdfName, FormXObject> callback) => ForEachAppearance((name, form) =>
		{
			callback(name, form);
			return true;
		});

		internal void ForEachAppearance(Func<PdfName, FormXObject, bool> callback)
		{
			var appearance = Dict.Get<IPdfDict>(PdfName.Std.AP, true);
			foreach (var key in new[] { PdfName.Std.N, PdfName.Std.R, PdfName.Std.D })
			{
				var value = appearance?.GetObject(key);
				// An appearance entry is either a single form or a dictionary of forms keyed by
				// state; both are visited in the order N, R, D.
				var forms = value is FormXObject form ? new[] { form } : (value as IPdfDict)?.Dict.Values.Select(v => v.Deref()).OfType<FormXObject>() ?? Enumerable.Empty<FormXObject>();
				foreach (var f in forms.ToList())
				{
					// A false from the callback ends the whole walk, not just the current entry.
					if (!callback(key, f))
					{
						return;
					}
				}
			}
		}
	}

	public enum VariableTextJustification
	{
		LeftJustified,
		Centered,
		RightJustified,
	}

	public class RedactAnnotation : AnnotationBase
	{
		public RedactAnnotation() : this(new PdfDictObject(new PdfDict()))
		{
			Dict.Set(PdfName.Std.Type, PdfName.Get("Annot"));
			Dict.Set(PdfName.Std.Subtype, PdfName.Std.Redact);
		}

		internal RedactAnnotation(IPdfDict dict) : base(dict)
		{
		}

		public FormXObject OverlayAppearanceStream
		{
			get => Dict.GetObject(PdfName.Std.RO) as FormXObject;
			set => Dict.Set(PdfName.Std.RO, value);
		}

		internal DefaultAppearance OverlayAppearance => new DefaultAppearance(Dict.Get<PdfString>(PdfName.Std.DA, true)?.Text);

		public Color OverlayFillColor
		{
			get
			{
				var c = Dict.GetObject(PdfName.Std.IC).ToNumbers();
				// Three IC numbers are RGB, one is gray, anything else is black; components from 0
				// to 1 are scaled and truncated, so 0.5 gives 127.
				return c.Length == 3 ? Color.FromArgb((int)(c[0] * 255), (int)(c[1] * 255), (int)(c[2] * 255)) : c.Length == 1 ? Color.FromArgb((int)(c[0] * 255), (int)(c[0] * 255), (int)(c[0] * 255)) : Color.Black;
			}
			// Alpha is not stored; only R, G and B are written.
			set => Dict.Set(PdfName.Std.IC, new[] { value.R / 255f, value.G / 255f, value.B / 255f }.ToPdfArray());
		}

		public string OverlayText
		{
			get => Dict.Get<PdfString>(PdfName.Std.OverlayText, true)?.Text;
			set => Dict.Set(PdfName.Std.OverlayText, new PdfString(value));
		}

		public bool OverlayTextRepeat
		{
			get => Dict.GetBool(PdfName.Std.Repeat, false);
			set => Dict.Set(PdfName.Std.Repeat, value ? PdfBool.True : PdfBool.False);
		}

		public VariableTextJustification Justification
		{
			// A missing Q gives 0, left-justified; other numbers are cast as they are.
			get => (VariableTextJustification)Dict.GetInt(PdfName.Std.Q, 0);
			set => Dict.Set(PdfName.Std.Q, PdfNumber.GetOrCreate((int)value));
		}

		/// <summary>
		/// A fresh list on each call, holding Page only if that page's collection contains this
		/// annotation. Editing it sets Page to the first item, or to null when it is emptied.
		/// </summary>
		public IList<Page> Pages => new SyncedList<Page>(Page?.Annotations.Contains(this) == true ? new[] { Page } : new Page[0], items => Page = items.FirstOrDefault());

		public IList<Quadrilateral> PdfArea
		{
			get
			{
				var n = Dict.GetObject(PdfName.Std.QuadPoints).ToNumbers();
				// QuadPoints holds eight numbers per quad; its third and fourth points become D
				// and C, so A, B, C, D run around the quad, and the setter writes them back in the
				// file's order.
				return Enumerable.Range(0, n.Length / 8).Select(i => new Quadrilateral { A = new PointF(n[8 * i], n[8 * i + 1]), B = new PointF(n[8 * i + 2], n[8 * i + 3]), C = new PointF(n[8 * i + 6], n[8 * i + 7]), D = new PointF(n[8 * i + 4], n[8 * i + 5]) }).ToList();
			}
			set => Dict.Set(PdfName.Std.QuadPoints, value.SelectMany(q => new[] { q.A.X, q.A.Y, q.B.X, q.B.Y, q.D.X, q.D.Y, q.C.X, q.C.Y }).ToPdfArray());
		}
	}

	public class WidgetAnnotation : AnnotationBase
	{
		internal WidgetAnnotation(IPdfDict dict) : base(dict)
		{
		}

		public Field Field
		{
			get
			{
				// A widget that carries T is merged with its field; otherwise its Parent is the
				// field.
				var fieldDict = Dict.Dict.ContainsKey(PdfName.Std.T) ? Dict : Dict.Get<IPdfDict>(PdfName.Std.Parent, true);
				return fieldDict == null ? null : Doc.Core.Wrap(fieldDict, () => new Field(Doc, fieldDict));
			}
		}

		internal void ForEachXObject(Func<IPdfDict, PdfName, IXObject, bool> callback)
		{
			// The visited set stops endless recursion through forms that are shared or refer to
			// each other.
			var visited = new HashSet<FormXObject>();
			bool Visit(FormXObject form)
			{
				var xobjects = form.GetResources(null)?.XObjects;
				foreach (var entry in xobjects?.Entries.ToList() ?? new List<KeyValuePair<PdfName, IXObject>>())
				{
					// Reports each XObject, then recurses into forms not yet seen; a false from
					// the callback or from the recursion stops everything.
					if (!callback(xobjects.Dict, entry.Key, entry.Value) || entry.Value is FormXObject f && visited.Add(f) && !Visit(f))
					{
						return false;
					}
				}
				return true;
			}
			// An appearance form already visited is skipped, and the walk goes on.
			ForEachAppearance((name, form) => !visited.Add(form) || Visit(form));
		}
	}

	internal class DefaultAppearance
	{
		readonly string[] tokens;

		internal DefaultAppearance(string text)
		{
			tokens = (text ?? "").Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
		}

		internal void GetFontAndColor(out GDText.Font font, out float fontSize, out Color color, GDText.Font defaultFont, float defaultFontSize, Color defaultColor, bool flag)
		{
			font = defaultFont;
			fontSize = defaultFontSize;
			color = defaultColor;
			// A negative index or an unparsable token yields 0.
			float Number(int index) => index >= 0 && float.TryParse(tokens[index], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
			for (int i = 0; i < tokens.Length; i++)
			{
				switch (tokens[i])
				{
					case "Tf":
						// The size is the token just before Tf; the font name is not read, so the
						// font stays the default. Example: "/Helv 12 Tf 0 g" gives size 12 and
						// gray 0.
						fontSize = Number(i - 1);
						break;
					case "g":
					case "rg":
					case "k":
						// The gray, RGB or CMYK components are the 1, 3 or 4 tokens before the
						// operator.
						int count = tokens[i] == "g" ? 1 : tokens[i] == "rg" ? 3 : 4;
						color = OperatorList.ColorOf(Enumerable.Range(i - count, count).Select(j => (IPdfObject)new PdfNumber(Number(j))).ToList());
						break;
				}
			}
		}
	}
}

namespace GrapeCity.Documents.Pdf.AcroForms
{
	using GrapeCity.Documents.Pdf.Annotations;

	public class AcroForm
	{
		internal AcroForm(GcPdfDocument doc, IPdfDict dict)
		{
			// Fields that are not dictionaries are dropped; any change rewrites the whole Fields
			// array.
			Fields = new SyncedList<Field>(dict.Get<IPdfArray>(PdfName.Std.Fields, true)?.Items.Select(i => i.Deref() as IPdfDict).Where(d => d != null).Select(d => doc.Core.Wrap(d, () => new Field(doc, d))) ?? Enumerable.Empty<Field>(),
				items => dict.Set(PdfName.Std.Fields, items.Select(f => (IPdfObject)f.Dict).ToPdfArray()));
		}

		public IList<Field> Fields { get; }
	}

	public class Field
	{
		internal readonly IPdfDict Dict;

		internal Field(GcPdfDocument doc, IPdfDict dict)
		{
			Dict = dict;
			// With no Kids, the field dictionary itself serves as its single widget.
			var kids = dict.Get<IPdfArray>(PdfName.Std.Kids, true)?.Items.Select(i => i.Deref() as IPdfDict) ?? new[] { dict };
			// Sharing the AnnotationBase cache key with AnnotationBase.Get means a widget reached
			// from a page or from a field is the same object; a cached non-widget wrapper is
			// dropped here. Sync leaves the field's own dictionary out of Kids.
			Widgets = new SyncedList<WidgetAnnotation>(kids.Select(k => k == null ? null : doc.Core.Wrap<AnnotationBase>(k, () => new WidgetAnnotation(k) { Doc = doc }) as WidgetAnnotation).Where(w => w != null),
				items => dict.Set(PdfName.Std.Kids, items.Where(w => w.Dict != dict).Select(w => (IPdfObject)w.Dict).ToPdfArray()));
		}

		public IList<WidgetAnnotation> Widgets { get; }
	}
}
