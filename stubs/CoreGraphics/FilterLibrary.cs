/*
 * Stand-in for the engine's filter library (not the real engine): filter settings, and a mask
 * that fades an image's alpha with the distance from its centre.
 */
namespace Sony.RaldaVo.TextGen.CoreGraphics.FilterLibrary
{
	using System;

	public class StandardFilter
	{
		public enum FilterUnit
		{
			Normalized,
			Pixel
		}

		private FilterUnit defaultUnitType = FilterUnit.Normalized;

		public FilterUnit DefaultUnitType
		{
			get { return defaultUnitType; }
			set { defaultUnitType = value; }
		}
	}

	public class MaskDefinition
	{
		public enum Type
		{
			MagicCircle
		}
	}

	public class WipeMask : StandardFilter
	{
		private double angle = 0;
		private double progress = 0;
		private double falloff = 0;
		private bool alphaMask = false;

		public double Angle
		{
			get { return angle; }
			set { angle = value; }
		}

		public double Progress
		{
			get { return progress; }
			set { progress = value; }
		}

		public double Falloff
		{
			get { return falloff; }
			set { falloff = value; }
		}

		public bool AlphaMask
		{
			get { return alphaMask; }
			set { alphaMask = value; }
		}
	}

	public class SimpleMask
	{
		public enum MaskMode
		{
			AlphaGraphToBlack
		}

		private WipeMask mask = new WipeMask();

		public SimpleMask(MaskDefinition.Type type, MaskMode mode)
		{
		}

		public StandardFilter Mask
		{
			get { return mask; }
		}

		/// <summary>
		/// Scales each premultiplied pixel by the circular wipe: full inside the progress radius,
		/// fading to none over the falloff (distances normalized to the corner).
		/// </summary>
		public void Process(ImageLock image, double amount)
		{
			byte[] pixels = image.Pixels;
			double cx = image.Width / 2.0;
			double cy = image.Height / 2.0;
			double corner = Math.Sqrt(cx * cx + cy * cy);

			for (int y = 0; y < image.Height; y++)
			{
				for (int x = 0; x < image.Width; x++)
				{
					double d = Math.Sqrt((x + 0.5 - cx) * (x + 0.5 - cx) + (y + 0.5 - cy) * (y + 0.5 - cy)) / corner;
					double factor = (mask.Falloff > 0) ? (mask.Progress + mask.Falloff / 2 - d) / mask.Falloff : (d <= mask.Progress ? 1 : 0);
					factor = 1 - amount * (1 - Math.Max(0, Math.Min(1, factor)));

					// premultiplied: colour and alpha scale together
					for (int i = (y * image.Width + x) * 4, end = i + 4; i < end; i++)
						pixels[i] = (byte)(pixels[i] * factor);
				}
			}
		}
	}

	public class DropShadow : StandardFilter
	{
		private XmlColorFloat color = XmlColorFloat.FromArgb(255, 0, 0, 0);
		private double amount = 0;
		private double horizontalOffset = 0;
		private double verticalOffset = 0;

		public XmlColorFloat Color
		{
			get { return color; }
			set { color = value; }
		}

		public double Amount
		{
			get { return amount; }
			set { amount = value; }
		}

		public double HorizontalOffset
		{
			get { return horizontalOffset; }
			set { horizontalOffset = value; }
		}

		public double VerticalOffset
		{
			get { return verticalOffset; }
			set { verticalOffset = value; }
		}
	}
}
