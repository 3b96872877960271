// Stand-in for the maker's page renderer (not rebuilt): it draws a page's paths, images, text (in the default font) and forms plainly through GcGraphics.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using GrapeCity.Documents.Drawing;
using GrapeCity.Documents.Imaging;
using GrapeCity.Documents.Pdf.Annotations;
using GrapeCity.Documents.Pdf.Graphics;
using GrapeCity.Documents.Pdf.Graphics.Images;
using GrapeCity.Documents.Pdf.Layers;
using GrapeCity.Documents.Pdf.Operators;
using GrapeCity.Documents.Pdf.Spec;
using GrapeCity.Documents.Pdf.Text;

namespace GrapeCity.Documents.Pdf
{
	public partial class Page
	{
		public static void SetRenderingHints(GcGraphics graphics, bool useRenderingCache, bool allowFontSbits, InterpolationMode interpolationMode)
		{
		}

		/// <summary>
		/// Draws the page content at 96 dpi fitted to bounds, then each selected annotation's
		/// appearance through the same page matrix.
		/// </summary>
		public void Draw(GcGraphics graphics, RectangleF bounds, ViewState viewState, bool drawAnnotations, bool drawFormFields, RenderingCache renderingCache, bool ignoreErrors, Func<AnnotationBase, bool> drawAnnotationFilter)
		{
			var matrix = GetMatrix(bounds, 96, 96);
			void Show(System.IO.Stream stream, Matrix3x2 m, PageResources resources) => Render(graphics, OperatorList.Read(stream, m, resources, ContentDefaults.Default, viewState, ignoreErrors), renderingCache);
			using (var stream = GetStream())
			{
				Show(stream, matrix, Resources);
			}
			// drawAnnotations false skips all annotations, and widgets are drawn only with
			// drawFormFields. A null filter passes, because null != false; otherwise the filter
			// must return true.
			foreach (var annotation in Annotations.Where(a => drawAnnotations && (drawFormFields || !(a is WidgetAnnotation)) && drawAnnotationFilter?.Invoke(a) != false))
			{
				// Only the N (normal) appearance is drawn. The callback returns false after
				// drawing it and true for every other key.
				annotation.ForEachAppearance((key, form) =>
				{
					if (key == PdfName.Std.N)
					{
						GetAppearancePlacement(annotation, form, matrix, out var m, out var resources);
						using (var stream = form.GetStream())
						{
							Show(stream, m, resources);
						}
					}
					return key != PdfName.Std.N;
				});
			}
		}

		internal void RenderToBitmap(ViewState viewState, float zoom, Color backColor, float resolution, bool drawAnnotations, bool drawFormFields, bool useRenderingCache, bool useGlyphBitmapCache, bool allowFontSbits, bool ignoreErrors, InterpolationMode interpolationMode, Func<AnnotationBase, bool> drawAnnotationFilter, out GcBitmap bitmap, out GcGraphics graphics, out SizeF size)
		{
			// Pixel size at 96 dpi times zoom. For example, a letter page at zoom 1 gives
			// 816×1056, and with resolution 192 the bitmap is 1632×2112 after rounding with +0.5.
			size = GetRenderSize(96 * zoom, 96 * zoom);
			bitmap = new GcBitmap();
			bitmap.CreateImage((int)(size.Width * resolution / 96 + 0.5f), (int)(size.Height * resolution / 96 + 0.5f), false, resolution, resolution);
			graphics = bitmap.CreateGraphics(backColor);
			// The cache holds up to 200 decoded images and is disposed after drawing. The bitmap
			// and graphics go to the caller.
			using (var cache = useRenderingCache ? new RenderingCache(200) : null)
			{
				Draw(graphics, new RectangleF(PointF.Empty, size), viewState, drawAnnotations, drawFormFields, cache, ignoreErrors, drawAnnotationFilter);
			}
		}

