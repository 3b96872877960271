// Stand-in for the maker's GrapeCity.Documents.Imaging library (not available): bitmaps drawn with SkiaSharp, BMP and GIF through ImageSharp, TIFF through LibTiff.NET.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;
using GrapeCity.Documents.Drawing;
using GrapeCity.Documents.Text;
using SixLabors.ImageSharp;
using PointF = System.Drawing.PointF;
using RectangleF = System.Drawing.RectangleF;
using SixLabors.ImageSharp.PixelFormats;
using SkiaSharp;

namespace GrapeCity.Documents.Imaging
{
	public class GcBitmap : IDisposable
	{
		uint[] pixels;
		GCHandle handle;
		internal SKBitmap Bitmap;

		public GcBitmap()
		{
		}

		public GcBitmap(int width, int height)
		{
			CreateImage(width, height, false, 96, 96);
		}

		public int PixelWidth { get; private set; }

		public int PixelHeight { get; private set; }

		public int Width => PixelWidth;

		public int Height => PixelHeight;

		public float DpiX { get; private set; } = 96;

		public GlyphPathCache GlyphPathCache { get; set; }

		public void CreateImage(int pixelWidth, int pixelHeight, bool flag, float dpiX, float dpiY)
		{
			DiscardImage();
			PixelWidth = pixelWidth;
			PixelHeight = pixelHeight;
			DpiX = dpiX;
			pixels = new uint[Math.Max(1, pixelWidth * pixelHeight)];
			handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
			Bitmap = new SKBitmap();
			Bitmap.InstallPixels(new SKImageInfo(pixelWidth, pixelHeight, SKColorType.Bgra8888, SKAlphaType.Premul), handle.AddrOfPinnedObject(), pixelWidth * 4);
		}

		public void DiscardImage()
		{
			Bitmap?.Dispose();
			Bitmap = null;
			if (handle.IsAllocated)
			{
				handle.Free();
			}
			PixelWidth = PixelHeight = 0;
		}

		/// <summary>Gets or sets a pixel as a non-premultiplied ARGB value.</summary>
		public uint this[int x, int y]
		{
			get
			{
				uint p = pixels[y * PixelWidth + x], a = p >> 24;
				return a == 0 ? 0 : a << 24 | Math.Min(255, ((p >> 16 & 255) * 255 + a / 2) / a) << 16 | Math.Min(255, ((p >> 8 & 255) * 255 + a / 2) / a) << 8 | Math.Min(255, ((p & 255) * 255 + a / 2) / a);
			}
			set
			{
				uint a = value >> 24;
				pixels[y * PixelWidth + x] = a << 24 | ((value >> 16 & 255) * a + 127) / 255 << 16 | ((value >> 8 & 255) * a + 127) / 255 << 8 | ((value & 255) * a + 127) / 255;
			}
		}

		public GcGraphics CreateGraphics(System.Drawing.Color backColor = default) => new BitmapGraphics(this, backColor);

		public GcBitmap Clone(bool flag1, bool flag2)
		{
			var clone = new GcBitmap();
			clone.CreateImage(PixelWidth, PixelHeight, false, DpiX, DpiX);
			Array.Copy(pixels, clone.pixels, pixels.Length);
			return clone;
		}

		public static GcBitmap FromJpeg(byte[] data)
		{
			using (var decoded = SKBitmap.Decode(data))
			{
				var bitmap = new GcBitmap(decoded.Width, decoded.Height);
				using (var canvas = new SKCanvas(bitmap.Bitmap))
				{
					canvas.DrawBitmap(decoded, 0, 0, new SKSamplingOptions(SKFilterMode.Nearest), null);
				}
				return bitmap;
			}
		}

		public void SaveAsPng(string path) => Encode(path, SKEncodedImageFormat.Png);

		public void SaveAsJpeg(string path) => Encode(path, SKEncodedImageFormat.Jpeg);

		void Encode(string path, SKEncodedImageFormat format)
		{
			using (var image = SKImage.FromBitmap(Bitmap))
			using (var data = image.Encode(format, 90))
			{
				File.WriteAllBytes(path, data.ToArray());
			}
		}

		public void SaveAsBmp(string path)
		{
			using (var image = ToImageSharp())
			{
				image.SaveAsBmp(path);
			}
		}

		public void SaveAsGif(string path)
		{
			using (var image = ToImageSharp())
			{
				image.SaveAsGif(path);
			}
		}

		Image<Bgra32> ToImageSharp()
		{
			var data = new byte[PixelWidth * PixelHeight * 4];
			for (int i = 0; i < PixelWidth * PixelHeight; i++)
			{
				BitConverter.TryWriteBytes(data.AsSpan(4 * i), this[i % PixelWidth, i / PixelWidth]);
			}
			return SixLabors.ImageSharp.Image.LoadPixelData<Bgra32>(data, PixelWidth, PixelHeight);
		}

