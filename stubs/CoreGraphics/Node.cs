/*
 * Stand-in for the engine's scene-graph node (not the real engine): a tree of nodes with ids,
 * visibility, hover settings and effects; conversions through the nodes' translations; hit tests
 * that report the nearest hit target; invalidations raised on the root; GDI+ drawing of the tree.
 */
namespace Sony.RaldaVo.TextGen.CoreGraphics
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Xml.Serialization;
	using Sony.RaldaVo.TextGen.CorePrimitives;
	using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;

	public class Node
	{
		public delegate void InvalidationHandler(Node node, RectangleF rect, bool updateNow);
		public delegate void LayoutInvalidationHandler(Node node);
		public delegate void LayoutChangeHandler(Node node);

		public event InvalidationHandler Invalidated;
		public event LayoutInvalidationHandler LayoutInvalidated;
		public event LayoutChangeHandler LayoutChanged;

		/// <summary>
		/// A value that an animation can drive, such as "Opacity".
		/// </summary>
		public class Effect
		{
			private double value = 1.0;

			public double Value
			{
				get { return this.value; }
				set { this.value = value; }
			}
		}

		#region Data

		private string id = String.Empty;
		private bool visible = true;
		private object host = null;
		private Node parent = null;
		private List<Node> children = new List<Node>();
		private bool tabStop = false;
		private bool hitTarget = false;
		private bool noClip = false;
		private string activationTags = String.Empty;
		private bool animationDisabled = false;
		private int animationDisableCount = 0;
		private double hoverDelay = Macro.NotSet;
		private double hoverPersist = Macro.NotSet;
		private double hoverFadeIn = Macro.NotSet;
		private double hoverFadeOut = Macro.NotSet;
		private double opacity = Macro.NotSet;
		private string hoverChain = String.Empty;
		private string hoverCursor = String.Empty;
		private Dictionary<string, Effect> effects = new Dictionary<string, Effect>();

		#endregion

		#region Properties

		[XmlAttribute]
		public string Id
		{
			get { return id; }
			set { id = value; }
		}

		[XmlAttribute]
		public bool Visible
		{
			get { return visible; }
			set
			{
				if (visible != value)
				{
					visible = value;
					Invalidate();
					// what is drawn and hit changes: the host lists its topmost nodes again
					Root.RaiseLayoutChanged(this);
				}
			}
		}

		/// <summary>
		/// The root's host; null once the node has left the tree.
		/// </summary>
		[XmlIgnore]
		public object Host
		{
			get { return Root.host; }
			set { host = value; }
		}

		[XmlIgnore]
		public Node Parent
		{
			get { return parent; }
		}

		[XmlElement("CanvasNode", typeof(CanvasNode))]
		[XmlElement("RectangleNode", typeof(RectangleNode))]
		public List<Node> Children
		{
			get { return children; }
		}

		[XmlAttribute]
		public bool TabStop
		{
			get { return tabStop; }
			set { tabStop = value; }
		}

		/// <summary>
		/// A hit on this node or an inner node that is no hit target is reported as this node.
		/// </summary>
		[XmlAttribute]
		public bool HitTarget
		{
			get { return hitTarget; }
			set { hitTarget = value; }
		}

		/// <summary>
		/// The node escapes its parent's clip: the host draws and hit-tests it on top of the tree.
		/// </summary>
		[XmlAttribute]
		public bool NoClip
		{
			get { return noClip; }
			set { noClip = value; }
		}

		[XmlAttribute]
		public string ActivationTags
		{
			get { return activationTags; }
			set { activationTags = value; }
		}

		[XmlAttribute]
		public bool AnimationDisabled
		{
			get { return animationDisabled || animationDisableCount > 0 || (parent != null && parent.AnimationDisabled); }
			set { animationDisabled = value; }
		}

		[XmlAttribute]
		public double HoverDelay
		{
			get { return hoverDelay; }
			set { hoverDelay = value; }
		}

		[XmlAttribute]
		public double HoverPersist
		{
			get { return hoverPersist; }
			set { hoverPersist = value; }
		}

		[XmlAttribute]
		public double HoverFadeIn
		{
			get { return hoverFadeIn; }
			set { hoverFadeIn = value; }
		}

		[XmlAttribute]
		public double HoverFadeOut
		{
			get { return hoverFadeOut; }
			set { hoverFadeOut = value; }
		}

		[XmlAttribute]
		public double Opacity
		{
			get { return opacity; }
			set { opacity = value; }
		}

		[XmlAttribute]
		public string HoverChain
		{
			get { return hoverChain; }
			set { hoverChain = value; }
		}

		[XmlAttribute]
		public string HoverCursor
		{
			get { return hoverCursor; }
			set { hoverCursor = value; }
		}

		[XmlIgnore]
		public Dictionary<string, Effect> Effects
		{
			get { return effects; }
		}

		/// <summary>
		/// Handed to timeline rows, which call it after changing a value of the node.
		/// </summary>
		[XmlIgnore]
		public NodeHandler InvalidationDelegate
		{
			get { return new NodeHandler(InvalidateNode); }
		}

		[XmlIgnore]
		public virtual RectangleF BoundingBox
		{
			get { return RectangleF.Empty; }
		}

		private Node Root
		{
			get
			{
				Node node = this;
				while (node.parent != null)
					node = node.parent;
				return node;
			}
		}

		#endregion

		#region Tree

		public void AddEffect(string name, object parameters)
		{
			if (!effects.ContainsKey(name))
				effects.Add(name, new Effect());
		}

		public void Add(Node node)
		{
			Insert(children.Count, node, false);
		}

		public void Insert(int index, Node node, bool resort)
		{
			if (node.parent != null)
				node.parent.Remove(node);

			index = Math.Max(0, Math.Min(index, children.Count));
			children.Insert(index, node);
			node.parent = this;

			OnChildAdded(node);
			node.Invalidate();
			Root.RaiseLayoutInvalidated(node);
		}

		public void RemoveChildById(string id)
		{
			foreach (Node child in children)
			{
				if (child.Id == id)
				{
					Remove(child);
					return;
				}
			}
		}

		/// <summary>
		/// Children keep their order (the stand-in has no sort key); the layout is queued again.
		/// </summary>
		public void Resort()
		{
			Root.RaiseLayoutInvalidated(this);
		}

		internal void Remove(Node node)
		{
			node.Invalidate();
			children.Remove(node);
			node.parent = null;
			Root.RaiseLayoutInvalidated(this);
		}

		/// <summary>
		/// Lets a canvas lay out a child that joins it.
		/// </summary>
		protected virtual void OnChildAdded(Node node)
		{
		}

		public Node FindChildById(string id)
		{
			foreach (Node child in children)
			{
				if (child.Id == id)
					return child;

				Node found = child.FindChildById(id);
				if (found != null)
					return found;
			}

			return null;
		}

		public Node GetParentOfType(Type type)
		{
			return (parent == null) ? null : parent.ContainingNodeOfType(type);
		}

		public Node GetContainerOfType(Type type)
		{
			return ContainingNodeOfType(type);
		}

		public Node ContainingNodeOfType(Type type)
		{
			for (Node node = this; node != null; node = node.parent)
			{
				if (type.IsInstanceOfType(node))
					return node;
			}

			return null;
		}

		public bool IsDescendantOf(Node node)
		{
			for (Node n = this; n != null; n = n.parent)
			{
				if (n == node)
					return true;
			}

			return false;
		}

		/// <summary>
		/// Calls the handler on this node and its descendants, pre-order, or post-order when asked;
		/// when the handler returns false in pre-order, the node's children are skipped.
		/// </summary>
		public bool Traverse(NodeHandler handler, bool postOrder, bool reverse, params object[] args)
		{
			if (!postOrder && !handler(this, args))
				return true;

			List<Node> list = new List<Node>(children);
			if (reverse)
				list.Reverse();

			foreach (Node child in list)
				child.Traverse(handler, postOrder, reverse, args);

			if (postOrder)
				handler(this, args);

			return true;
		}

		/// <summary>
		/// Gives the nodes below this one their parent; the XML serializer fills the child lists
		/// directly.
		/// </summary>
		internal void AdoptChildren()
		{
			foreach (Node child in children)
			{
				child.parent = this;
				child.AdoptChildren();
			}
		}

		internal void DisableAnimationCount(bool disable)
		{
			animationDisableCount += disable ? 1 : -1;
		}

		#endregion

		#region Invalidation

		public void Invalidate()
		{
			Node root = Root;
			if (root.Invalidated != null)
				root.Invalidated(this, RectangleF.Empty, false);
		}

		private bool InvalidateNode(Node node, params object[] args)
		{
			node.Invalidate();
			return true;
		}

		internal void RaiseLayoutInvalidated(Node node)
		{
			if (LayoutInvalidated != null)
				LayoutInvalidated(node);
		}

		internal void RaiseLayoutChanged(Node node)
		{
			if (LayoutChanged != null)
				LayoutChanged(node);
		}

		#endregion

		#region Conversion

		/// <summary>
		/// Applies this node's own transform (node to parent) before the matrix.
		/// </summary>
		protected internal virtual void MultiplyLocal(Matrix2D m)
		{
		}

		/// <summary>
		/// Multiplies m by the transforms from this node (or, with flag 64, its parent) up to the
		/// root, stopping below the given node; flag 16 inverts the result.
		/// </summary>
		public void ConcatenateNodeMatrices(Matrix2D m, uint flags, Node stopAt)
		{
			List<Node> chain = new List<Node>();
			for (Node n = ((flags & 64u) != 0) ? parent : this; n != null && n != stopAt; n = n.parent)
				chain.Add(n);

			Matrix2D total = new Matrix2D();
			for (int i = chain.Count - 1; i >= 0; i--)
				chain[i].MultiplyLocal(total);

			if ((flags & 16u) != 0)
				total.Invert();

			m.Multiply(total);
		}

		public PointF Convert(PointF pt, uint flags)
		{
			return Convert(pt, flags, null);
		}

		public PointF Convert(PointF pt, uint flags, Node stopAt)
		{
			Matrix2D m = new Matrix2D();
			ConcatenateNodeMatrices(m, flags, stopAt);
			return m.TransformPoint(pt);
		}

		public RectangleF Convert(RectangleF rect, uint flags)
		{
			PointF p0 = Convert(rect.Location, flags);
			PointF p1 = Convert(new PointF(rect.Right, rect.Bottom), flags);
			return RectangleF.FromLTRB(Math.Min(p0.X, p1.X), Math.Min(p0.Y, p1.Y), Math.Max(p0.X, p1.X), Math.Max(p0.Y, p1.Y));
		}

		/// <summary>
		/// The node's box, and its descendants' when asked, through its own transform and the
		/// state's matrix.
		/// </summary>
		public RectangleF CalculateBoundingBox(GraphicsState gs, bool includeChildren)
		{
			Matrix2D m = gs.Matrix.Clone();
			MultiplyLocal(m);

			RectangleF box = RectangleF.Empty;
			RectangleF own = BoundingBox;
			if (!own.IsEmpty)
			{
				PointF p0 = m.TransformPoint(own.Location);
				PointF p1 = m.TransformPoint(new PointF(own.Right, own.Bottom));
				box = RectangleF.FromLTRB(Math.Min(p0.X, p1.X), Math.Min(p0.Y, p1.Y), Math.Max(p0.X, p1.X), Math.Max(p0.Y, p1.Y));
			}

			if (includeChildren)
			{
				GraphicsState inner = new GraphicsState(m);
				foreach (Node child in children)
				{
					RectangleF childBox = child.CalculateBoundingBox(inner, true);
					if (!childBox.IsEmpty)
						box = box.IsEmpty ? childBox : RectangleF.Union(box, childBox);
				}
			}

			return box;
		}

		public static Rectangle ConvertToBoundingRectangle(RectangleF rectf)
		{
			return Rectangle.FromLTRB((int)Math.Floor(rectf.Left), (int)Math.Floor(rectf.Top), (int)Math.Ceiling(rectf.Right), (int)Math.Ceiling(rectf.Bottom));
		}

		public static Rectangle MergeBoundingBox(Rectangle a, Rectangle b)
		{
			if (a.IsEmpty)
				return b;
			if (b.IsEmpty)
				return a;
			return Rectangle.Union(a, b);
		}

		#endregion

		#region Hit test

		public virtual bool Contains(float x, float y)
		{
			return BoundingBox.Contains(x, y);
		}

		public virtual Node PromoteSubhit(Node node, bool dragDropTest)
		{
			return node;
		}

		/// <summary>
		/// Hit-tests a client point; mx converts client points into this node's parent space.
		/// </summary>
		public Node onHittest(int x, int y, bool dropTest, Matrix2D mx)
		{
			Node deepest = HitDeepest(mx.TransformPoint(new PointF(x, y)), dropTest);
			if (deepest == null)
				return null;

			// the nearest hit target from the deepest node up, then each container may promote it
			Node hit = deepest;
			while (hit != null && !hit.HitTarget)
				hit = hit.parent;
			if (hit == null)
				hit = deepest;

			for (Node n = hit; n != null; n = n.parent)
				hit = n.PromoteSubhit(hit, dropTest);

			return hit;
		}

		private Node HitDeepest(PointF ptParent, bool dropTest)
		{
			if (!visible)
				return null;

			Matrix2D m = new Matrix2D();
			MultiplyLocal(m);
			m.Invert();
			PointF pt = m.TransformPoint(ptParent);

			bool self = Contains(pt.X, pt.Y);

			if (noClip || ClipChildren(pt))
			{
				for (int i = children.Count - 1; i >= 0; i--)
				{
					Node found = children[i].HitDeepest(pt, dropTest);
					if (found != null)
						return found;
				}
			}

			return self ? this : null;
		}

		/// <summary>
		/// True when the node's children may be hit at this local point.
		/// </summary>
		protected virtual bool ClipChildren(PointF pt)
		{
			return true;
		}

		#endregion

		#region Drawing

		public void OnDraw(GraphicsState gs)
		{
			OnDraw(gs, false, false, 0, 0);
		}

		/// <summary>
		/// Draws the node and its visible children. skipTopMost leaves out the NoClip nodes below
		/// this one (the host draws them last); the isometric pass offsets each level by the
		/// separation.
		/// </summary>
		public void OnDraw(GraphicsState gs, bool skipTopMost, bool isometric, int level, float separation)
		{
			if (!visible || (skipTopMost && level > 0 && noClip))
				return;

			float opacitySaved = gs.Opacity;
			GraphicsState.Pass passSaved = gs.CurrentPass;
			gs.PushMatrix();
			MultiplyLocal(gs.Matrix);
			if (isometric && level > 0)
				gs.Matrix.Translate(separation * 8, -separation * 8);
			gs.Opacity *= NodeOpacity;
			gs.CurrentPass = new GraphicsState.Pass(skipTopMost, isometric, level, separation);
			gs.Apply();

			DrawNode(gs);

			gs.PopMatrix();
			gs.Opacity = opacitySaved;
			gs.CurrentPass = passSaved;
			gs.Apply();
		}

		private float NodeOpacity
		{
			get
			{
				double value = 1.0;
				if (effects.ContainsKey("Opacity"))
					value *= effects["Opacity"].Value;
				if (!Macro.IsNaN(opacity))
					value *= opacity;
				return (float)Macro.bound(value, 0, 1);
			}
		}

		/// <summary>
		/// Draws the node itself and then its children, with the matrix already applied.
		/// </summary>
		protected virtual void DrawNode(GraphicsState gs)
		{
			DrawChildren(gs);
		}

		/// <summary>
		/// Draws the children one level down in the pass the node is drawn in.
		/// </summary>
		protected void DrawChildren(GraphicsState gs)
		{
			GraphicsState.Pass pass = gs.CurrentPass;
			foreach (Node child in new List<Node>(children))
				child.OnDraw(gs, pass.SkipTopMost, pass.Isometric, pass.Level + 1, pass.Separation);
		}

		#endregion
	}
}
