/*
 * Wraps one page dictionary. It looks up attributes that may be inherited through Parent links,
 * creates the annotation, graphics and content-stream lists on first use, and derives page
 * geometry and device matrices from the media box, crop box and rotation. Content streams can be
 * read as one concatenated decoded stream or replaced. Graphics output and list edits reach the
 * page dictionary only when FlushGraphics runs. PageResources wraps a resource dictionary with
 * category lookup and name allocation, and XObjectResources is a view of its XObject
 * subdictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using GrapeCity.Documents.Drawing;
using GrapeCity.Documents.Pdf.Annotations;
using GrapeCity.Documents.Pdf.Graphics;
using GrapeCity.Documents.Pdf.Operators;
using GrapeCity.Documents.Pdf.Spec;
using Font = GrapeCity.Documents.Pdf.Text.Font;

namespace GrapeCity.Documents.Pdf
{
	public class PageCollection : IEnumerable<Page>
	{
		internal readonly List<Page> Items = new List<Page>();

		public int Count => Items.Count;

		public Page this[int index] => Items[index];

		public IEnumerator<Page> GetEnumerator() => Items.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public partial class Page
	{
		internal readonly GcPdfDocument Doc;
		internal readonly IPdfDict Dict;
		GcPdfGraphics graphics;
		IList<AnnotationBase> annotations;
		List<PdfStreamObject> contentStreams;

		internal Page(GcPdfDocument doc, IPdfDict dict)
		{
			Doc = doc;
			Dict = dict;
		}

		/// <summary>
		/// Walks from the page up through Parent, at most 64 levels, so a cyclic Parent chain
		/// cannot loop forever. The first dictionary holding the key wins, and null means none
		/// does.
		/// </summary>
		internal IPdfObject GetInherited(PdfName key)
		{
			var dict = Dict;
			for (int depth = 0; dict != null && depth < 64; depth++, dict = dict.Get<IPdfDict>(PdfName.Std.Parent, true))
			{
				var value = dict.GetObject(key);
				if (value != null)
				{
					return value;
				}
			}
			return null;
		}

		public IList<AnnotationBase> Annotations => annotations ??= new AnnotationCollection(this);

		public GcGraphics Graphics => graphics ??= new GcPdfGraphics(this);

		/// <summary>
		/// Contents may be one stream or an array of them. Entries that do not dereference to a
		/// PdfStreamObject are dropped, so a missing Contents gives an empty list. The list is
		/// cached, so later changes to Contents in Dict are not seen.
		/// </summary>
		public IList<PdfStreamObject> ContentStreams => contentStreams ??= (Dict.GetObject(PdfName.Std.Contents) is IPdfArray array ? array.Items.Select(i => i.Deref()) : new[] { Dict.GetObject(PdfName.Std.Contents) }).OfType<PdfStreamObject>().ToList();

		internal PageResources Resources
		{
			get
			{
				// Reading Resources can change the page: when no dictionary up the chain has one,
				// an empty dictionary is stored on the page itself.
				if (!(GetInherited(PdfName.Std.Resources) is IPdfDict resources))
				{
					Dict.Set(PdfName.Std.Resources, resources = new PdfDict());
				}
				return PageResources.Get(Doc, resources);
			}
		}

		internal RectangleF CropBox
		{
			get
			{
				// GetInherited returns null for a missing box, and ToRect turns null or a short
				// array into RectangleF.Empty.
				var media = GetInherited(PdfName.Std.MediaBox).ToRect();
				var crop = GetInherited(PdfName.Std.CropBox).ToRect();
				// 612 by 792 points is 8.5 by 11 inches at 72 points per inch.
				media = media.IsEmpty ? new RectangleF(0, 0, 612, 792) : media;
				// The crop box is clipped to the media box, and Intersect gives Empty when they do
				// not overlap.
				return crop.IsEmpty ? media : RectangleF.Intersect(media, crop);
			}
		}

		/// <summary>
		/// Reduces Rotate to quarter turns 0 to 3. For example, 90 gives 1, 450 gives 5 &amp; 3 =
		/// 1, and -90 gives -1 &amp; 3 = 3. A value that is not a multiple of 90 truncates, so 45
		/// gives 0.
		/// </summary>
		int Rotation => ((GetInherited(PdfName.Std.Rotate) as PdfNumber)?.IntValue ?? 0) / 90 & 3;

		public SizeF GetRenderSize(float dpiX, float dpiY)
		{
			var box = CropBox;
			// Sizes are in points (1/72 inch), and an odd number of quarter turns swaps width and
			// height. For example, 612×792 at 96 dpi with no rotation gives 816×1056.
			return Rotation % 2 == 0 ? new SizeF(box.Width * dpiX / 72, box.Height * dpiY / 72) : new SizeF(box.Height * dpiX / 72, box.Width * dpiY / 72);
		}

		public Matrix3x2 GetUserToDeviceMatrix(float dpiX, float dpiY, bool flag)
		{
			var box = CropBox;
			var size = GetRenderSize(72, 72);
			int r = Rotation;
			float cos = r == 0 ? 1 : r == 2 ? -1 : 0, sin = r == 1 ? 1 : r == 3 ? -1 : 0;
			// Applied left to right: move the crop-box centre to the origin, flip Y (PDF y points
			// up, device y points down), rotate by quarter turns, move to the centre of the
			// rotated page size, then scale to dpi. For example, with r = 0 and box 0,0,612,792,
			// the top-left point (0,792) goes to (-306,396), then (-306,-396), then (0,0).
			return Matrix3x2.CreateTranslation(-box.X - box.Width / 2, -box.Y - box.Height / 2) * Matrix3x2.CreateScale(1, -1)
				* new Matrix3x2(cos, sin, -sin, cos, 0, 0) * Matrix3x2.CreateTranslation(size.Width / 2, size.Height / 2) * Matrix3x2.CreateScale(dpiX / 72, dpiY / 72);
		}

		internal Matrix3x2 GetMatrix(RectangleF bounds, float dpiX, float dpiY)
		{
			var size = GetRenderSize(dpiX, dpiY);
			// Stretches the render size onto bounds and offsets by bounds' origin. The aspect
			// ratio is not preserved when bounds has a different shape.
			return GetUserToDeviceMatrix(dpiX, dpiY, false) * Matrix3x2.CreateScale(bounds.Width / size.Width, bounds.Height / size.Height) * Matrix3x2.CreateTranslation(bounds.X, bounds.Y);
		}

		public Stream GetStream()
		{
			// Returns null when the page has no content streams. The caller owns and disposes the
			// returned stream.
			if (ContentStreams.Count == 0)
			{
				return null;
			}
			var output = new MemoryStream();
			foreach (var stream in ContentStreams)
			{
				output.Write(stream.GetBytes() ?? Array.Empty<byte>());
				// The newline keeps the last token of one stream from running into the first token
				// of the next. A stream whose bytes are null adds only the newline.
				output.WriteByte((byte)'\n');
			}
			output.Position = 0;
			return output;
		}

		internal void SetContent(OperatorList operators)
		{
			// Replaces every stream with one freshly written stream. The page dictionary is
			// updated only in FlushGraphics.
			ContentStreams.Clear();
			ContentStreams.Add(new PdfStreamObject(new Dictionary<PdfName, IPdfObject>(), null, ContentWriter.Write(Doc, operators)));
		}

		internal void GetAppearancePlacement(AnnotationBase annotation, FormXObject form, Matrix3x2 userToDevice, out Matrix3x2 matrix, out PageResources resources)
		{
			// Applied in order: the form's own matrix, its placement into the annotation
			// rectangle, then the page-to-device transform.
			matrix = form.Matrix * form.GetPlacement(annotation.PdfRect) * userToDevice;
			resources = form.GetResources(Resources);
		}

		internal void FlushGraphics()
		{
			if (graphics != null && graphics.HasContent)
			{
				// Puts a stream holding just the q operator in front of the existing content and
				// appends the graphics output. Clearing graphics makes the next Graphics access
				// start a new, empty one.
				ContentStreams.Insert(0, new PdfStreamObject(new Dictionary<PdfName, IPdfObject>(), null, "q\n"u8.ToArray()));
				ContentStreams.Add(new PdfStreamObject(new Dictionary<PdfName, IPdfObject>(), null, graphics.GetContent()));
				graphics = null;
			}
			if (contentStreams != null)
			{
				// Only runs when the list was materialized; it writes the list back as an array,
				// even for a single stream.
				Dict.Set(PdfName.Std.Contents, contentStreams.ToPdfArray());
			}
		}
	}

	internal class PageResources
	{
		internal readonly GcPdfDocument Doc;
		internal readonly IPdfDict Dict;
		internal readonly XObjectResources XObjects;

		PageResources(GcPdfDocument doc, IPdfDict dict)
		{
			Doc = doc;
			Dict = dict;
			XObjects = new XObjectResources(this);
		}

		/// <summary>
		/// Returns null for a null dictionary; otherwise the wrapper comes from the document core.
		/// </summary>
		internal static PageResources Get(GcPdfDocument doc, IPdfDict dict) => dict == null ? null : doc.Core.Wrap(dict, () => new PageResources(doc, dict));

		internal IPdfDict Category(PdfName category, bool create)
		{
			// The category subdictionary may be an indirect reference, so it is dereferenced. It
			// is created only when create is true.
			var dict = Dict.Get<IPdfDict>(category, true);
			if (dict == null && create)
			{
				Dict.Set(category, dict = new PdfDict());
			}
			return dict;
		}

		internal IPdfObject GetResource(PdfName category, PdfName name) => Category(category, false)?.GetObject(name);

		internal Font GetFont(PdfName name) => Font.Get(Doc, GetResource(PdfName.Std.Font, name) as IPdfDict);

		/// <summary>
		/// Keys whose value does not resolve to a font are skipped.
		/// </summary>
		internal IEnumerable<Font> Fonts => Category(PdfName.Std.Font, false)?.Dict.Keys.Select(GetFont).Where(f => f != null) ?? Enumerable.Empty<Font>();

		internal PdfName Add(PdfName category, string prefix, IPdfObject value)
		{
			var dict = Category(category, true);
			// Reuses a name whose dereferenced entry is this same instance (reference equality).
			// Otherwise it tries prefix1, prefix2 and so on. For example, with Im1 and Im2 taken,
			// it returns Im3.
			var name = dict.Dict.FirstOrDefault(e => e.Value.Deref() == value).Key;
			for (int n = 1; name == null; n++)
			{
				name = dict.Dict.ContainsKey(PdfName.Get(prefix + n)) ? null : PdfName.Get(prefix + n);
			}
			// The entry is set to value itself, whether the name was reused or new.
			dict.Set(name, value);
			return name;
		}
	}

	internal class XObjectResources
	{
		readonly PageResources owner;

		internal XObjectResources(PageResources owner)
		{
			this.owner = owner;
		}

		/// <summary>
		/// Accessing Dict creates the XObject category when missing, so Remove and Set can create
		/// it. Entries does not.
		/// </summary>
		internal IPdfDict Dict => owner.Category(PdfName.Std.XObject, true);

		internal IEnumerable<KeyValuePair<PdfName, IXObject>> Entries => (owner.Category(PdfName.Std.XObject, false)?.Dict ?? new Dictionary<PdfName, IPdfObject>())
			.Select(e => new KeyValuePair<PdfName, IXObject>(e.Key, e.Value.Deref() as IXObject)).Where(e => e.Value != null);

		internal IXObject Get(PdfName name) => owner.GetResource(PdfName.Std.XObject, name) as IXObject;

		internal void Remove(PdfName name) => Dict.Remove(name);

		internal void RemoveAll(IXObject xobject)
		{
			// ToList takes a snapshot first, because removing keys while enumerating the
			// dictionary would throw.
			foreach (var entry in Entries.Where(e => e.Value == xobject).ToList())
			{
				Remove(entry.Key);
			}
		}

		internal void Set(PdfName name, IXObject xobject) => Dict.Set(name, (IPdfObject)xobject);

		internal void Replace(IXObject oldXObject, IXObject newXObject)
		{
			// Every name pointing at the old instance, matched by reference, is repointed, so
			// duplicate names stay consistent.
			foreach (var entry in Entries.Where(e => e.Value == oldXObject).ToList())
			{
				Set(entry.Key, newXObject);
			}
		}
	}

	internal static class PageResourcesExt
	{
		/// <summary>
		/// Forms get names like Fm1, and every other XObject gets names like Im1.
		/// </summary>
		internal static PdfName AddXObject(this PageResources resources, IXObject xobject) => resources.Add(PdfName.Std.XObject, xobject is FormXObject ? "Fm" : "Im", (IPdfObject)xobject);
	}
}