		public void ApplyEffect(GrayscaleEffect effect)
		{
			for (int i = 0; i < pixels.Length; i++)
			{
				uint p = pixels[i], gray = (uint)((p >> 16 & 255) * 0.299 + (p >> 8 & 255) * 0.587 + (p & 255) * 0.114 + 0.5);
				pixels[i] = p & 0xFF000000 | gray << 16 | gray << 8 | gray;
			}
		}

		public void ApplyEffect(DitheringEffect effect)
		{
			var error = new float[pixels.Length];
			for (int i = 0; i < pixels.Length; i++)
			{
				float value = (pixels[i] & 255) + error[i];
				uint result = value < 128 ? 0u : 255u;
				float e = value - result;
				int x = i % PixelWidth;
				void Spread(int offset, bool valid, float share)
				{
					if (valid && i + offset < error.Length)
					{
						error[i + offset] += e * share;
					}
				}
				Spread(1, x + 1 < PixelWidth, 7 / 16f);
				Spread(PixelWidth - 1, x > 0, 3 / 16f);
				Spread(PixelWidth, true, 5 / 16f);
				Spread(PixelWidth + 1, x + 1 < PixelWidth, 1 / 16f);
				pixels[i] = pixels[i] & 0xFF000000 | result << 16 | result << 8 | result;
			}
		}

		public BilevelBitmap ToBilevelBitmap(ColorChannel channel, bool invert, bool flag)
		{
			var bilevel = new BilevelBitmap(PixelWidth, PixelHeight);
			for (int y = 0; y < PixelHeight; y++)
			{
				for (int x = 0; x < PixelWidth; x++)
				{
					if ((this[x, y] & 255) < 128 != invert)
					{
						bilevel.Rows[y][x / 8] |= (byte)(0x80 >> x % 8);
					}
				}
			}
			return bilevel;
		}

		public void Dispose() => DiscardImage();
	}

	class BitmapGraphics : GcGraphics
	{
		readonly GcBitmap bitmap;
		readonly SKCanvas canvas;
		Matrix3x2 transform = Matrix3x2.Identity;

		internal BitmapGraphics(GcBitmap bitmap, System.Drawing.Color backColor)
		{
			this.bitmap = bitmap;
			canvas = new SKCanvas(bitmap.Bitmap);
			if (!backColor.IsEmpty)
			{
				canvas.Clear(ToSkia(backColor));
			}
			Transform = Matrix3x2.Identity;
		}

		public override float Resolution => bitmap.DpiX;

		public override Matrix3x2 Transform
		{
			get => transform;
			set
			{
				transform = value;
				var m = value * Matrix3x2.CreateScale(Resolution / 96);
				canvas.SetMatrix(new SKMatrix(m.M11, m.M21, m.M31, m.M12, m.M22, m.M32, 0, 0, 1));
			}
		}

		static SKColor ToSkia(System.Drawing.Color color) => new SKColor(color.R, color.G, color.B, color.A);

		static SKPath ToSkia(IPath path)
		{
			using (var builder = new SKPathBuilder())
			{
				foreach (var figure in ((GcPath)path).Figures)
				{
					builder.MoveTo(figure[0].X, figure[0].Y);
					foreach (var p in figure.Skip(1))
					{
						builder.LineTo(p.X, p.Y);
					}
				}
				return builder.Detach();
			}
		}

		void Paint(IPath path, System.Drawing.Color color, SKPaintStyle style, float width)
		{
			using (var paint = new SKPaint { Color = ToSkia(color), IsAntialias = true, Style = style, StrokeWidth = width })
			using (var skiaPath = ToSkia(path))
			{
				canvas.DrawPath(skiaPath, paint);
			}
		}

		public override void FillPath(IPath path, System.Drawing.Color color) => Paint(path, color, SKPaintStyle.Fill, 0);

		public override void DrawPath(IPath path, System.Drawing.Color color, float width) => Paint(path, color, SKPaintStyle.Stroke, width);

		public override IDisposable PushClip(IPath clip)
		{
			var restore = new SKAutoCanvasRestore(canvas, true);
			using (var skiaPath = ToSkia(clip))
			{
				canvas.ClipPath(skiaPath, SKClipOperation.Intersect, true);
			}
			return restore;
		}

