using System;
using System.Collections.Generic;
using System.Text;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using Sony.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using Sony.RaldaVo.TextGen.CoreGraphics.ShaderLibrary;
using Sony.RaldaVo.TextGen.CoreGraphics.Layout;
using Sony.RaldaVo.TextGen.CoreGraphics.Timeline;
using System.Windows.Forms;
using System.Drawing;
using Sony.RaldaVo.TextGen.CorePrimitives;

namespace Sony.RaldaVo.TextGen.CoreUI
{
	public class Widget : CanvasNode
	{
		private bool headerEnabled;
		private bool readprotect;
		private bool hasFocus;
		private bool dragSource;
		private bool dropTarget;
		private StyleSheet stylesheet;
		private Hitcode hitType;
		private Node nodeDrag;
		private bool inDrag;
		private bool wantsDoubleClick = true;
		private string tooltipText = string.Empty;
		private Point ptReference = new Point(0, 0);
		private Tags activeTags = new Tags();

		public enum Hitcode
		{
			Internal = 0,
			WidgetHeader = 1,
		}

		public class MouseState
		{
			public readonly bool LeftButton;
			public readonly bool RightButton;
			public readonly bool TabletInput;
			public readonly float Pressure;
			public readonly bool Eraser;
			public readonly uint Time;
			public int X { get { return (int)System.Math.Round(XFloat); } }
			public int Y { get { return (int)System.Math.Round(YFloat); } }
			public readonly float XFloat;
			public readonly float YFloat;

			public MouseState(int x, int y, bool left, bool right)
				: this(x, y, left, right, false, 0, false, 0)
			{
			}

			public MouseState(int x, int y, bool left, float pressure, bool eraser, uint time)
				: this(x, y, left, false, true, pressure, eraser, time)
			{
			}

			public MouseState(float x, float y, bool left, float pressure, bool eraser, uint time)
				: this(x, y, left, false, true, pressure, eraser, time)
			{
			}

			public MouseState(float x, float y, bool left, bool right)
				: this(x, y, left, right, false, 0, false, 0)
			{
			}

			public MouseState(float x, float y, bool left, bool right, bool tabletInput, float pressure, bool eraser, uint time)
			{
				this.XFloat = x;
				this.YFloat = y;
				this.LeftButton = left;
				this.RightButton = right;
				this.TabletInput = tabletInput;

				if (tabletInput)
				{
					this.Pressure = pressure;
					this.Eraser = eraser;
					this.Time = time;
				}
			}
		}

		class Refcount
		{
			public int Count;
		};

		private bool CountTags(Node node, params object[] args)
		{
			if (node.ActivationTags != null && node.ActivationTags != string.Empty)
			{
				Tags t = (Tags)args[0];
				Refcount rc = (Refcount)args[1];

				rc.Count += t.CountMatchingTags(node.ActivationTags);
			}
			
			return true;
		}

		public int CountTagMatches(string tagString)
		{
			Tags t = new Tags(tagString);
			Refcount rc = new Refcount();

			if (Skin != null)
				Skin.Traverse(new NodeHandler(CountTags), false, false, new object[] { t, rc });

			return rc.Count;
		}
		
		public Widget()
		{
			this.PreDraw += new DrawHandler(Widget_PreDraw);
			this.PostDraw += new DrawHandler(Widget_ContextDraw);

			HitTarget = true;
		}

		#region Protected Functions

		protected virtual void DrawFocus(GraphicsState gs)
		{
			RectangleNode rn = new RectangleNode();
			rn.Visible = true;
			rn.RectangleF = RectangleF;
			rn.XRadius = 4;
			rn.YRadius = 4;
			rn.Style = new ShapeNodeStyle(Color.FromArgb(32, 89, 104, 130), Color.FromArgb(168, 89, 104, 130), 0.5f);
			rn.OnDraw(gs);
		}

		/// <summary>
		/// ReadProtectionChangeHandler
		/// This doesn't normally change, it's either all on or all off. It's typically summoned by a parent
		/// telling then entire branch to map over or unmap.
		/// </summary>
		/// <param name="readprotect">
		/// true: Widget will be inactive, can still be seen, but can't be typically clicked on (or other actions)
		/// false: The widget is active, will respond normally.
		/// </param>
		protected delegate void ReadProtectionChangeHandler(bool readprotect);
		protected event ReadProtectionChangeHandler ReadProtectionChanged;

		protected delegate void PlacementChangeHandler(Rectangle rect);
		protected event PlacementChangeHandler PlacementChanged;

		protected delegate bool HittestHandler(float x, float y);
		protected event HittestHandler Hittest;

		protected delegate Node SubHittestHandler(Node subnode, bool dragDropTest);
		protected event SubHittestHandler Subhittest;

		protected delegate void BeginDragHandler(Node hit);
		protected delegate void BeginDragHandlerEx(Node hit, bool rightDrag);
		protected delegate void DragHandler(Point ptDelta, MouseState ms);
		protected delegate void EndDragHandler(bool cancel);

		protected event BeginDragHandler BeginDrag;
		protected event BeginDragHandlerEx BeginDragEx;
		protected event DragHandler Drag;
		protected event EndDragHandler EndDrag;

		protected delegate void ClickHandler(Node hit, bool right);
		protected delegate void ClickHandlerEx(Node hit, MouseState ms);
		public delegate void ClickHook(Widget widget, Node hit, bool right);
		public static event ClickHook GlobalClickHook;
		protected delegate void DoubleClickHandler(Node hit, MouseState ms);

		protected event ClickHandler Click;
		protected event ClickHandlerEx ClickEx;
		protected event DoubleClickHandler DoubleClick;

