/*
 * Stand-in for the engine's small drawing types (not the real engine): node delegates,
 * conversion flags, pixel format, colours and a translation matrix over System.Drawing.
 */
namespace Sony.RaldaVo.TextGen.CoreGraphics
{
	using System;
	using System.Drawing;
	using System.Drawing.Drawing2D;

	public delegate bool NodeHandler(Node node, params object[] args);

	public delegate void DrawHandler(GraphicsState gs);

	/// <summary>
	/// Flags of Node.Convert: Global (11) converts from a node to the client; 16 inverts the
	/// conversion; 64 leaves the node's own transform out (bounding boxes and matrices).
	/// </summary>
	public enum Conversion : uint
	{
		Global = 11,
	}

	public enum PixelFormat
	{
		BGRA32
	}

	public class XmlColor
	{
	}

	public class XmlColorFloat
	{
		private float a;
		private float r;
		private float g;
		private float b;

		public static XmlColorFloat FromArgb(int a, int r, int g, int b)
		{
			XmlColorFloat color = new XmlColorFloat();
			color.a = a / 255f;
			color.r = r / 255f;
			color.g = g / 255f;
			color.b = b / 255f;
			return color;
		}

		public Color ToColor()
		{
			return Color.FromArgb((int)(a * 255), (int)(r * 255), (int)(g * 255), (int)(b * 255));
		}
	}

	public class Matrix2D
	{
		private Matrix matrix = new Matrix();

		public void Reset()
		{
			matrix.Reset();
		}

		public void Translate(float x, float y)
		{
			matrix.Translate(x, y);
		}

		/// <summary>
		/// Applies the given matrix before this one.
		/// </summary>
		public void Multiply(Matrix2D m)
		{
			matrix.Multiply(m.matrix, MatrixOrder.Prepend);
		}

		public PointF TransformPoint(PointF pt)
		{
			PointF[] pts = new PointF[] { pt };
			matrix.TransformPoints(pts);
			return pts[0];
		}

		/// <summary>
		/// The translation part; the stand-in only translates.
		/// </summary>
		public PointF Offset
		{
			get { return new PointF(matrix.OffsetX, matrix.OffsetY); }
			set { matrix = new Matrix(1, 0, 0, 1, value.X, value.Y); }
		}

		internal Matrix2D Clone()
		{
			Matrix2D m = new Matrix2D();
			m.matrix = matrix.Clone();
			return m;
		}

		internal void Invert()
		{
			matrix.Invert();
		}

		internal Matrix Matrix
		{
			get { return matrix; }
		}
	}
}