		internal static void Render(GcGraphics graphics, OperatorList operators, RenderingCache cache)
		{
			// The incoming transform is restored after each text operator and each image, since
			// both change it.
			var transform = graphics.Transform;
			foreach (var op in operators.Where(o => !o.Hidden))
			{
				switch (op)
				{
					case VisualPathOperator path:
						var p = new GcPath();
						p.Figures.AddRange(path.Figures);
						if (path.Fills)
						{
							graphics.FillPath(p, path.State.FillColor);
						}
						if (path.Strokes)
						{
							// The square root of the CTM determinant's magnitude is the mean
							// linear scale, so a CTM scaling both axes by 2 (determinant 4) turns
							// width 1 into 2. Widths never go below 1.
							graphics.DrawPath(p, path.State.StrokeColor, Math.Max(1, path.State.LineWidth * MathF.Sqrt(Math.Abs(path.State.Ctm.GetDeterminant()))));
						}
						break;
					case ImageXObjectOperator image:
						DrawImage(graphics, image.Image, image.State, image.Matrix, cache);
						break;
					case InlineImage inline:
						DrawImage(graphics, inline.Image, inline.State, inline.Matrix, null);
						break;
					// Render mode 3 draws nothing, so it is skipped, as is text with no resolved
					// font.
					case ShowTextBase text when text.State.RenderMode != 3 && text.Glyphs.Font != null:
						foreach (var run in text.Glyphs.Where(r => r.Code != null))
						{
							var layout = graphics.CreateTextLayout();
							layout.DefaultFormat.Font = DefaultFonts.Helvetica;
							layout.DefaultFormat.ForeColor = text.State.FillColor;
							// Each glyph code is drawn as its Unicode text in Helvetica at size 1,
							// so run.Matrix alone sets its size and position.
							layout.DefaultFormat.FontSize = 1;
							layout.Append(text.Glyphs.Font.ToUnicode(run.Code.Value));
							// The Y flip turns the run's y-up space into the y-down space of the
							// text layout.
							graphics.Transform = Matrix3x2.CreateScale(1, -1) * run.Matrix * transform;
							// Shifting up by the ascent (read in thousandths of the em at size 1)
							// puts the baseline on the run origin instead of the top of the line.
							graphics.DrawTextLayout(layout, new PointF(0, -DefaultFonts.Helvetica.Ascent / 1000));
						}
						graphics.Transform = transform;
						break;
					case DoFormXObject form:
						// Nested operators were read with the form matrix and CTM already
						// composed, so no transform is added here.
						Render(graphics, form.Operators, cache);
						break;
				}
			}
		}

		static void DrawImage(GcGraphics graphics, PdfImageObjectBase image, GraphicsState state, Matrix3x2 matrix, RenderingCache cache)
		{
			GcBitmap Decode() => image is PdfImage pdfImage ? pdfImage.GetNativeImage(state.FillColor, Color.Transparent) : ((PdfImageHandler)image).Image.Clone(false, false);
			try
			{
				// Cached bitmaps stay owned by the cache and are shared across draws. Only
				// uncached ones are disposed below.
				var bitmap = cache?.Get(image, Decode) ?? Decode();
				var transform = graphics.Transform;
				graphics.Transform = MatrixConstants.FlipUnitSquare * matrix * transform;
				// The image is stretched into the unit rectangle, which the combined transform
				// maps onto its place on the page.
				graphics.DrawImage(bitmap, new RectangleF(0, 0, 1, 1), null, ImageAlign.StretchImage, 1);
				graphics.Transform = transform;
				if (cache == null)
				{
					bitmap.Dispose();
				}
			}
			catch (PdfException)
			{
			}
		}
	}
}

namespace GrapeCity.Documents.Drawing
{
	/// <summary>
	/// The cache is not least-recently-used. When full, it disposes and drops every bitmap before
	/// adding the new one. With capacity 200, the 201st distinct image leaves the cache holding
	/// just that one.
	/// </summary>
	public class RenderingCache : IDisposable
	{
		readonly Dictionary<object, GcBitmap> images = new Dictionary<object, GcBitmap>();
		readonly int capacity;

		public RenderingCache(int capacity)
		{
			this.capacity = capacity;
		}

		internal GcBitmap Get(object key, Func<GcBitmap> create)
		{
			if (!images.TryGetValue(key, out var bitmap))
			{
				if (images.Count >= capacity)
				{
					Dispose();
				}
				// Keys are the image objects themselves, so the same image object decodes once per
				// cache.
				images.Add(key, bitmap = create());
			}
			return bitmap;
		}

		public void Dispose()
		{
			foreach (var bitmap in images.Values)
			{
				bitmap.Dispose();
			}
			// Clearing after disposal leaves the cache usable for more Get calls.
			images.Clear();
		}
	}
}