		protected delegate void MouseDownHandler(Node hit, MouseState ms);
		protected delegate void MouseDownExHandler(Node hit, Widget previousFocus, MouseState ms);
		public delegate void MouseDownHook(Widget widget, Node hit, bool right);
		public static event MouseDownHook GlobalMouseDownHook;
		protected delegate void MouseUpHandler();
		public delegate void MouseUpHook();
		public static event MouseUpHook GlobalMouseUpHook;
		protected delegate void MouseEnterHandler(Node hit);
		protected delegate void MouseMoveHandler(Node hit, float x, float y);
		protected delegate void MouseLeaveHandler();
		protected delegate void MouseLeaveHandlerEx(Node newNode);

		protected event MouseDownHandler MouseDown;
		protected event MouseDownExHandler MouseDownEx;
		protected event MouseUpHandler MouseUp;
		protected event MouseEnterHandler MouseEnter;
		protected event MouseMoveHandler MouseMove;
		protected event MouseLeaveHandler MouseLeave;
		protected event MouseLeaveHandlerEx MouseLeaveEx;

		protected delegate void KeyPressHandler(KeyPressEventArgs e);
		protected delegate void KeyHandler(KeyEventArgs e);
		protected delegate void ContainedKeyHandler(Widget focus, KeyEventArgs e);

		protected event KeyPressHandler KeyPress;
		protected event KeyHandler KeyDown;
		protected event KeyHandler KeyUp;
		protected event ContainedKeyHandler KeyDownContained;

		public delegate void FocusHandler(Node node, bool gained);
		public event FocusHandler FocusChanged;

		public delegate void CloseHandler();
		public event CloseHandler Closed;
		public delegate void EnterModalHandler(Widget widget);
		public event EnterModalHandler EnterModal;
		public delegate void LeaveModalHandler(Widget widget);
		public event LeaveModalHandler LeaveModal;

		public delegate void ImeCompositionStartHandler();
		public delegate void ImeGetCandidateWindowPositionHandler(out PointF ptf);
		public delegate void ImeCompositionChangeHandler(string composition, byte[] attribs, int cursor);
		public delegate void ImeCompositionEndHandler(string composition);

		public event ImeCompositionStartHandler ImeCompositionStart;
		public event ImeGetCandidateWindowPositionHandler ImeGetCandidateWindowPosition;
		public event ImeCompositionChangeHandler ImeCompositionChange;
		public event ImeCompositionEndHandler ImeCompositionEnd;

		#endregion

		public Rectangle ClientRectangle { get { return new Rectangle(0, 0, this.Placement.Width, this.Placement.Height); } }

		public StyleSheet StyleSheet 
		{
			get
			{
				if (stylesheet != null) return stylesheet;
				if (WidgetHost != null) return WidgetHost.RootStyleSheet;
				return null;
			}
			set
			{
				stylesheet = value;
			}
		}

		public WidgetHost WidgetHost
		{
			get { return (WidgetHost)this.Host; }
		}

		public Rectangle Placement
		{
			get
			{
				if (this.Box.ContentRectangle != null)
				{
					RectangleF rf = this.Box.ContentRectangle.GetRectangle(this.EmSize, 0, 0, new SizeF(0,0) );
					return ConvertToBoundingRectangle(rf);
				}
				
				return new Rectangle(0,0,0,0);
			}

			set
			{
				this.Invalidate();

				LayoutRectangle rectangle = new LayoutRectangle();
				rectangle.Top = new LayoutValue((float)value.Top, LayoutValue.UnitType.Absolute);
				rectangle.Left = new LayoutValue((float)value.Left, LayoutValue.UnitType.Absolute);
				rectangle.Width = new LayoutValue((float)value.Width, LayoutValue.UnitType.Absolute);
				rectangle.Height = new LayoutValue((float)value.Height, LayoutValue.UnitType.Absolute);
				this.Box.ContentRectangle = rectangle;

				this.LayoutTransform.Reset();
				this.LayoutTransform.Translate(value.Left, value.Top);
				this.Invalidate();
				
				if (this.PlacementChanged != null)
					PlacementChanged(value);
			}
		}

		public bool ReadProtect
		{
			get { return this.readprotect; }
			set
			{
				if (this.readprotect != value)
				{
					this.readprotect = value;
					
					if(this.ReadProtectionChanged != null)
						ReadProtectionChanged(value);
				}
			}
		}

		public virtual bool DragSource
		{
			get
			{
				return dragSource;
			}

			set
			{
				this.dragSource = value;
			}
		}

		public virtual bool WantsTabletInput
		{
			get
			{
				return false;
			}
		}

		public virtual Size DragSlop
		{
			get
			{
				return new Size(3, 3);
			}
		}

		// The tooltip text
		public virtual string TooltipText
		{
			get
			{
				return this.tooltipText;
			}

			set
			{
				this.tooltipText = value;
			}
		}

		public bool WantsDoubleClick
		{
			get
			{
				return wantsDoubleClick;
			}

			set
			{
				wantsDoubleClick = value;
			}
		}

		public bool DropTarget
		{
			get { return dropTarget; }
			set { dropTarget = value; }
		}

		public bool HasFocus
		{
			get { return hasFocus; }
			set
			{
				if (hasFocus != value)
				{
					hasFocus = value;
					if (value)
						ImeManager.Instance.BeginInput(this);
					else
						ImeManager.Instance.EndInput();
					
					if (this.FocusChanged != null)
						this.FocusChanged(this, value);

					this.Invalidate();
				}
			}
		}

		#region AnimateVisibilityChange

