// Stand-in for Android.Graphics over SkiaSharp: bitmaps really drawn; each bitmap also keeps the texts drawn on it.
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace Android.Graphics
{
	public struct Color
	{
		readonly int argb;
		public Color(int argb) => this.argb = argb;
		public static Color Red => new Color(unchecked((int)0xFFFF0000));
		public static Color Black => new Color(unchecked((int)0xFF000000));
		public static explicit operator int(Color c) => c.argb;
	}

	public struct Point
	{
		public Point(int x, int y) { X = x; Y = y; }
		public int X, Y;
	}

	public class Bitmap : IDisposable
	{
		public Bitmap(SKBitmap sk, string source, IEnumerable<string> texts = null, IEnumerable<int> colors = null)
		{
			Sk = sk; Source = source;
			if (texts != null) Texts.AddRange(texts);
			if (colors != null) TextColors.AddRange(colors);
		}
		public SKBitmap Sk { get; }
		public string Source { get; }
		public List<string> Texts { get; } = new List<string>();
		public List<int> TextColors { get; } = new List<int>();
		public int Width => Sk.Width;
		public int Height => Sk.Height;

		public sealed class Config { public static readonly Config Argb8888 = new Config(); }

		/// <summary>
		/// Ignores config and isMutable and always copies to Rgba8888, whereas Android uses the
		/// requested config and returns an immutable bitmap when isMutable is false.
		/// </summary>
		public Bitmap Copy(Config config, bool isMutable) => new Bitmap(Sk.Copy(SKColorType.Rgba8888), Source, Texts, TextColors);

		public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) =>
			new Bitmap(src.Sk.Resize(new SKImageInfo(dstWidth, dstHeight), filter ? SKFilterQuality.Medium : SKFilterQuality.None), src.Source, src.Texts, src.TextColors);

		public void Dispose() => Sk.Dispose();
	}

	public static class BitmapFactory
	{
		// decoded and scaled from the density of its folder to the screen's, as Android does; null when it can't be read
		public static Bitmap DecodeResource(Android.Content.Res.Resources res, int id)
		{
			try
			{
				var path = res.GetPath(id, out float density);
				var sk = SKBitmap.Decode(path);
				float scale = res.DisplayMetrics.Density / density;
				if (sk != null && scale != 1)
					sk = sk.Resize(new SKImageInfo((int)(sk.Width * scale + 0.5f), (int)(sk.Height * scale + 0.5f)), SKFilterQuality.Medium);
				return sk == null ? null : new Bitmap(sk, System.IO.Path.GetFileNameWithoutExtension(path));
			}
			catch (Exception) { return null; }
		}
	}

	public class Paint
	{
		internal readonly SKPaint Sk = new SKPaint();
		public enum Align { Left, Center, Right }
		public float TextSize { get => Sk.TextSize; set => Sk.TextSize = value; }
		public Align TextAlign { get => (Align)Sk.TextAlign; set => Sk.TextAlign = (SKTextAlign)value; }
		public bool AntiAlias { get => Sk.IsAntialias; set => Sk.IsAntialias = value; }
		public Color Color { get => new Color((int)(uint)Sk.Color); set => Sk.Color = (SKColor)(uint)(int)value; }
	}

	public class Canvas : IDisposable
	{
		readonly Bitmap bitmap;
		readonly SKCanvas sk;
		public Canvas(Bitmap bitmap) { this.bitmap = bitmap; sk = new SKCanvas(bitmap.Sk); }
		public int Width => bitmap.Width;
		public int Height => bitmap.Height;

		/// <summary>
		/// Besides drawing, records the text and the paint's colour in the bitmap's lists, which an
		/// Android Bitmap does not keep.
		/// </summary>
		public void DrawText(string text, float x, float y, Paint paint)
		{
			sk.DrawText(text, x, y, paint.Sk);
			sk.Flush();
			bitmap.Texts.Add(text);
			bitmap.TextColors.Add((int)paint.Color);
		}

		public void Dispose() => sk.Dispose();
	}
}
