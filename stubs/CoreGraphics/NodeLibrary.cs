/*
 * Stand-in for the engine's node library (not the real engine): overlay placement flags, a
 * rectangle drawn with a fill and stroke, and a filter node that draws a plain offset shadow.
 */
namespace Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary
{
	using System;
	using System.Drawing;
	using System.Xml.Serialization;
	using Sony.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
	using Sony.RaldaVo.TextGen.CoreGraphics.ShaderLibrary;

	public class OverlayNode : Node
	{
		/// <summary>
		/// OverlayWidth puts a canvas at its parent's right edge, and the parent's other children
		/// beside it.
		/// </summary>
		public enum Properties
		{
			None,
			Invisible,
			OverlayWidth
		}
	}

	public class RectangleNode : Node
	{
		private RectangleF rectangle = RectangleF.Empty;
		private float xRadius = 0;
		private float yRadius = 0;
		private ShapeNodeStyle style = null;

		public RectangleF RectangleF
		{
			get { return rectangle; }
			set { rectangle = value; }
		}

		[XmlAttribute]
		public float XRadius
		{
			get { return xRadius; }
			set { xRadius = value; }
		}

		[XmlAttribute]
		public float YRadius
		{
			get { return yRadius; }
			set { yRadius = value; }
		}

		[XmlIgnore]
		public ShapeNodeStyle Style
		{
			get { return style; }
			set { style = value; }
		}

		public override RectangleF BoundingBox
		{
			get { return rectangle; }
		}

		protected override void DrawNode(GraphicsState gs)
		{
			if (style != null && gs.Graphics != null)
			{
				using (SolidBrush brush = new SolidBrush(Color.FromArgb((int)(style.Fill.A * gs.Opacity), style.Fill)))
					gs.Graphics.FillRectangle(brush, rectangle);
				using (Pen pen = new Pen(Color.FromArgb((int)(style.Stroke.A * gs.Opacity), style.Stroke), style.Width))
					gs.Graphics.DrawRectangle(pen, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
			}

			DrawChildren(gs);
		}
	}

	public class FilterNode : Node
	{
		private StandardFilter filter;

		public FilterNode(StandardFilter filter)
		{
			this.filter = filter;
		}

		/// <summary>
		/// A drop shadow is drawn as the children's box in the shadow colour, at the offset.
		/// </summary>
		protected override void DrawNode(GraphicsState gs)
		{
			DropShadow shadow = filter as DropShadow;
			if (shadow != null && gs.Graphics != null)
			{
				RectangleF box = RectangleF.Empty;
				foreach (Node child in Children)
				{
					if (child.Visible)
					{
						RectangleF childBox = child.CalculateBoundingBox(new GraphicsState(), true);
						box = box.IsEmpty ? childBox : RectangleF.Union(box, childBox);
					}
				}

				box.Offset((float)shadow.HorizontalOffset, (float)shadow.VerticalOffset);
				Color color = shadow.Color.ToColor();
				using (SolidBrush brush = new SolidBrush(Color.FromArgb((int)(color.A * gs.Opacity), color)))
					gs.Graphics.FillRectangle(brush, box);
			}

			DrawChildren(gs);
		}
	}
}

namespace Sony.RaldaVo.TextGen.CoreGraphics.ShaderLibrary
{
	using System.Drawing;

	public class ShapeNodeStyle
	{
		private Color fill;
		private Color stroke;
		private float width;

		public ShapeNodeStyle(Color fill, Color stroke, float width)
		{
			this.fill = fill;
			this.stroke = stroke;
			this.width = width;
		}

		public Color Fill
		{
			get { return fill; }
		}

		public Color Stroke
		{
			get { return stroke; }
		}

		public float Width
		{
			get { return width; }
		}
	}
}