		/// <summary>
		/// ToggleVisibility - for each node in the tree, calculate wether the node's visibility should
		/// change based on its interrelationship with the object's ActiveTags and the node's ActivationTags
		/// </summary>
		bool ToggleVisibility(Node node, params object[] args)
		{
			Node owner = (Node)args[1];
			double hoverDelay = (double)args[2];

			// Nested widgets handle their own activation tags
			if (node != owner && node is Widget)
			{
				return false;
			}

			// If node has no activation tags, we don't need to do anything
			if (node.ActivationTags == null || node.ActivationTags == string.Empty)
			{
				if (node.Visible == false)
				{
					// If this node wants to be not visible, we're not going to
					// find any hidden nodes that need to be turned on so we can
					// stop all of this
					return false;
				}
			}
			else
			{
				Tags newTags = (Tags)args[0];
				double hoverDelayToUse = hoverDelay;
				double hoverFadeOut = 0.25;
				double hoverFadeIn = 0.0;

				// Cast the state var to proper type, using a variable
				// allows for friendly debugging
				bool shouldBeEnabled = (newTags.CountMatchingTags(node.ActivationTags) > 0);

				// If this node should have no animations, we're just going to cancel any animations which
				// are in progress and force the change
				if (node.AnimationDisabled)
				{
					CancelOutstandingAnimations(node, "Visible");
					node.Visible = shouldBeEnabled;
				}
				else
				{
					// If this node is already set the way we want and we have no animations
					// in progress on this node, we can skip it.  If an animation is in progress we
					// always need to evaluate it as the animation now could be faded or timed
					// out, we're not sure.
					if (node.Visible == shouldBeEnabled)
					{
						if (WidgetHost == null || WidgetHost.AnimationTimeline.FindRow(node, "Visible", false) == null)
						{
							// Node visibility is already set properly and there is
							// no outstanding visibility animation on it
							return true;
						}
					}

					// If the hover delay is NaN, check the node.  If the node's hover delay is NaN, then
					// use zero.
					if (Macro.IsNaN(hoverDelayToUse))
					{
						hoverDelayToUse = shouldBeEnabled ? node.HoverDelay : node.HoverPersist;

						if (Macro.IsNaN(hoverDelayToUse))
							hoverDelayToUse = 0;
					}

					// If we are showing or hiding the element there may be
					// animations, so we need to check for them with the more
					// complex version
					double opacityStart = Macro.NotSet;

					if (Macro.IsNaN(node.Opacity))
					{
						opacityStart = shouldBeEnabled ? 0 : 1;
					}

					if (!Macro.IsNaN(node.HoverFadeOut))
						hoverFadeOut = node.HoverFadeOut;

					if (!Macro.IsNaN(node.HoverFadeIn))
						hoverFadeIn = node.HoverFadeIn;

					AnimateVisibilityChange(node, shouldBeEnabled, opacityStart, shouldBeEnabled ? 1 : 0, shouldBeEnabled ? hoverFadeIn : hoverFadeOut, 0, 0, hoverDelayToUse);
				}

				if (!shouldBeEnabled && hoverDelayToUse <= 0)
				{
					/// We've gone through and turned every node that could be turned off that wants to be 
					/// off.  We don't need any more links in the chain now.  We go through and quit the stage.
					return false;
				}
			}
			
			return true;
		}

		/// <summary>
		/// CancelOutstandingAnimations
		/// Removes outstanding animations on this row in the host's main animation timeline.
		/// </summary>
		public static void CancelOutstandingAnimations(Node node, string property)
		{
			WidgetHost host = (WidgetHost)node.Host;
			
			if (host != null)
				host.AnimationTimeline.RemoveRow(node, property, false, false);
		}

		/// <summary>
		/// AnimateVisibilityChange
		/// This will add fades and slides to a visibility change through adding
		/// animations to the host's main animation timeline
		/// </summary>
		public static void AnimateVisibilityChange(Node node, bool visible, double opacityStart, double opacityTarget, double duration, double xslide, double yslide, double delay)
		{
			AnimateVisibilityChange(node, visible, opacityStart, opacityTarget, duration, xslide, yslide, delay, null);
		}

		public static void AnimateVisibilityChange(Node node, bool visible, double opacityStart, double opacityTarget, double duration, double xslide, double yslide, double delay, Row.RemoveNotifyHandler slideRemoveNotify)
		{
			// Perform the fade and/or slide on the host's timeline; hiding
			// is deferred until the fade has completed
			WidgetHost owner = (WidgetHost)node.Host;

			if (owner != null)
			{
				node.AddEffect("Opacity", null);

				double start = owner.AnimationTime + delay;
				ValueRow row = (ValueRow)owner.AnimationTimeline.AddRow(node, "Effects.[\"Opacity\"].Value", true, false);
				if (Macro.IsNaN(opacityStart))
				{
					row.Initialize("fade", null, new Block(start, duration, 1, new LinearRamp(opacityTarget)), true, true, node.InvalidationDelegate, new object[] { });
				}
				else
				{
					row.Initialize("fade", null, new Block(start, duration, 1, new SegmentEvaluator(opacityStart, opacityTarget)), true, true, node.InvalidationDelegate, new object[] { });
				}

				if (yslide != 0)
				{
                    double x, y;

					x = (yslide > 0 ? 0: yslide);
					y = (yslide > 0 ? -yslide : 0);

                    row = (ValueRow)owner.AnimationTimeline.AddRow(node, "AnimationTransform.Offset.Y", true, false);

					if (slideRemoveNotify != null)
						row.RemoveNotify += slideRemoveNotify;

					row.Initialize("slide", null, new Block(start, duration, 1, new SegmentEvaluator(x, y)), true, true, node.InvalidationDelegate, new object[] { });
                }

				if (visible == true)
				{
					owner.AnimationTimeline.RemoveRow(node, "Visible", false, false);
					node.Visible = true;
				}
				else
				{
					ValueRow visRow = (ValueRow)owner.AnimationTimeline.AddRow(node, "Visible", true, false);
					visRow.Initialize("visibility", null, new Block(start + duration, 0, 1, new LinearRamp(0)), true, true, node.InvalidationDelegate, new object[] { });
				}

            }
			else
			{
				node.Visible = visible;
			}
		}
		#endregion