		public override void DrawTextLayout(TextLayout layout, PointF origin)
		{
			float size = layout.DefaultFormat.FontSize * layout.FontScaleFactor;
			using (var font = new SKFont(SKTypeface.Default, size))
			using (var paint = new SKPaint { Color = ToSkia(layout.DefaultFormat.ForeColor), IsAntialias = true })
			{
				var lines = layout.Lines;
				for (int i = 0; i < lines.Length; i++)
				{
					canvas.DrawText(lines[i], origin.X, origin.Y + (i * (layout.Font.Ascent - layout.Font.Descent) + layout.Font.Ascent) * size / 1000, SKTextAlign.Left, font, paint);
				}
			}
		}

		public override void DrawImage(GcBitmap image, RectangleF bounds, RectangleF? clip, ImageAlign align, float opacity)
		{
			using (var paint = new SKPaint { Color = new SKColor(0, 0, 0, (byte)(opacity * 255)) })
			using (var skiaImage = SKImage.FromBitmap(image.Bitmap))
			using (clip == null ? null : PushClip(new GcPath { Figures = { new Quadrilateral(clip.Value).Points.ToList() } }))
			{
				canvas.DrawImage(skiaImage, new SKRect(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom), new SKSamplingOptions(SKFilterMode.Linear), paint);
			}
		}

		public override void Dispose() => canvas.Dispose();
	}

	public class GlyphPathCache : IDisposable
	{
		public void Dispose()
		{
		}
	}

	public class BilevelBitmap : IDisposable
	{
		internal readonly byte[][] Rows;
		internal readonly int Width;

		internal BilevelBitmap(int width, int height)
		{
			Width = width;
			Rows = Enumerable.Range(0, height).Select(y => new byte[(width + 7) / 8]).ToArray();
		}

		public void Dispose()
		{
		}
	}

	public enum TiffCompression
	{
		AdobeDeflate,
		CcittFax3,
		CcittFax4,
		CcittRle,
	}

	public class TiffFrameSettings
	{
		public TiffCompression Compression { get; set; }
	}

	public class GcTiffWriter : IDisposable
	{
		readonly Tiff tiff;

		public GcTiffWriter(Stream stream, bool flag1, bool flag2)
		{
			tiff = Tiff.ClientOpen("tiff", "w", stream, new OpenStream());
		}

		void WriteFrame(int width, byte[][] rows, int bits, int samples, Photometric photometric, Compression compression)
		{
			tiff.SetField(TiffTag.IMAGEWIDTH, width);
			tiff.SetField(TiffTag.IMAGELENGTH, rows.Length);
			tiff.SetField(TiffTag.BITSPERSAMPLE, bits);
			tiff.SetField(TiffTag.SAMPLESPERPIXEL, samples);
			tiff.SetField(TiffTag.PHOTOMETRIC, photometric);
			tiff.SetField(TiffTag.COMPRESSION, compression);
			tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
			tiff.SetField(TiffTag.ROWSPERSTRIP, rows.Length);
			if (samples == 4)
			{
				tiff.SetField(TiffTag.EXTRASAMPLES, 1, new short[] { (short)ExtraSample.UNASSALPHA });
			}
			for (int y = 0; y < rows.Length; y++)
			{
				tiff.WriteScanline(rows[y], y);
			}
			tiff.WriteDirectory();
		}

		public void AppendFrame(GcBitmap bitmap, TiffFrameSettings settings)
		{
			var rows = Enumerable.Range(0, bitmap.PixelHeight).Select(y => Enumerable.Range(0, bitmap.PixelWidth).SelectMany(x =>
			{
				uint p = bitmap[x, y];
				return new[] { (byte)(p >> 16), (byte)(p >> 8), (byte)p, (byte)(p >> 24) };
			}).ToArray()).ToArray();
			WriteFrame(bitmap.PixelWidth, rows, 8, 4, Photometric.RGB, Compression.ADOBE_DEFLATE);
		}

		public void AppendFrame(BilevelBitmap bitmap, TiffFrameSettings settings)
		{
			var compression = settings.Compression == TiffCompression.CcittFax3 ? Compression.CCITTFAX3 : settings.Compression == TiffCompression.CcittRle ? Compression.CCITTRLE : Compression.CCITTFAX4;
			WriteFrame(bitmap.Width, bitmap.Rows, 1, 1, Photometric.MINISWHITE, compression);
		}

		public void Dispose()
		{
			tiff.Flush();
			tiff.Dispose();
		}

		class OpenStream : TiffStream
		{
			public override void Close(object clientData)
			{
			}
		}
	}

	public class GrayscaleEffect
	{
		public static GrayscaleEffect Get(GrayscaleStandard standard) => new GrayscaleEffect();
	}

	public enum GrayscaleStandard
	{
		BT601,
	}

	public class DitheringEffect
	{
		public static DitheringEffect Get(DitheringMethod method) => new DitheringEffect();
	}

	public enum DitheringMethod
	{
		FloydSteinberg,
	}

	public enum ColorChannel
	{
		Blue,
	}
}
