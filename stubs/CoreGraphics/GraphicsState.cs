/*
 * Stand-in for the engine's drawing state (not the real engine): a Graphics with a matrix stack,
 * a text rendering hint stack and the opacity of the node being drawn.
 */
namespace Sony.RaldaVo.TextGen.CoreGraphics
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Drawing.Text;

	public class GraphicsState
	{
		private Graphics graphics = null;
		private Matrix2D matrix = new Matrix2D();
		private Stack<Matrix2D> matrices = new Stack<Matrix2D>();
		private Stack<TextRenderingHint> hints = new Stack<TextRenderingHint>();
		private float opacity = 1f;
		private Pass pass = new Pass(false, false, 0, 0);

		/// <summary>
		/// The drawing pass a node is drawn in: whether NoClip nodes are left out, and the isometric
		/// level and separation.
		/// </summary>
		internal class Pass
		{
			public readonly bool SkipTopMost;
			public readonly bool Isometric;
			public readonly int Level;
			public readonly float Separation;

			public Pass(bool skipTopMost, bool isometric, int level, float separation)
			{
				SkipTopMost = skipTopMost;
				Isometric = isometric;
				Level = level;
				Separation = separation;
			}
		}

		public GraphicsState()
		{
		}

		public GraphicsState(Graphics graphics)
		{
			this.graphics = graphics;
		}

		public GraphicsState(Matrix2D matrix)
		{
			this.matrix = matrix.Clone();
		}

		public Matrix2D Matrix
		{
			get { return matrix; }
		}

		public Graphics Graphics
		{
			get { return graphics; }
		}

		internal float Opacity
		{
			get { return opacity; }
			set { opacity = value; }
		}

		internal Pass CurrentPass
		{
			get { return pass; }
			set { pass = value; }
		}

		public void PushMatrix()
		{
			matrices.Push(matrix.Clone());
		}

		/// <summary>
		/// Saves the matrix, then replaces it or applies the given one before it.
		/// </summary>
		public void PushMatrix(Matrix2D m, bool replace)
		{
			PushMatrix();

			if (replace)
				matrix = m.Clone();
			else
				matrix.Multiply(m);
		}

		public void PopMatrix()
		{
			matrix = matrices.Pop();
		}

		public void PushTextRenderingHint(TextRenderingHint hint)
		{
			if (graphics != null)
			{
				hints.Push(graphics.TextRenderingHint);
				graphics.TextRenderingHint = hint;
			}
		}

		public void PopTextRenderingHint()
		{
			if (graphics != null)
				graphics.TextRenderingHint = hints.Pop();
		}

		/// <summary>
		/// Hands the current matrix to the Graphics before drawing.
		/// </summary>
		internal void Apply()
		{
			if (graphics != null)
				graphics.Transform = matrix.Matrix;
		}
	}
}