		#region Context Menu Code [deprecated]

		public virtual ContextMenu CreateContextMenu(object context)
		{
			return null;
		}

		public virtual void OnContextMenuSelect(MenuItem item, object context)
		{
		}

		public virtual void OnContextMenuDismiss(object context)
		{
		}


		#endregion

		#region Activation State, Helper Function

		/// <summary>
		/// Activation Tags
		/// Widgets implement the notion of named "visual states".  The active collection
		/// of states defines the exact visual representation of a widget.  Typically
		/// these states are affected by user input - it is easy to tag a node and
		/// have it appear and respond to mouse over and mouse clicks.
		/// </summary>
		public void ToggleActivationTags(string tags, bool enable)
		{
			ToggleActivationTags(tags, enable, Macro.NotSet);
		}

		public void ToggleActivationTags(string tags, bool enable, double delay)
		{
			string curTags = activeTags.ToString();

			if (enable)
				activeTags.AddTags(tags);
			else
				activeTags.RemoveTags(tags);

			if (activeTags.ToString() != curTags && Skin != null)
			{
				// Go through the tree and assign "Visible" to be true for nodes with 
				// activation tags containing something from tags
				Skin.Traverse(new NodeHandler(ToggleVisibility), false, false, activeTags, this, delay);
			}
		}

		#endregion

		#region HeaderEnabled

		public bool HeaderEnabled
		{
			get { return headerEnabled; }
			set { headerEnabled = value; }
		}

		private Rectangle getWidgetHeader(Rectangle rectWidget)
		{
			return new Rectangle(rectWidget.Left, rectWidget.Top - 8, rectWidget.Width, 8);
		}

		private void drawWidgetHeader(GraphicsState gs, Rectangle rectWidget, bool selected)
		{
			Color clrHeader = (selected) ? Color.FromArgb(220,255,255,255) : Color.FromArgb(160, 255, 255, 255);
			Rectangle rectHeader = getWidgetHeader(rectWidget);
			using (Brush br = new SolidBrush(clrHeader))
				gs.Graphics.FillRectangle(br, rectHeader );

			using (Pen p = new Pen(Color.FromArgb(255, clrHeader.R, clrHeader.G, clrHeader.B)))
				gs.Graphics.DrawLine(p, rectHeader.Left, rectHeader.Top, rectHeader.Right - 1, rectHeader.Top);
		}
		#endregion

		private void Widget_ContextDraw(GraphicsState gs)
		{
			if (HeaderEnabled)
				drawWidgetHeader(gs, ClientRectangle, hitType == Hitcode.WidgetHeader);
		}

		private void Widget_PreDraw(GraphicsState gs)
		{
			if (HasFocus)
				DrawFocus(gs);
		}

		public override RectangleF BoundingBox
		{
			get
			{
				Rectangle rect = getWidgetHeader(ClientRectangle);
				return ConvertToRectangle(Node.MergeBoundingBox(ClientRectangle, rect));
			}
		}

		/// <summary>
		/// Contains
		/// If the user is trying to hit on the node, this gets the call and if true, 
		/// the widget functions as normal.
		/// </summary>
		/// <param name="x">mouse x position</param>
		/// <param name="y">mouse y position</param>
		public override bool Contains(float x, float y)
		{
			hitType = Hitcode.Internal;

			// Check if the position is in the header
			if (this.HeaderEnabled)
			{
				if (getWidgetHeader(ClientRectangle).Contains((int)x, (int)y))
				{
					hitType = Hitcode.WidgetHeader;
					return true;
				}
			}

			// If not then use the callback
			return (Hittest != null) && this.Visible && Hittest(x,y);
		}

		/// <summary>
		/// PromoteSubhit
		/// This, will be called on the WIDGET NODE instead of the interior node in the cases that
		/// subnode is actually a pass-through.
		/// </summary>
		/// <param name="node"></param>
		/// <returns>
		/// A pass-through node can return something and this method will return the node instead.
		/// </returns>
		public override Node PromoteSubhit(Node node, bool dragDropTest)
		{
			if (Subhittest != null && this.Visible)
				node = Subhittest(node, dragDropTest);

			return node;
		}

		/// <summary>
		/// PromoteDrag
		/// This method just indicates that a subcomponent of the widget should be moved in the
		/// event they want to drag.  By default, just return false.
		/// </summary>
		/// <param name="subhit"></param>
		/// <returns></returns>
		public virtual bool PromoteDrag(Node subhit)
		{
			return false;
		}

		/// <summary>
		/// OnBeginDrag
		/// This method is called when the intent is to begin a drag operation.  Since we
		/// do not know yet if the drag will begin, we do not assume any coordinate system.
		/// We store the node that is being dragged for reference and wait for Drag().
		/// </summary>
		/// <param name="hit">etc</param>
		public void OnBeginDrag(Node hit, bool rightDrag)
		{
			inDrag = true;
			nodeDrag = hit;

			if (hit == this && this.hitType == Hitcode.WidgetHeader)
			{
				this.ptReference = this.Placement.Location;
			}
			else if (BeginDragEx != null)
			{
                BeginDragEx(hit, rightDrag);
			}
			else if (BeginDrag != null)
			{
                BeginDrag(hit);
			}
		}

