// Stand-in for SkiaSharp.Views.Forms: SKCanvasView painting into a real raster SKSurface of its size in pixels, keeping the last picture.
using System;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
	public class SKPaintSurfaceEventArgs : EventArgs
	{
		public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info) { Surface = surface; Info = info; }
		public SKSurface Surface { get; }
		public SKImageInfo Info { get; }
	}

	public class SKCanvasView : View
	{
		double drawnWidth, drawnHeight;

		public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

		// what the last paint drew (null until the view has had a size); the device prints/saves it
		public SKImage LastImage { get; private set; }

		public void InvalidateSurface() => Draw();

		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);
			if (width != drawnWidth || height != drawnHeight) Draw();
		}

		void Draw()
		{
			if (Width <= 0 || Height <= 0) return;
			double density = 1;
			try { density = Device.Info?.ScalingFactor ?? 1; } catch (InvalidOperationException) { }
			var info = new SKImageInfo((int)Math.Round(Width * density), (int)Math.Round(Height * density));
			if (info.Width <= 0 || info.Height <= 0) return;
			drawnWidth = Width;
			drawnHeight = Height;
			using (var surface = SKSurface.Create(info))
			{
				surface.Canvas.Clear(SKColors.Transparent);
				PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
				surface.Canvas.Flush();
				LastImage = surface.Snapshot();
			}
		}
	}

	public static class Extensions
	{
		public static SKColor ToSKColor(this Color color) => new SKColor((byte)(color.R * 255), (byte)(color.G * 255), (byte)(color.B * 255), (byte)(color.A * 255));
	}
}
