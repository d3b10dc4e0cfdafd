/*
 * Stand-in for the engine's canvas node (not the real engine): a node with a layout box resolved
 * against its parent, translations (layout, transform, animation), a skin read from XML, a data
 * context, a fill colour, clipping, and autoscroll events raised when its content overflows.
 */
namespace Sony.RaldaVo.TextGen.CoreGraphics
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Xml.Serialization;
	using Sony.RaldaVo.TextGen.CorePrimitives;
	using Sony.RaldaVo.TextGen.CoreGraphics.Layout;
	using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;

	public class CanvasNode : Node
	{
		public delegate void AddScrollHandler(CanvasNode canvas, double heightInner, double heightOuter);
		public delegate void RemoveScrollHandler(CanvasNode canvas);

		public event AddScrollHandler AddScroll;
		public event RemoveScrollHandler RemoveScroll;
		public event DrawHandler PreDraw;
		public event DrawHandler PostDraw;

		#region Data

		private CanvasNode skin = null;
		private LayoutBox box = new LayoutBox();
		private SizeF dimensions = SizeF.Empty;
		private double emSize = 10.0;
		private Matrix2D transform = new Matrix2D();
		private Matrix2D layoutTransform = new Matrix2D();
		private Matrix2D animationTransform = new Matrix2D();
		private bool autoScroll = false;
		private bool autoHover = false;
		private bool autoPress = false;
		private bool byPassFilterNodes = false;
		private bool notificationEnabled = true;
		private LayoutRectangle overlayRectangle = null;
		private OverlayNode.Properties overlayProperties = OverlayNode.Properties.None;
		private string binding = String.Empty;
		private object dataContext = null;
		private string fill = String.Empty;

		#endregion

		public CanvasNode()
		{
		}

		public CanvasNode(string id)
		{
			Id = id;
		}

		#region Properties

		[XmlIgnore]
		public CanvasNode Skin
		{
			get { return skin; }
		}

		public LayoutBox Box
		{
			get { return box; }
			set { box = value; }
		}

		[XmlIgnore]
		public SizeF Dimensions
		{
			get { return dimensions; }
		}

		[XmlAttribute]
		public double EmSize
		{
			get { return emSize; }
			set { emSize = value; }
		}

		[XmlIgnore]
		public Matrix2D Transform
		{
			get { return transform; }
		}

		[XmlIgnore]
		public Matrix2D LayoutTransform
		{
			get { return layoutTransform; }
		}

		[XmlIgnore]
		public Matrix2D AnimationTransform
		{
			get { return animationTransform; }
		}

		[XmlIgnore]
		public RectangleF RectangleF
		{
			get { return new RectangleF(PointF.Empty, dimensions); }
		}

		public override RectangleF BoundingBox
		{
			get { return RectangleF; }
		}

		[XmlAttribute]
		public bool AutoScroll
		{
			get { return autoScroll; }
			set { autoScroll = value; }
		}

		[XmlAttribute]
		public bool AutoHover
		{
			get { return autoHover; }
			set { autoHover = value; }
		}

		[XmlAttribute]
		public bool AutoPress
		{
			get { return autoPress; }
			set { autoPress = value; }
		}

		[XmlAttribute]
		public bool ByPassFilterNodes
		{
			get { return byPassFilterNodes; }
			set { byPassFilterNodes = value; }
		}

		[XmlIgnore]
		public bool NotificationEnabled
		{
			get { return notificationEnabled; }
			set { notificationEnabled = value; }
		}

		public LayoutRectangle OverlayRectangle
		{
			get { return overlayRectangle; }
			set { overlayRectangle = value; }
		}

		[XmlAttribute]
		public OverlayNode.Properties OverlayProperties
		{
			get { return overlayProperties; }
			set { overlayProperties = value; }
		}

		/// <summary>
		/// Fill colour of the canvas: a colour name, "#RRGGBB" or "#AARRGGBB"; empty draws nothing.
		/// </summary>
		[XmlAttribute]
		public string Fill
		{
			get { return fill; }
			set { fill = value; }
		}

		[XmlAttribute]
		public string Binding
		{
			get { return binding; }
			set { binding = value; }
		}

		[XmlIgnore]
		public object DataContext
		{
			get { return dataContext; }
			set
			{
				dataContext = value;
				OnDataContextChange(false);
			}
		}

		/// <summary>
		/// The node's own data context, else the nearest one of its containers.
		/// </summary>
		[XmlIgnore]
		public object ActiveDataContext
		{
			get
			{
				for (Node node = this; node != null; node = node.Parent)
				{
					CanvasNode canvas = node as CanvasNode;
					if (canvas != null && canvas.dataContext != null)
						return canvas.dataContext;
				}

				return null;
			}
		}

		#endregion

		#region Skin and data

		/// <summary>
		/// Reads a skin (a canvas tree in XML) from a file, or with a resource space from a manifest
		/// resource of its assembly, and sets it.
		/// </summary>
		public void LoadSkin(object resourceSpace, string path, string id)
		{
			CanvasNode canvas = (CanvasNode)SerializerCache.Deserialize(resourceSpace, path, typeof(CanvasNode));
			canvas.AdoptChildren();
			SetSkin(canvas, id);
		}

		protected virtual void SetSkin(CanvasNode canvas, string id)
		{
			if (skin != null)
				Remove(skin);

			canvas.Id = id;
			skin = canvas;
			Insert(0, canvas, false);
		}

		/// <summary>
		/// Tells the canvases below that their data context may have changed.
		/// </summary>
		public virtual void OnDataContextChange(bool updateOnly)
		{
			foreach (Node child in new List<Node>(Children))
			{
				CanvasNode canvas = child as CanvasNode;
				if (canvas != null)
					canvas.OnDataContextChange(updateOnly);
			}
		}

		public void DisableAnimations(bool disable)
		{
			DisableAnimationCount(disable);
		}

		#endregion

		#region Layout

		/// <summary>
		/// Moves the canvas's children into the container and adds the container.
		/// </summary>
		public void AddContainer(CanvasNode container)
		{
			foreach (Node child in new List<Node>(Children))
				container.Add(child);

			Add(container);
		}

		public void NotifyScrollVisibilityChange(bool visible, double margin, LayoutValue.UnitType unit)
		{
		}

		/// <summary>
		/// Gives the canvas a fixed size (an infinite height follows the content) and lays it out.
		/// </summary>
		public void Resize(float width, float height)
		{
			LayoutRectangle rect = new LayoutRectangle();
			if (box.ContentRectangle != null)
			{
				rect.Left = box.ContentRectangle.Left;
				rect.Top = box.ContentRectangle.Top;
			}
			rect.Width = new LayoutValue(width, LayoutValue.UnitType.Pixel);
			rect.Height = float.IsInfinity(height) ? null : new LayoutValue(height, LayoutValue.UnitType.Pixel);
			box.ContentRectangle = rect;

			ApplyLayoutChange();
		}

		/// <summary>
		/// Lays the canvas out again in its parent and reports the change to the root.
		/// </summary>
		public void ApplyLayoutChange()
		{
			Invalidate();

			CanvasNode container = (CanvasNode)GetParentOfType(typeof(CanvasNode));
			if (container == null || overlayProperties != OverlayNode.Properties.OverlayWidth)
				LayoutIn((container == null) ? dimensions : container.ChildArea);
			else
				container.LayoutChildren();

			Invalidate();

			Node root = this;
			while (root.Parent != null)
				root = root.Parent;
			root.RaiseLayoutChanged(this);
		}

		protected override void OnChildAdded(Node node)
		{
			if (dimensions.Width > 0 || dimensions.Height > 0)
				LayoutChildren();
		}

		/// <summary>
		/// The area that children are laid out in: the canvas less a visible overlay at its right.
		/// </summary>
		private SizeF ChildArea
		{
			get { return new SizeF(dimensions.Width - OverlayWidth, dimensions.Height); }
		}

		private float OverlayWidth
		{
			get
			{
				foreach (CanvasNode canvas in Canvases(this))
				{
					if (canvas.overlayProperties == OverlayNode.Properties.OverlayWidth && canvas.Visible)
						return canvas.NaturalWidth;
				}

				return 0f;
			}
		}

		/// <summary>
		/// An overlay's width: its skin's width, else 16 pixels.
		/// </summary>
		private float NaturalWidth
		{
			get
			{
				if (skin != null && skin.box.ContentRectangle != null && skin.box.ContentRectangle.Width != null)
					return (float)skin.box.ContentRectangle.Width.Resolve(0);
				return 16f;
			}
		}

		/// <summary>
		/// The canvases below a node, looking through nodes that are not canvases.
		/// </summary>
		private static List<CanvasNode> Canvases(Node node)
		{
			List<CanvasNode> list = new List<CanvasNode>();
			foreach (Node child in node.Children)
			{
				if (child is CanvasNode)
					list.Add((CanvasNode)child);
				else
					list.AddRange(Canvases(child));
			}
			return list;
		}

		private void LayoutIn(SizeF parentSize)
		{
			RectangleF rect = box.GetContentRectangle(emSize, parentSize.Width, parentSize.Height, new SizeF(parentSize.Width, 0), true);
			layoutTransform.Offset = rect.Location;
			dimensions = rect.Size;
			LayoutChildren();
		}

		private void LayoutChildren()
		{
			SizeF area = ChildArea;
			float content = 0f;

			foreach (CanvasNode canvas in Canvases(this))
			{
				if (canvas.overlayProperties == OverlayNode.Properties.OverlayWidth)
					continue;

				canvas.LayoutIn(area);
				content = Math.Max(content, canvas.layoutTransform.Offset.Y + canvas.dimensions.Height);
			}

			// a missing height follows the content
			if (box.ContentRectangle != null && box.ContentRectangle.Height == null)
				dimensions.Height = content;

			foreach (CanvasNode canvas in Canvases(this))
			{
				if (canvas.overlayProperties != OverlayNode.Properties.OverlayWidth)
					continue;

				float width = canvas.NaturalWidth;
				float height = dimensions.Height;
				if (canvas.box.ContentRectangle != null && canvas.box.ContentRectangle.Height != null)
					height = (float)canvas.box.ContentRectangle.Height.Resolve(dimensions.Height);

				canvas.layoutTransform.Offset = new PointF(dimensions.Width - width, 0);
				canvas.dimensions = new SizeF(width, height);
				canvas.LayoutChildren();
			}

			if (autoScroll)
			{
				if (content > dimensions.Height + 0.5f)
				{
					if (AddScroll != null)
						AddScroll(this, content, dimensions.Height);
				}
				else if (RemoveScroll != null)
					RemoveScroll(this);
			}
		}

		#endregion

		#region Search

		/// <summary>
		/// The nodes below this one of the type, in tree order, optionally only visible ones (whose
		/// hidden subtrees are skipped) and tab stops.
		/// </summary>
		private void Collect(Node node, Type type, bool visibleOnly, bool tabStopOnly, List<Node> list)
		{
			foreach (Node child in node.Children)
			{
				if (visibleOnly && !child.Visible)
					continue;
				if (type.IsInstanceOfType(child) && (!tabStopOnly || child.TabStop))
					list.Add(child);
				Collect(child, type, visibleOnly, tabStopOnly, list);
			}
		}

		public int FindIndexByCriteria(Type type, bool visibleOnly, bool tabStopOnly, Node node)
		{
			List<Node> list = new List<Node>();
			Collect(this, type, visibleOnly, tabStopOnly, list);
			return list.IndexOf(node);
		}

		public Node FindByCriteria(Type type, bool visibleOnly, bool tabStopOnly, int index)
		{
			List<Node> list = new List<Node>();
			Collect(this, type, visibleOnly, tabStopOnly, list);
			return (index >= 0 && index < list.Count) ? list[index] : null;
		}

		public int FindCountByCriteria(Type type, bool visibleOnly, bool tabStopOnly)
		{
			List<Node> list = new List<Node>();
			Collect(this, type, visibleOnly, tabStopOnly, list);
			return list.Count;
		}

		#endregion

		#region Hit test and drawing

		public Node OnHittest(int x, int y, bool dropTest)
		{
			Matrix2D mx = new Matrix2D();
			ConcatenateNodeMatrices(mx, 91u, null);
			return onHittest(x, y, dropTest, mx);
		}

		protected internal override void MultiplyLocal(Matrix2D m)
		{
			m.Multiply(layoutTransform);
			m.Multiply(transform);
			m.Multiply(animationTransform);
		}

		protected override bool ClipChildren(PointF pt)
		{
			return RectangleF.Contains(pt);
		}

		public static RectangleF ConvertToRectangle(Rectangle rect)
		{
			return new RectangleF(rect.X, rect.Y, rect.Width, rect.Height);
		}

		/// <summary>
		/// Lays the tree out and lists the NoClip nodes under visible parents, which the host draws
		/// and hit-tests on top.
		/// </summary>
		public void PrepForDraw(GraphicsState gs, List<Node> topMost)
		{
			topMost.Clear();
			CollectTopMost(this, topMost);
		}

		private static void CollectTopMost(Node node, List<Node> topMost)
		{
			foreach (Node child in node.Children)
			{
				if (child.NoClip)
					topMost.Add(child);
				else if (child.Visible)
					CollectTopMost(child, topMost);
			}
		}

		protected override void DrawNode(GraphicsState gs)
		{
			if (PreDraw != null)
				PreDraw(gs);

			if (fill != String.Empty && gs.Graphics != null)
			{
				using (SolidBrush brush = new SolidBrush(FillColor(fill, gs.Opacity)))
					gs.Graphics.FillRectangle(brush, RectangleF);
			}

			System.Drawing.Drawing2D.GraphicsState saved = null;
			if (gs.Graphics != null && !NoClip)
			{
				saved = gs.Graphics.Save();
				gs.Graphics.IntersectClip(RectangleF);
			}

			DrawChildren(gs);

			if (saved != null)
				gs.Graphics.Restore(saved);
			gs.Apply();

			if (PostDraw != null)
				PostDraw(gs);
		}

		internal static Color FillColor(string text, float opacity)
		{
			Color color = (text.StartsWith("#") && text.Length == 9) ? Color.FromArgb(System.Convert.ToInt32(text.Substring(1), 16)) : ColorTranslator.FromHtml(text);
			return Color.FromArgb((int)(color.A * opacity), color);
		}

		#endregion
	}
}