		/// <summary>
		/// OnDrag
		/// This method is called when the drag is actually discovered to be in progress.  No
		/// state is maintained between fires, because not intended to be a state change.
		/// In this intance (given a given node) its the difference between the start and
		/// when we reach it.
		/// </summary>
		/// <param name="ptDelta">etc</param>
		public void OnDrag(Point ptDelta, MouseState ms)
		{
			if (inDrag)
			{
				if (nodeDrag == this && this.hitType == Hitcode.WidgetHeader)
				{
					this.Placement = new Rectangle(this.ptReference.X + ptDelta.X, this.ptReference.Y + ptDelta.Y, this.Placement.Width, this.Placement.Height);
				}
				else if (Drag != null)
				{
					Drag(ptDelta, ms);
				}
			}
		}

		/// <summary>
		/// OnEndDrag
		/// This is called when the drag is complete. By this logic it is conceivable that
		/// OnBeginDrag() gets played but drag is never called and therefore you would
		/// have to know that too.
		/// </summary>
		/// <param name="cancel">whether the drag was valid or not</param>
		public void OnEndDrag(bool cancel)
		{
			if (inDrag)
			{
				if (nodeDrag != this || this.hitType != Hitcode.WidgetHeader)
				{
					if (EndDrag != null)
						EndDrag(cancel);
				}

				inDrag = false;
			}
		}

		/// <summary>
		/// ClickHandler, this is the default implementation of OnClick
		/// which dispatches mouse clicks to registered mouse listeners.
		/// </summary>
		/// <returns></returns>
		public void OnClick(Node hit, MouseState ms)
		{
			// Try the driver first
			if (GlobalClickHook != null)
				GlobalClickHook(this, hit, ms.RightButton);

			if(Click != null)
				Click(hit, ms.RightButton);				// deprecated, use ClickEx

			if (ClickEx != null)
				ClickEx(hit, ms);						// MouseState version
		}

		/// <summary>
		/// DoubleClickHandler, this is the default implementation of OnDoubleClick
		/// which dispatches mouse double-clicks to registered mouse listeners.
		/// </summary>
		/// <returns></returns>
		public void OnDoubleClick(Node hit, MouseState ms)
		{
			if (DoubleClick != null)
				DoubleClick(hit, ms);					// MouseState version
		}

		private string HandleAutoTagActivation(string baseTag, Node hit)
		{
			// We need to check out the state of a widget when the mouse is down
			// the main widget already gets active time when the mouse is moved
			if(hit != null)
			{

				// Check if it has a "name" which we can use as the subbase
				if(!string.IsNullOrEmpty(hit.Id))
					baseTag = baseTag + "." + hit.Id + "_" + baseTag;

				// The node should have a built up set of tags contained in the HoverChain
				// attribute which indicate the surfaces to activate

				if(!string.IsNullOrEmpty(hit.HoverChain))
					baseTag = baseTag + "." + hit.HoverChain;
			}

			// Note that currently we are doing the activation at the human input
			// time of the mouse coming into the widget
			ToggleActivationTags(baseTag, true);

			return baseTag;
		}

		/// <summary>
		/// MouseDownHandler
		/// This is the equivalent of a mouse "click", without any "up" event.
		/// </summary>
		/// <returns></returns>
		public void OnMouseDown(Node hit, Widget previousFocus, MouseState ms)
		{
			// Try the driver first
			if (GlobalMouseDownHook != null)
 				GlobalMouseDownHook(this, hit, ms.RightButton);

			// And know when we've let up the mouse button to hit it back off
			if(AutoPress && !ReadProtect)
				MouseDownTags = HandleAutoTagActivation("pressed", hit);

			if (MouseDown != null)
				MouseDown(hit, ms);						// MouseState version

			if (MouseDownEx != null)
				MouseDownEx(hit, previousFocus, ms);	// MouseState version (with focus)
		}

		/// <summary>
		/// MouseUpHandler - respond to mouse click events
		/// This is the equivalent of a mouse "up" transition, this only comes into play
		/// if the button was previously "down".
		/// </summary>
		/// <returns></returns>
		public void OnMouseUp()
		{
			// Try the driver first
			if (GlobalMouseUpHook != null)
				GlobalMouseUpHook();

			if(AutoPress)
				ToggleActivationTags(MouseDownTags, false);

			if (MouseUp != null)
				MouseUp();
		}

		private string MouseEnterTags = string.Empty;
		private string MouseDownTags = string.Empty;
		
		private Cursor CursorFromString(string name)
		{
			// Cursors we define ourselves
			if (name.StartsWith("#"))
			{
				try
				{
					string cursorName = "Resources." + name.TrimStart('#');
					Cursor c = new Cursor(this.GetType(), cursorName);

					if (c != null)
						return c;
				}
				catch
				{
				}
			}

			// Cursors globally defined for the operating system
			switch (name.ToLower())
			{
				case "hand":
					return Cursors.Hand;

				case "vsplit":
					return Cursors.VSplit;

				case "hsplit":
					return Cursors.HSplit;

				case "cross":
					return Cursors.Cross;

				case "ibeam":
					return Cursors.IBeam;

				case "no":
					return Cursors.No;
				default:
					return Cursors.Default;
			}
		}

		/// <summary>
		/// MouseEnterHandler - respond to mouse enter transitions
		/// This indicates that the mouse has entered this component; its typically in this
		/// state for a long period of time, unless really fast.  It's important to
		/// remember that you will get a mouse LEAVE message INSTEAD of a "Up" coordinate.
		/// </summary>
		/// <returns></returns>
		public void OnMouseEnter(Node hit)
		{
			if(AutoHover && !ReadProtect)
				MouseEnterTags = HandleAutoTagActivation("hover", hit);

			if (MouseEnter!=null)
				MouseEnter(hit);

			if (!string.IsNullOrEmpty(TooltipText) && WidgetHost != null)
				WidgetHost.TooltipEnter(this);

			// If there's a hover cursor, set it
			if (!string.IsNullOrEmpty(hit.HoverCursor) && WidgetHost != null)
				WidgetHost.Control.Cursor = CursorFromString(hit.HoverCursor);
		}

