/*
 * Stand-in for the engine's layout types (not the real engine): a rectangle of LayoutValues
 * resolved against the parent's size. Absolute and Pixel are pixels; Relative and Percentage are
 * fractions of the parent (1.0 = the whole parent); a value may add a second part.
 */
namespace Sony.RaldaVo.TextGen.CoreGraphics.Layout
{
	using System;
	using System.Drawing;
	using System.Xml.Serialization;

	public class LayoutValue : ICloneable
	{
		public enum UnitType
		{
			Absolute,
			Relative,
			Percentage,
			Pixel
		}

		private double value = 0;
		private UnitType unit = UnitType.Absolute;
		private double value2 = 0;
		private UnitType unit2 = UnitType.Pixel;

		public LayoutValue()
		{
		}

		public LayoutValue(double value, UnitType unit)
		{
			this.value = value;
			this.unit = unit;
		}

		public LayoutValue(double value, UnitType unit, double value2, UnitType unit2)
			: this(value, unit)
		{
			this.value2 = value2;
			this.unit2 = unit2;
		}

		[XmlAttribute]
		public double Value
		{
			get { return value; }
			set { this.value = value; }
		}

		[XmlAttribute]
		public UnitType Unit
		{
			get { return unit; }
			set { unit = value; }
		}

		[XmlAttribute]
		public double Value2
		{
			get { return value2; }
			set { value2 = value; }
		}

		[XmlAttribute]
		public UnitType Unit2
		{
			get { return unit2; }
			set { unit2 = value; }
		}

		public object Clone()
		{
			return MemberwiseClone();
		}

		private static double Part(double v, UnitType u, double parent)
		{
			return (u == UnitType.Relative || u == UnitType.Percentage) ? v * parent : v;
		}

		/// <summary>
		/// Resolves the value in pixels against the parent's length.
		/// </summary>
		public double Resolve(double parent)
		{
			return Part(value, unit, parent) + Part(value2, unit2, parent);
		}
	}

	/// <summary>
	/// Cloneable, so that each widget styled by a stylesheet gets a rectangle of its own.
	/// </summary>
	public class LayoutRectangle : ICloneable
	{
		private LayoutValue left = null;
		private LayoutValue top = null;
		private LayoutValue width = null;
		private LayoutValue height = null;

		public LayoutRectangle()
		{
		}

		public LayoutRectangle(LayoutValue width, LayoutValue height)
		{
			this.width = width;
			this.height = height;
		}

		public LayoutRectangle(LayoutValue left, LayoutValue top, LayoutValue width, LayoutValue height)
			: this(width, height)
		{
			this.left = left;
			this.top = top;
		}

		/// <summary>
		/// The line width, scroll increment and page scroll share are not laid out by this stand-in.
		/// </summary>
		public LayoutRectangle(LayoutValue width, LayoutValue height, LayoutValue lineWidth, LayoutValue scrollIncrement, LayoutValue pageScrollPercentage)
			: this(width, height)
		{
		}

		public object Clone()
		{
			return new LayoutRectangle(Copy(left), Copy(top), Copy(width), Copy(height));
		}

		private static LayoutValue Copy(LayoutValue value)
		{
			return (value == null) ? null : (LayoutValue)value.Clone();
		}

		public LayoutValue Left
		{
			get { return left; }
			set { left = value; }
		}

		public LayoutValue Top
		{
			get { return top; }
			set { top = value; }
		}

		public LayoutValue Width
		{
			get { return width; }
			set { width = value; }
		}

		public LayoutValue Height
		{
			get { return height; }
			set { height = value; }
		}

		/// <summary>
		/// Resolves the rectangle against the parent's width and height; a missing width or height
		/// takes the given size.
		/// </summary>
		public RectangleF GetRectangle(double emSize, float parentWidth, float parentHeight, SizeF size)
		{
			return new RectangleF(
				(left == null) ? 0f : (float)left.Resolve(parentWidth),
				(top == null) ? 0f : (float)top.Resolve(parentHeight),
				(width == null) ? size.Width : (float)width.Resolve(parentWidth),
				(height == null) ? size.Height : (float)height.Resolve(parentHeight));
		}
	}

	public class LayoutBox
	{
		private LayoutRectangle contentRectangle = null;

		public LayoutRectangle ContentRectangle
		{
			get { return contentRectangle; }
			set { contentRectangle = value; }
		}

		public RectangleF GetContentRectangle(double emSize, float parentWidth, float parentHeight, SizeF size, bool includeMargins)
		{
			if (contentRectangle == null)
				return new RectangleF(0, 0, parentWidth, parentHeight);

			return contentRectangle.GetRectangle(emSize, parentWidth, parentHeight, size);
		}
	}

	public class LayoutSize
	{
	}

	public class LayoutFrame
	{
	}

	public class LayoutPosition
	{
	}
}
