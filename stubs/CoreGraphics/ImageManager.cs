/*
 * Stand-in for the engine's image store (not the real engine): an ImageLock is a pinned BGRA
 * buffer with premultiplied alpha, and a Bitmap made from it shares its pixels (libgdiplus draws
 * a premultiplied bitmap in place; a plain ARGB one it copies).
 */
namespace Sony.RaldaVo.TextGen.CoreGraphics
{
	using System;
	using System.Drawing;
	using System.Runtime.InteropServices;

	public class ImageLock : IDisposable
	{
		private byte[] pixels;
		private GCHandle handle;
		private int width;
		private int height;

		internal ImageLock(int width, int height)
		{
			this.width = width;
			this.height = height;
			pixels = new byte[width * height * 4];
			handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
		}

		public int Width
		{
			get { return width; }
		}

		public int Height
		{
			get { return height; }
		}

		internal byte[] Pixels
		{
			get { return pixels; }
		}

		internal IntPtr Scan0
		{
			get { return handle.AddrOfPinnedObject(); }
		}

		public void Dispose()
		{
			if (handle.IsAllocated)
				handle.Free();
		}
	}

	public class ImageManager
	{
		private static ImageManager instance = new ImageManager();

		public static ImageManager Instance
		{
			get { return instance; }
		}

		public ImageLock GetFilledImageLock(int width, int height, PixelFormat format, Color color)
		{
			ImageLock imageLock = new ImageLock(width, height);
			byte[] pixels = imageLock.Pixels;

			for (int i = 0; i < pixels.Length; i += 4)
			{
				pixels[i] = (byte)(color.B * color.A / 255);
				pixels[i + 1] = (byte)(color.G * color.A / 255);
				pixels[i + 2] = (byte)(color.R * color.A / 255);
				pixels[i + 3] = color.A;
			}

			return imageLock;
		}

		public Bitmap BitmapFromImageLock(ImageLock imageLock)
		{
			return new Bitmap(imageLock.Width, imageLock.Height, imageLock.Width * 4, System.Drawing.Imaging.PixelFormat.Format32bppPArgb, imageLock.Scan0);
		}
	}
}