		/// <summary>
		/// MouseMoveHandler - respond to mouse move events
		/// This indicates that the mouse is moving across this component; its typilcally
		/// in thos "ON" state a lot, (when it's actively being used).  No state is
		/// maintained here.
		/// </summary>
		/// <returns></returns>
		public void OnMouseMove(Node hit, float x, float y)
		{
			// The locations track the hit node
			if (MouseMove != null)
				MouseMove(hit, x, y);
		}

		/// <summary>
		/// MouseLeaveHandler - respond to mouse leave transitions
		/// This indicates that the mouse has left the control and no coordinates
		/// are specified.  No state is maintained here.
		/// </summary>
		/// <returns></returns>
		public void OnMouseLeave(Node newNode)
		{
			if(AutoHover)
				ToggleActivationTags(MouseEnterTags, false);

			if (MouseLeave != null)
				MouseLeave();							// deprecated

			if(MouseLeaveEx != null)
				MouseLeaveEx(newNode);

			if (WidgetHost != null)
			{
				WidgetHost.TooltipLeave();
				WidgetHost.Control.Cursor = Cursors.Default;
			}
		}

        public virtual bool OnMouseWheel(CanvasNode hit, int delta, PointF ptf)
        {
            if (hit != null && hit.AutoScroll == true)
            {
                // Try to find the vertical scroll bar on this canvas
                ScrollBar scrollbar = (ScrollBar)FindDirectChild(hit, "scrollbar");

                if (scrollbar != null && scrollbar.Visible == true)
                {
                    scrollbar.Scroll(delta);
                    return true;
                }

                return false;
            }

            return false;
        }

		public void OnClose()
		{
			if (Closed != null)
				Closed();
		}

		public void OnEnterModal()
		{
			if (EnterModal != null)
				EnterModal(this);
		}

		public void OnLeaveModal()
		{
			if (LeaveModal != null)
				LeaveModal(this);
		}

		public void OnKeyPress(KeyPressEventArgs e)
		{
			if (KeyPress != null)
				KeyPress(e);
		}

		public void OnImeCompositionStart()
		{
			if (ImeCompositionStart != null)
				ImeCompositionStart();
		}

		public Point GetImeCandidateWindowPosition()
		{
            PointF point = new PointF(0f, 0f);

			if (ImeGetCandidateWindowPosition != null)
                ImeGetCandidateWindowPosition(out point);

			point = Convert(point, (uint)Conversion.Global);

			return new Point((int)(point.X+0.5f), (int)(point.Y+0.5f));
		}

		public void OnImeCompositionChange(string composition, byte[] attribs, int cursor)
		{
			if (ImeCompositionChange != null)
				ImeCompositionChange(composition, attribs, cursor);
		}

		public void OnImeCompositionEnd(string composition)
		{
			if (ImeCompositionEnd != null)
				ImeCompositionEnd(composition);
		}

		public void OnKeyDown(KeyEventArgs e)
		{
			if (KeyDown != null)
				KeyDown(e);
		}

		public void OnKeyDownContained(Widget focus, KeyEventArgs e)
		{
			if (KeyDownContained != null)
				KeyDownContained(focus, e);
		}

		public void OnKeyUp(KeyEventArgs e)
		{
			if (KeyUp != null)
				KeyUp(e);
		}


		#region Drag-Drop

		/// <summary>
		/// OnDragDropQuery
		/// This checks to see if this widget allows a given drag drop to even be possible.  In particular
		/// if you don't allow any kind of drag and drop, you don't get any drag and drop events until
		/// OnDragDropQuery returns true.
		/// </summary>
		/// <param name="data">the drag drop data object</param>
		/// <param name="allow">return if the drag drop is allowed</param>
		public delegate void DragDropQueryHandler(IDataObject data, PointF ptf, ref bool allow);
		public event DragDropQueryHandler DragDropQuery;

		public bool OnDragDropQuery(IDataObject data, PointF ptf)
		{
			// By default - we will not allow drag drop.  A handler has to be
			// registered and the widget has to be a drop target.
			bool allowDrag = false;

			if (DragDropQuery != null && this.DropTarget)
				DragDropQuery(data, ptf, ref allowDrag);

			return allowDrag;
		}

		public delegate void DragDropHandler(IDataObject data, PointF ptf);
		public event DragDropHandler DragDropEnter;

		public void OnDragDropEnter(IDataObject data, PointF ptf)
		{
			if (DragDropEnter != null && this.DropTarget)
				DragDropEnter(data, ptf);
		}

		public event DragDropHandler DragDropDrop;

		public void OnDragDrop(IDataObject data, PointF ptf)
		{
			if (DragDropDrop != null && this.DropTarget)
				DragDropDrop(data, ptf);
		}

		public event DragDropHandler DragDropOver;

		public void OnDragDropOver(IDataObject data, PointF ptf)
		{
			if (DragDropOver != null && this.DropTarget)
				DragDropOver(data, ptf);
		}

		public delegate void DragDropLeaveHandler();
		public event DragDropLeaveHandler DragDropLeave;

		public void OnDragDropLeave()
		{
			if (DragDropLeave != null && this.DropTarget)
				DragDropLeave();
		}

		private Type[] GetSubTypes(object item)
		{
			List<Type> l = new List<Type>();

			l.Add(typeof(object));

			if (item != null)
			{
				Type t = item.GetType();

				do
				{
					l.Add(t);
					t = t.BaseType;
				} while (t != typeof(object));
			}

			return l.ToArray();
		}

		public virtual object CreateDragDropObject(Widget dragItem)
		{
			object dataContext = dragItem.ActiveDataContext;

			if (dataContext != null)
			{
				object obj = Sony.RaldaVo.TextGen.CorePrimitives.DataBinding.GetProperty(dataContext, dragItem.Binding);

				if (obj != null && obj is ICollectionItem)
				{
					ICollectionItem col = (ICollectionItem)obj;

					// Create a data object which exposes the item under each
					// of its types, and optionally as text.
					DataObject d = new DataObject(obj);

					Type[] types = GetSubTypes(col.InnerItem);

					foreach (Type t in types)
						d.SetData(t, col.InnerItem);

					if (col.ExposeAsText)
						d.SetData(DataFormats.Text, col.InnerItem);

					return d;
				}
				else
					return obj;
			}
			else
				return null;
		}
		#endregion

        #region Autoscroll

        public static void FreezeAutoScroll(CanvasNode canvas)
        {
            // Description:
            //    This method is used to turn off the scroll bar from the canvasNode to prevent it to be updated.

            if (canvas.AutoScroll == true)
            {
                // Find the scroll bar and turn it off so it won't respond anymore to the automatic update.
                CanvasNode scrollbar = (CanvasNode)FindDirectChild(canvas, "scrollbar");

                if (scrollbar.Visible == true)
                {
                    // Find the scroll container.
                    CanvasNode scrollContainer = (CanvasNode)FindDirectChild(canvas, "scrollcontainer");

                    scrollbar.Visible = false;

                    // By setting the scroll container width to 1, we prevent the text/data contained to be clipped by the sorollbar
                    scrollContainer.Box.ContentRectangle.Width = new LayoutValue(1, LayoutValue.UnitType.Percentage);
                }

                canvas.AutoScroll = false;
            }
        }

        public static void ScrollToShow(CanvasNode canvas, Node childNodeToShow, bool forceScroll)
        {

            // Description:
            //    This method checks whether a node should be showed/scrolled. It is mainly used to show to the 
            //    user the current item selected.


            if (canvas.AutoScroll == true)
            {
                ScrollBar scrollbar = (ScrollBar)Widget.FindDirectChild(canvas, "scrollbar");

                CanvasNode scrollContainer = (CanvasNode)Widget.FindDirectChild(canvas, "scrollcontainer");

                if (scrollbar.Visible == true && childNodeToShow != null)
                {
                    PointF pointPosition;
                    double totalScrollingRange;
                    double scrollingFactor;

                    // Get the position of the node in the scrolling container
                    pointPosition = childNodeToShow.Convert(new PointF(0, 0), (uint)Conversion.Global, scrollContainer);

                    totalScrollingRange = scrollbar.Range - scrollbar.Coverage;

                    if (forceScroll == true
                        || pointPosition.Y < scrollbar.Position * totalScrollingRange
                        || pointPosition.Y > scrollbar.Position * totalScrollingRange + scrollbar.Coverage - childNodeToShow.BoundingBox.Height)
                    // Check if the item is outside the current view or if the forced scrolling is required.
                    {

                        scrollingFactor = pointPosition.Y / (totalScrollingRange);
                        scrollbar.Position = Macro.bound(scrollingFactor, 0.0, 1.0);
                        Scroll_Changed(scrollbar);
                    }
                }
                else
                {
                    scrollContainer.Transform.Reset();
                }
            }
        }


        public static void ScrollToShow(Node nodeToShow, bool forceScroll)
        {
            // Find who can scroll
            CanvasNode cnCanvas = (CanvasNode)nodeToShow.GetParentOfType(typeof(CanvasNode));

            while (cnCanvas != null)
            {
                if (cnCanvas.AutoScroll == true)
                {
                    ScrollBar scrollbar = (ScrollBar)FindDirectChild(cnCanvas, "scrollbar");

                    if (scrollbar.Visible == true)
                    {
                        break;
                    }
                }
                cnCanvas = (CanvasNode)cnCanvas.GetParentOfType(typeof(CanvasNode));
            }

            if (cnCanvas != null)
            {
                ScrollToShow(cnCanvas, nodeToShow, forceScroll);
            }
        }

        public static void ScrollToShow(Node nodeToShow)
        {
            ScrollToShow(nodeToShow, false);
        }


        // Description:
        //    Finds nodes which are supposed to have scrolling capabilities
        private bool FindAutoScrollNodes(Node node, params object[] args)
        {
            if (node is CanvasNode)
            {
                CanvasNode cnCanvas = (CanvasNode)node;
                if (cnCanvas.AutoScroll == true)
                {
                    if (cnCanvas.Box.ContentRectangle.Width == null)
                    {
                        throw new System.Exception("Autoscroll canvases must have defined widths");
                    }

                    List<CanvasNode> listAutoScroll = (List<CanvasNode>)args[0];

                    listAutoScroll.Add(cnCanvas);
                }

            }
            return true;
        }

        // Description
        //    Add a scroll bar to the CanvasNode
        private void AddScrollBar(CanvasNode canvas)
        {

            // ScrollContainer
            CanvasNode scrollcontainer = new CanvasNode("scrollcontainer");
            scrollcontainer.Box.ContentRectangle = new LayoutRectangle(new LayoutValue(1.0, LayoutValue.UnitType.Percentage) /*Width*/,
                                                                        null /*Height*/);
            // Make scroll container aware of the outer rectangle size
            scrollcontainer.OverlayRectangle = new LayoutRectangle(new LayoutValue(1.0, LayoutValue.UnitType.Percentage) /*Width*/,
                                                                                     null /*Height*/);
            scrollcontainer.OverlayProperties = OverlayNode.Properties.Invisible;

            canvas.AddContainer(scrollcontainer);

            // ScrollBar
            ScrollBar scrollbar = new ScrollBar("scrollbar");
            scrollbar.NoClip = true;

            // Apply overlay option so that can fit in available space
            scrollbar.OverlayProperties = OverlayNode.Properties.OverlayWidth;

            // Scroll bar inner rectangle
            scrollbar.Box.ContentRectangle = new LayoutRectangle(new LayoutValue(0.0, LayoutValue.UnitType.Percentage) /*Left*/,
                                                                    new LayoutValue(1.0, LayoutValue.UnitType.Percentage) /*Top*/,
                                                                    new LayoutValue(1.0, LayoutValue.UnitType.Percentage) /*Width*/,
                                                                    new LayoutValue(1.0, LayoutValue.UnitType.Percentage, -1.0, LayoutValue.UnitType.Pixel) /*Height*/);

            // Scroll bar overlay rectangle 
            scrollbar.OverlayRectangle = new LayoutRectangle(new LayoutValue(1.0, LayoutValue.UnitType.Percentage) /*Width*/,
                                                                null /*Height*/,
                                                                null /*LineWidth*/,
                                                                null /*ScrollIncrement*/,
                                                                null /*PageScrollPercentage*/);

            canvas.Add(scrollbar);

            scrollbar.Changed += new ScrollBar.ChangeHandler(Scroll_Changed);
            canvas.AddScroll += new CanvasNode.AddScrollHandler(Scroll_Add);
            canvas.RemoveScroll += new CanvasNode.RemoveScrollHandler(Scroll_Remove);
        }



        protected override void SetSkin(CanvasNode canvas, string id)
        {
            base.SetSkin(canvas, id);

            // Find all autosroll nodes
            List<CanvasNode> listOfAutoScroll = new List<CanvasNode>();
            Skin.Traverse(new NodeHandler(FindAutoScrollNodes), false, true, new object[] { listOfAutoScroll });

            // Loop through all nodes which can have scrolling condition
            foreach (CanvasNode cn in listOfAutoScroll)
            {
                AddScrollBar(cn);
            }

            this.AutoHover = canvas.AutoHover;
            this.AutoPress = canvas.AutoPress;
        }



        //////////////////////////////////////////////////////////////// SRCOLL EVENT HANDLERS ////////////////////////////////////////////////////////////////


        // Description
        //    This event handler get called everytime there is a scroll activity.
        // Parameters
        //    scrollbar		: The scroll bar that changed
        private static void Scroll_Changed(ScrollBar scrollbar)
        {
            CanvasNode canvas = (CanvasNode)scrollbar.Parent;
            CanvasNode scrollcontainer = (CanvasNode)canvas.FindChildById("scrollcontainer");

            scrollcontainer.Transform.Reset();
            scrollcontainer.Transform.Translate(0, (float)(-(scrollbar.Range - scrollbar.Coverage) * scrollbar.Position));
            scrollcontainer.Invalidate();
        }

        // Description
        //    This event handler gets called when the scroll bar needs to disappear
        // Parameters
        //    canvas	: canvas containing the scroll bar
        private void Scroll_Remove(CanvasNode canvas)
        {
            // Only resize when autoscroll is true
            if (canvas.AutoScroll == true)
            {
                // Find the scroll bar and turn it off so it won't respond anymore to the automatic update.
                CanvasNode scrollbar = (CanvasNode)FindDirectChild(canvas, "scrollbar");

                if (scrollbar.Visible == true)
                {
                    // Find the scroll container.
                    CanvasNode scrollContainer = (CanvasNode)FindDirectChild(canvas, "scrollcontainer");

                    scrollbar.Visible = false;
                    scrollContainer.Transform.Reset();

                    // By setting the scroll container width to 1, we prevent the text/data contained to be clipped by the sorollbar
                    scrollContainer.Box.ContentRectangle.Width = new LayoutValue(1, LayoutValue.UnitType.Percentage);

                    scrollContainer.ApplyLayoutChange();

                    canvas.NotifyScrollVisibilityChange(true, 0, LayoutValue.UnitType.Pixel);
                }
            }

        }

        // Description
        //    This event handler gets called whenever a scroll bar needs to appear.
        // Parameters
        //    canvas	        : the canvas containing the scrollbar this event is about
        //    heightInner       : the inner height for the scroll container.
        //    heightOuter       : the outer height for the scroll container.
        private void Scroll_Add(CanvasNode canvas, double heightInner, double heightOuter)
        {
            // Only resize when autoscroll is true
            if (canvas.AutoScroll == true)
            {
                // Find the scroll bar
                ScrollBar scrollbar = (ScrollBar)FindDirectChild(canvas, "scrollbar");

                if (scrollbar.Visible == false)
                {
                    // Find the scroll container.
                    CanvasNode scrollContainer = (CanvasNode)FindDirectChild(canvas, "scrollcontainer");

                    scrollbar.Visible = true;
                    scrollbar.Position = 0.0;

                    // IMPORTANT
                    //The issue is one of margin/borders which can not take effect until after the element
                    //is rendered (e.g. style and layout change dynamically)
                    // Side effect - This assumes that the margin/border is 1.5 pixels.
                    scrollContainer.Box.ContentRectangle.Width = new LayoutValue(1, LayoutValue.UnitType.Percentage, -1.5, LayoutValue.UnitType.Pixel);

                    canvas.ApplyLayoutChange();

                    canvas.NotifyScrollVisibilityChange(true, 1.5, LayoutValue.UnitType.Pixel);
                }
                scrollbar.Range = heightInner;
                scrollbar.Coverage = heightOuter;
            }
        }

        // Description
        //    Finds a direct child of a node by its id
        private static Node FindDirectChild(Node node, string id)
        {
            foreach (Node child in node.Children)
            {
                if (child.Id == id)
                    return child;
            }

            return null;
        }
        #endregion Autoscroll
	}
}
