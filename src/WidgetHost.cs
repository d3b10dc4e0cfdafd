/*
 * Attaches to a Windows Forms container control, subscribes to its mouse, wheel, keyboard, focus,
 * size, handle and drag-and-drop events, and turns them into calls on a widget tree that hangs
 * under a private root Widget. Each pointer event is hit-tested against the topmost nodes first,
 * then against the modal widget or the root, and the widget containing the hit node receives the
 * call. A small state machine (Inactive, PreDrag, Drag) and an optional capture mode decide where
 * later moves, releases and keys go. Paint invalidations are either counted for an external update
 * delegate or passed to the control, while layout invalidations are queued and replayed by Draw. A
 * self-restarting timer advances the animation timeline, and extra timers handed out for tooltips
 * and context menus are all stopped by Close.
 */
namespace Sony.RaldaVo.TextGen.CoreUI
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Windows.Forms;
	using System.Threading;
	using System.Timers;
	using System.Xml.XPath;
	using System.Xml.Xsl;
	using Sony.RaldaVo.TextGen.CorePrimitives;
	using Sony.RaldaVo.TextGen.CoreGraphics;
	using Sony.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
	using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
	using Sony.RaldaVo.TextGen.Platform;

/// <summary>
/// This class is the host for a widget base tree.
/// </summary>
public class WidgetHost : System.IDisposable
{
	/// <summary>
	/// Set once in the constructor; every handler, timer, tooltip and coordinate conversion in the
	/// host goes through this control.
	/// </summary>
	private ContainerControl control = null;
	/// <summary>
	/// Becomes true in control_HandleCreated; until then MouseClientPosition returns 0,0 instead of
	/// asking the control.
	/// </summary>
	private bool handleCreated = false;

	public delegate void UpdateHandler();

	public static int FocusRestoreMsg = 1124;
	/// <summary>
	/// When false, the control gaining focus leaves the focus widget unchanged; keys and mouse
	/// events are still routed.
	/// </summary>
	private bool enableInput = true;
	/// <summary>
	/// While true and an update delegate exists, invalidations are only counted in missedUpdates;
	/// Draw turns it off briefly around its layout refresh.
	/// </summary>
	private bool enableUpdate = true;

	/// <summary>
	/// Client point where the current press began; drag offsets are measured from it, and
	/// UpdateDragAnchor, ResetMouseAnchor and the tablet path can move it.
	/// </summary>
	private		Point			ptAnchor = new Point(0, 0);
	/// <summary>
	/// Copied from the pressed widget's DragSlop at mouse down; the pointer must leave this box
	/// around the anchor before a drag starts.
	/// </summary>
	private		Size			hitSlop = new Size(0, 0);
	/// <summary>
	/// Raised only while ResetMouseAnchor moves the cursor, so the move event that this causes is
	/// not taken as user input.
	/// </summary>
	private		bool			ignoreMouseMove = false;
	/// <summary>
	/// Counts tablet packets used for the current press or drag; while it is above zero, mouse
	/// coordinates are not sent as well, so a widget gets either pen data or mouse data.
	/// </summary>
	private int cTabletInput = 0;
	private	Widget				rootWidget = new Widget();
	/// <summary>
	/// Node under the pointer when idle, or the pressed node during a press or drag.
	/// </summary>
	private	Node				hit = null;
	/// <summary>
	/// Set when a drag is promoted to an enclosing widget; keeps the node originally pressed so it
	/// can get its own release and leave calls.
	/// </summary>
	private	Node				subhit = null;
	/// <summary>
	/// Last pressed node; control_DoubleClick uses it rather than a new hit test.
	/// </summary>
	private	Node				lastPress = null;
	/// <summary>
	/// Widgets that received OnMouseDown; mouseUp pops them, latest first, so a nested press is
	/// released before the outer one.
	/// </summary>
	private	System.Collections.Generic.Stack<Widget> mouseUpStack  = new System.Collections.Generic.Stack<Widget>() ;
	/// <summary>
	/// Rebuilt by PrepForDraw when layout changes; these nodes are hit-tested before the rest of
	/// the tree, last one first, and drawn after it.
	/// </summary>
	private	System.Collections.Generic.List<Node> topMostNodes = new System.Collections.Generic.List<Node>();

	/// <summary>
	/// Inactive means no press is being tracked, PreDrag means pressed but still within the slop,
	/// Drag means a drag has begun and moves go to OnDrag.
	/// </summary>
	private enum MouseState
	{
		Inactive = 0,
		PreDrag = 1,
		Drag = 2
	}
	private	MouseState		mouseState = MouseState.Inactive;
	/// <summary>
	/// When set, hit tests that miss the topmost nodes go only to this widget, so the rest of the
	/// tree cannot be clicked.
	/// </summary>
	private	Widget			modalWidget = null;
	private	Widget			focusWidget = null;
		    /// <summary>
		    /// Index of the focus widget among the tree's widgets, stored when focus is set and
		    /// used to pick a replacement if that widget leaves the tree.
		    /// </summary>
		    int				ixFocus = 0;
	private	Widget			defaultWidget = null;
	private	StyleSheet		stylesheet = null;
	private double			isometric_separation = 0d;

	/// <summary>
	/// When true and no update delegate exists, each invalidated rectangle is first painted red
	/// straight onto the window, followed by a 10 ms pause.
	/// </summary>
	private	bool			debugInvalidation = false;

	ImageListEx				imageListDrag = null;
	SimpleMask				dragMask = null;
	/// <summary>
	/// The drop target that was last told the drag entered; cleared on leave, on drop or on a
	/// change of target, so each target gets one enter and one leave.
	/// </summary>
	Widget					dragTarget = null;

	/// <summary>
	/// Variables needed for input capture mode
	/// </summary>
	Widget					widgetCaptured = null;
	/// <summary>
	/// Returns false to end capture; HandleCapture then clears the captured widget, both delegates
	/// and the control's capture.
	/// </summary>
	public delegate bool CaptureEventHandler(MouseEventArgs me, KeyEventArgs ke, PointF ptf);
	/// <summary>
	/// Receives each mouse position during capture, already converted into the captured widget's
	/// coordinates.
	/// </summary>
	public delegate void CaptureHandler(PointF ptf);
	CaptureEventHandler		captureEventHandler = null;
	CaptureHandler captureHandler = null;
    
	/// <summary>
	/// Provides input capture functionality
	/// </summary>
	/// <param name="capture">Widget</param>
	/// <param name="handler">CaptureHandler</param>
	/// <param name="eventHandler">CaptureEventHandler</param>
	public void EnterCaptureMode(Widget capture, CaptureHandler handler, CaptureEventHandler eventHandler)
	{
		// All three are required because HandleCapture calls both delegates without checking them
		// for null.
		if (capture == null || handler == null || eventHandler == null)
			throw new ArgumentNullException();
	
		widgetCaptured = capture;
		captureHandler = handler;
		captureEventHandler = eventHandler;
		// Capturing the control keeps mouse events coming while the pointer is outside it; capture
		// is given up when the event handler returns false.
		control.Capture = true;
	}

	/// <summary>
	/// Invalidations since the last update call; the timer calls the update delegate only when this
	/// is above zero, then resets it.
	/// </summary>
	private int missedUpdates = 0;
	/// <summary>
	/// Any value above zero makes the next Draw rerun PrepForDraw, which also rebuilds
	/// topMostNodes.
	/// </summary>
	private int layoutChanges = 0;
	/// <summary>
	/// Nesting depth of DisableInvalidations; while above zero, both paint and layout invalidations
	/// from the tree are dropped.
	/// </summary>
	private int invalidateDisabled = 0;
	private bool closed = false;

	/// <summary>
	/// The closing event
	/// </summary>
	public delegate void ClosingHandler();
	/// <summary>
	/// The accessors change the backing field closing with a compare-and-swap loop: combine or remove
	/// against a snapshot, then retry if another thread replaced closing meanwhile, so concurrent
	/// subscriptions are not lost.
	/// </summary>
	public event ClosingHandler Closing
	{
		add
		{
			ClosingHandler handler = closing;
			ClosingHandler newHandler;

			do
			{
				newHandler = handler;
				ClosingHandler newclosing = (ClosingHandler)Delegate.Combine(newHandler, value);

				// CompareExchange returns whatever closing held; if that differs from the snapshot, the
				// store did not happen and the loop repeats with the newer value.
				handler = System.Threading.Interlocked.CompareExchange<ClosingHandler>(
					ref closing, newclosing, newHandler);
			} while (handler != newHandler);
		}

		remove
		{
			ClosingHandler handler = closing;
			ClosingHandler newHandler;

			do
			{
				newHandler = handler;
				ClosingHandler newevent = (ClosingHandler)Delegate.Remove(newHandler, value);

				handler = System.Threading.Interlocked.CompareExchange<ClosingHandler>(
					ref closing, newevent, newHandler);
			} while (handler != newHandler);
		}
	}

	/// <summary>
	/// Close the UI for a safe shutdown
	/// </summary>
	public void Close()
	{
		// Runs once; the animation timer and every managed timer are stopped and disposed before
		// Closing is raised, so its handlers run with the timers already stopped.
		if (!closed)
		{
			if (timer != null)
			{
				timer.Stop();
				timer.Dispose();
				// A null timer also makes GetManagedTimer return null from now on, so no new
				// timers can be handed out after closing.
				timer = null;
			}

			foreach (System.Timers.Timer mtimer in managedTimers)
			{
				mtimer.Stop();
				mtimer.Dispose();
			}
			managedTimers.Clear();

			// When every handler has been removed, closing is null and nothing is called.
			if (closing != null)
				closing();

			closed = true;
		}
	}

	/// <summary>
	/// Created in control_HandleCreated, so the tooltip methods need the handle to exist first.
	/// </summary>
	System.Windows.Forms.ToolTip	tooltip;
	/// <summary>
	/// Widget whose context menu is open; cleared when an item is chosen or when the dismiss timer
	/// fires, whichever comes first.
	/// </summary>
	Widget							menuWidget = null;
	object							menuContext = null;
	System.Timers.Timer				menuTimer = null;
	/// <summary>
	/// True from DragEnter until DragDrop or DragLeave.
	/// </summary>
	bool							performingDragDrop = false;
	bool							registeredForTabletInput = false;
	/// <summary>
	/// Optional repaint callback; when present, invalidations are counted and the timer calls it
	/// instead of invalidating the control.
	/// </summary>
	UpdateHandler					update;
	ClosingHandler					closing;

	/// <summary>
	/// Creates the host for a widget base tree on the given control.
	/// </summary>
	/// <param name="control">ContainerControl</param>
	/// <param name="update">Reference to UI update delegate</param>
	/// <param name="stylesheet">The stylesheet to use for this UI</param>
	public WidgetHost(ContainerControl control, UpdateHandler update, StyleSheet stylesheet)
	{
		this.control = control;

		// Every input path of the control is wired here; each handler hit-tests or consults the
		// focus and forwards to widgets of the tree.
		this.control.MouseDown += new System.Windows.Forms.MouseEventHandler(form_MouseDown);
		this.control.MouseUp += new System.Windows.Forms.MouseEventHandler(form_MouseUp);
		this.control.MouseMove += new System.Windows.Forms.MouseEventHandler(form_MouseMove);
		this.control.DoubleClick += new EventHandler(control_DoubleClick);
		this.control.MouseWheel += new MouseEventHandler(control_MouseWheel); 
		this.control.SizeChanged += new EventHandler(control_SizeChanged);
		this.control.HandleDestroyed += new EventHandler(control_HandleDestroyed);
		this.control.GotFocus += new EventHandler(control_GotFocus);
		this.control.LostFocus += new EventHandler(control_LostFocus);
		this.control.KeyPress += new KeyPressEventHandler(control_KeyPress);
		this.control.KeyDown += new KeyEventHandler(control_KeyDown);
		this.control.KeyUp += new KeyEventHandler(control_KeyUp);
		this.control.MouseLeave += new EventHandler(control_MouseLeave);
		this.control.DragEnter += new DragEventHandler(control_DragEnter);
		this.control.DragOver += new DragEventHandler(control_DragOver);
		this.control.DragLeave += new EventHandler(control_DragLeave);
		this.control.DragDrop += new DragEventHandler(control_DragDrop);
		this.control.GiveFeedback += new System.Windows.Forms.GiveFeedbackEventHandler(control_GiveFeedback);
		this.control.HandleCreated += new EventHandler(control_HandleCreated);
        // Without AllowDrop the control raises none of the drag events subscribed above.
        this.control.AllowDrop = true;

		imageListDrag = new ImageListEx(this.control);
		this.stylesheet = stylesheet;
		this.update = update;

		this.rootWidget.Visible = true;
		// Focus and DefaultWidget accept only widgets whose Host is this object.
		this.rootWidget.Host = this;
		this.rootWidget.Invalidated		+= new Node.InvalidationHandler(rootWidget_Invalidated);
		this.rootWidget.LayoutInvalidated += new Node.LayoutInvalidationHandler(rootWidget_LayoutInvalidated);
		this.rootWidget.LayoutChanged += new Node.LayoutChangeHandler(rootWidget_LayoutChanged);

		// The timeline's reference tick is the stopwatch reading at construction, so AnimationTime
		// counts from here.
		AnimationTimeline.ReferenceTick = AnimationClockTick;
	}

	private void control_HandleCreated(object sender, System.EventArgs e)
	{
		// Null only after Close; the timer is configured here because its Elapsed events are
		// marshalled through the control, which needs a window handle.
		if (timer != null)
		{
			// A single 10 ms shot with AutoReset off; timer_Elapsed restarts it at the end, so a
			// slow tick delays the next one instead of overlapping it.
			timer.Interval = 10;
			timer.AutoReset = false;
			timer.SynchronizingObject = control;
			timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
			timer.Start();
		}

		tooltip = new System.Windows.Forms.ToolTip();
		tooltip.ShowAlways = true;
		handleCreated = true;
	}

	private Timeline timeline = new Timeline();
	private	System.Timers.Timer timer = new System.Timers.Timer();
	List<System.Timers.Timer> managedTimers = new List<System.Timers.Timer>();
	private StopWatch watch = new StopWatch();

	/// <summary>
	/// Advances the timeline each tick. With an update delegate, repaint depends only on
	/// missedUpdates from invalidations; without one, the control is updated only when the timeline
	/// reports a change.
	/// </summary>
	private void timer_Elapsed(Object sender, ElapsedEventArgs e)
	{
		bool updated = AnimationTimeline.UpdateTick(AnimationClockTick, false);

		if (update != null)
		{
			if (missedUpdates > 0)
			{
				update();
				missedUpdates = 0;
			}
		}
		else
		{
			if (updated)
				this.control.Update();
		}
		// Restarting last keeps exactly one tick pending at a time.
		timer.Start();
	}

	private void rootWidget_LayoutInvalidated(Node node)
	{
		if (invalidateDisabled > 0)
			return;
		// Each node is queued once; Draw replays the queue through Refresh and then clears it.
		if (!invalidLayoutNodes.Contains(node))
			invalidLayoutNodes.Add(node);
	}

	private void rootWidget_LayoutChanged(Node node)
	{
		layoutChanges++;
	}

	public void DisableInvalidations(bool disable)
	{
		// Calls nest: each true needs a matching false before invalidations flow again.
		if (disable)
			invalidateDisabled++;
		else
			invalidateDisabled--;
	}

	/// <summary>
	/// Turns a node's area into client pixels. An empty rectangle means the whole node, so its
	/// bounding box is computed; the area is converted with flags 75u, widened to whole pixels and
	/// inflated by 3 on every side, so 10,10,20,20 becomes 7,7,26,26.
	/// </summary>
	private void rootWidget_Invalidated(Node node, RectangleF rectf, bool updateNow)
	{
		if (invalidateDisabled > 0)
			return;

		if (this.control != null)
		{
			Rectangle bounds = Rectangle.Empty;

			if (node != null)
			{
				RectangleF expanded;
				expanded = rectf.IsEmpty ? node.CalculateBoundingBox(new GraphicsState(), true) : rectf;

				if (!expanded.IsEmpty)
				{
					bounds = Node.ConvertToBoundingRectangle(node.Convert(expanded, 75u));
					bounds = Rectangle.Inflate(bounds, 3, 3);
				}
			}

			// With a delegate and updates enabled, only the count is raised, so the next tick
			// calls the delegate. With a delegate and updates disabled, this invalidation is
			// dropped altogether.
			if (update != null && enableUpdate)
			{
				missedUpdates++;
				return;
			}
			else if (update == null)
			{
				if (debugInvalidation && !this.control.IsDisposed && !bounds.IsEmpty)
				{
					Graphics debugGraphics = Graphics.FromHwnd(this.control.Handle);

					using (SolidBrush b = new SolidBrush(System.Drawing.Color.Red))
					{
						debugGraphics.FillRectangle(b, bounds);
					}

					System.Threading.Thread.Sleep(10);
				}

				if (!bounds.IsEmpty)
					this.control.Invalidate(bounds);

				// updateNow forces the invalidated area to paint before returning.
				if (updateNow)
					this.control.Update();
			}
		}
	}

	private Widget ContainingWidget(Node node)
	{
		// Returns the node itself when it is a widget, otherwise its nearest enclosing widget.
		if (node is Widget)
			return (Widget) node;
		return (Widget) node.ContainingNodeOfType(typeof(Widget));
	}

	private void control_MouseWheel(object sender, MouseEventArgs e)
	{
		// Ignored while a press, drag or capture is active. Starting at the canvas around the hit
		// node, each canvas's widget is offered the delta in its own coordinates; if it declines,
		// the next canvas up is tried, so inner scroll areas get first chance.
		if(!HasCapture )
		{
			Node node = form_Hittest(e.X, e.Y, false);
			if(node != null)
			{
				CanvasNode cn = (CanvasNode)node.ContainingNodeOfType(typeof(CanvasNode));
				bool handled = false;

				while (cn != null)
				{
					Widget widget = ContainingWidget(cn);
					if (widget != null)
					{
						PointF ptf = widget.Convert(e.Location, 27u);
						handled = widget.OnMouseWheel(cn, e.Delta, ptf);
						if (handled)
							break;
						if(cn.Parent == null)
						{
							//we've bumped into an item outside the canvas
							break;
						}
						cn = (CanvasNode) cn.Parent.ContainingNodeOfType(typeof(CanvasNode));
					}
					else
					{
						// We hit the canvas, but apparently no widget.
						break;
					}
				}
			}
		}
	}

	private void form_MouseDown(object sender, MouseEventArgs e)
	{
		form_MouseDown(sender, e, false);
	}

	/// <summary>
	/// Determines which UI node lies at a given location of the hosting control.
	/// </summary>
	/// <param name="x">X location</param>
	/// <param name="y">Y location</param>
	/// <returns>The node found at the location</returns>
	public Node FindWidget(int x, int y)
	{
		return form_Hittest(x, y, false);
	}

	private Node form_Hittest(int x, int y, bool dropTest)
	{
		// Topmost nodes are tried from the end of the list back, since they are drawn last and so
		// lie on top; each gets its matrix up to the root with flags 91u. Only if none claims the
		// point is the modal widget or, without one, the root tested.
		int ix = topMostNodes.Count;

		if (ix > 0)
		{
			for (int i = ix - 1; i >= 0; i--)
			{
				Node node = topMostNodes[i];

				if (node.Visible)
				{
					Matrix2D mx = new Matrix2D();
					node.ConcatenateNodeMatrices(mx, 91u, this.rootWidget);

					Node n = node.onHittest(x, y, dropTest, mx);
					if (n != null)
						return n;
				}
			}
		}

		// perform primary hittest only if modal widget not available
		if (this.modalWidget != null)
			return modalWidget.OnHittest(x, y, false);
		else
			return this.rootWidget.OnHittest(x, y, false);
	}

	/// <summary>
	/// nestedCall is true when this method calls itself because a widget's mouse down changed what
	/// lies under the pointer; that pass skips the capture and state checks, since the state is
	/// already PreDrag.
	/// </summary>
	private void form_MouseDown(object sender, MouseEventArgs e, bool nestedCall)
	{
		Node newHit = form_Hittest(e.X, e.Y, false);

		// A further click on a widget that wants double clicks is left to control_DoubleClick.
		if (newHit != null)
		{
			Widget newHitWidget = ContainingWidget(newHit);

			// do not delegate to dbl. click handler if widget wants it
			if (e.Clicks > 1 && newHitWidget.WantsDoubleClick)
				return;
		}

		if (!nestedCall)
		{
			// Capture mode consumes the press, and a press while another press or drag is still
			// tracked is ignored.
			if (HandleCapture(e, null))
				return;
			if (this.mouseState != MouseState.Inactive)
				return;
		}

		this.hit = newHit;
		// Clicking outside an open modal widget closes it; for a right click the point is tested
		// again against the whole tree so the click still reaches what lies beneath.
		if (modalWidget != null && this.hit == null)
		{
			ModalWidget = null;
			if (e.Button == MouseButtons.Right)
				this.hit = this.form_Hittest(e.X, e.Y, false);
		}

		if (this.hit != null)
		{
			Widget widgetHandler;

			widgetHandler = ContainingWidget(hit);

			// The press is recorded and the state becomes PreDrag; a move beyond hitSlop from
			// ptAnchor turns it into a drag, a release into a click.
			lastPress = this.hit;
			ptAnchor = new Point(e.X, e.Y);
			cTabletInput = 0;
			this.mouseState = MouseState.PreDrag;
			this.hitSlop = widgetHandler.DragSlop;

			// The previous focus widget is passed to OnMouseDown so the widget knows where focus
			// came from.
			Widget ofocus = Focus; // cache old focus

			// If the hit node is not a tab stop, focus goes to the nearest enclosing widget that
			// is; if none is, focus stays where it was.
			if (hit.TabStop)
				Focus = widgetHandler; // always inform that a widget is about to get focus BEFORE OnMouseDown event
			else
			{
				// go up in the widget hierarchy looking for a parent that wants to do focus
				Widget parentOfType = (Widget) widgetHandler.GetParentOfType(typeof(Widget));
				while (parentOfType != null)
				{
					if (parentOfType.TabStop)
					{
						Focus = parentOfType;
						break;
					}

					parentOfType = (Widget) parentOfType.GetParentOfType(typeof(Widget));
				}
			}

            // For pen input, the first left-button packet supplies position, pressure, eraser flag
            // and time, and the anchor moves to that packet's client point so later drag offsets
            // are measured from the pen.
            if (registeredForTabletInput && widgetHandler.WantsTabletInput)
            {

                // For tablet input, only the first LMouse will be last to go at mouse down, so we'll have to manually store it
                Tablet.Packet tablet = Tablet.Instance.FirstLbuttonPacket(control.Handle);
                if(tablet != null)
                {
                    System.Drawing.Point lbutton = control.PointToClient(new System.Drawing.Point(tablet.X, tablet.Y));

                    // Store the tablet anchor (in the unmoving node coordinate) and use that on the tablet input instead

                    ptAnchor = lbutton;

                    cTabletInput++;
                    PointF ptf = widgetHandler.Convert(lbutton, 27u);
                    widgetHandler.OnMouseDown(hit, ofocus, new Widget.MouseState(ptf.X, ptf.Y, true, tablet.Pressure, tablet.Eraser, tablet.Time));
                    mouseUpStack.Push(widgetHandler);
                }
            }
            if (cTabletInput == 0)
            {
                // Mouse path, used only when no tablet packet was delivered; the point is
                // converted into the widget's coordinates with flags 27u.
                PointF ptf = widgetHandler.Convert(new Point(e.X, e.Y), 27u);
                widgetHandler.OnMouseDown(hit, ofocus, new Widget.MouseState(ptf.X, ptf.Y, e.Button == MouseButtons.Left, e.Button == MouseButtons.Right));

                // find out if widget grabbed the capture beyond the extents of the widget region
                if (hit.Host == null)
                {
                    // The widget removed the hit node from the tree during OnMouseDown, so the
                    // press ends here and the widget is not queued for a release.
                    hit = null;
                    this.mouseState = MouseState.Inactive;
                }
                else
                    mouseUpStack.Push(widgetHandler);
            }

			if (hit != null)
			{
				// Hit test again after the widget handled the press; if a different node now lies
				// under the pointer, such as a newly opened popup, the press is sent to it as a
				// nested call.
				Node newerHit = form_Hittest(e.X, e.Y, false);

				// check to see if another widget is trying to get the mouse down message
				if (newerHit != hit)
					form_MouseDown(sender, e, true);

				widgetHandler.Invalidate();
			}
		}
	}

	private void mouseUp()
	{
        // Releases every pressed widget, including those added by nested presses, and leaves the
        // stack empty.
        while (mouseUpStack.Count > 0)
		{
			Widget widgetHandler;
            widgetHandler = mouseUpStack.Pop();
            widgetHandler.OnMouseUp();
		}
	}

	/// <summary>
	/// Ends the current drag operation.
	/// </summary>
	/// <param name="cancel"></param>
	private void form_EndDrag(bool cancel)
	{
		// A sub-hit left from drag promotion gets its own release and repaint before the drag
		// owner is told the drag ended.
		if (subhit != null && subhit != hit)
		{
			Widget subhandler;

			subhandler = ContainingWidget(subhit);
			subhandler.OnMouseUp();
			subhandler.Invalidate();
		}

		Widget widgetHandler;
		widgetHandler = ContainingWidget(hit);

		// Walks up while each widget promotes the drag to its parent, so OnEndDrag reaches the
		// widget that took over the drag.
		while (widgetHandler.PromoteDrag(hit))
			widgetHandler = ContainingWidget(widgetHandler.Parent);

		widgetHandler.OnEndDrag(cancel);
		this.mouseState = MouseState.Inactive;
		this.mouseUp();

		// reevaluate mouseover node
		if (cancel)
		{
			Point pt;
			pt = control.PointToClient(Control.MousePosition);
			updateHittest(pt.X, pt.Y);
		}
	}

	private void form_MouseUp(object sender, MouseEventArgs e)
	{
		// A release in PreDrag is a click: left or right buttons send OnClick in the widget's
		// coordinates, then all pressed widgets are released. A release during Drag first replays
		// the final move, so the widget sees the last position, then ends the drag.
		if (HandleCapture(e, null))
			return;

		if (this.mouseState == MouseState.PreDrag)
		{
			Widget widgetHandler;
			widgetHandler = ContainingWidget(this.hit);
			
			if (e.Button == MouseButtons.Right || e.Button == MouseButtons.Left)
			{
				PointF ptf = widgetHandler.Convert(new Point(e.X, e.Y), 27u);
				widgetHandler.OnClick(this.hit, new Widget.MouseState(ptf.X, ptf.Y, e.Button == MouseButtons.Left, e.Button == MouseButtons.Right));
			}

			this.mouseState = MouseState.Inactive;
			this.mouseUp();
		}
		else if (this.mouseState == MouseState.Drag)
		{
			form_MouseMove(sender, e);
			form_EndDrag(false);			
		}
		
		if (registeredForTabletInput)
		{
			// Drops tablet packets left over from this press so the next press does not see them.
			Tablet.Instance.FlushPackets(control.Handle);
		}
	}

	private void updateHittest(int x, int y)
	{
		// Hover tracking: when the node changes, the sub-hit and old widgets get OnMouseLeave with
		// the new node, then the new widget gets OnMouseEnter; subhit is cleared because it
		// belongs only to the drag that set it.
		Node newHit = form_Hittest(x, y, false);
		if (this.hit != newHit)
		{
			if (subhit != null && subhit != hit)
			{
				Widget subhandler = ContainingWidget(subhit);
				subhandler.OnMouseLeave(newHit);
			}

			if (this.hit != null)
			{
				Widget widgetHandler;
				widgetHandler = ContainingWidget(this.hit);
				widgetHandler.OnMouseLeave(newHit);
			}

			this.hit = newHit;
			subhit = null;

			if (this.hit != null)
			{
				Widget widgetHandler;
				widgetHandler = ContainingWidget(this.hit);
				widgetHandler.OnMouseEnter(this.hit);
			}
		}
	}

	private void form_MouseMove(object sender, MouseEventArgs e)
	{
		if (HandleCapture(e, null))
			return;

		if (ignoreMouseMove)
			return;

		// No press: update hover, then pass the move in the hovered widget's coordinates.
		if (this.mouseState == MouseState.Inactive)
		{
			updateHittest(e.X, e.Y);
			if (this.hit != null)
			{
				Widget widgetHandler;
				widgetHandler = ContainingWidget(this.hit);
				PointF ptf = widgetHandler.Convert(new Point(e.X, e.Y), 27u);
				widgetHandler.OnMouseMove(this.hit, ptf.X, ptf.Y);
			}
		}
		else if (this.mouseState == MouseState.PreDrag)
		{
			// Macro.IsWithinEpsilon checks each axis against the slop; leaving the box on either
			// axis starts a drag.
			if (!Macro.IsWithinEpsilon(e.X, ptAnchor.X, hitSlop.Width) ||
			    !Macro.IsWithinEpsilon(e.Y, ptAnchor.Y, hitSlop.Height))
			{
				Widget widgetHandler;
				widgetHandler = ContainingWidget(this.hit);

				Widget parent = widgetHandler;
				// While a widget promotes the drag, the original node is kept in subhit, hit
				// becomes the pressed widget, and the drag owner moves one widget up.
				while (parent.PromoteDrag(hit))
				{
					subhit = this.hit;
					hit = widgetHandler;
					parent = ContainingWidget(parent.Parent);
				}

				// if this widget itself can handle drag/drop, then start cut n' drop
				if (widgetHandler.DragSource == true)
				{
					// A drag-source widget starts a system drag-and-drop instead of an internal
					// drag; DoDragDrop returns only when that operation ends, and the state is
					// Inactive first, as moves dispatched within it must not start another drag.
					this.mouseState = MouseState.Inactive;
					control_DoDragDrop(parent, widgetHandler, e.X, e.Y);
				}
				else
				{
					// Otherwise the owner begins an internal drag; the flag tells it whether the
					// right button is the one moving.
					this.mouseState = MouseState.Drag;
					parent.OnBeginDrag(hit, e.Button == MouseButtons.Right);
				}
			}
		}
		else if (this.mouseState == MouseState.Drag)
		{
			Widget widgetHandler;
			widgetHandler = ContainingWidget(hit);
			while (widgetHandler.PromoteDrag(hit))
				widgetHandler = ContainingWidget(widgetHandler.Parent);

			// Packets with button value 1 become OnDrag calls, but every packet read raises
			// cTabletInput, which then suppresses the mouse call. A pen at client 130,90 with
			// anchor 100,100 gives offset 30,-10.
			if (widgetHandler.WantsTabletInput)
			{
				// Get the tablet packages for the WidgetHost and send it to widget anyway
				Tablet.Packet[] packets = Tablet.Instance.GetPackets(control.Handle);
				if(packets.Length > 0)
				{
					foreach(Tablet.Packet packet in packets)
					{
						if(packet.Buttons == 1)
					{
						Point ptLocal = control.PointToClient(new Point(packet.X, packet.Y));
						Point ptOffset = new Point(ptLocal.X - ptAnchor.X, ptLocal.Y - ptAnchor.Y);
						PointF ptf = widgetHandler.Convert(ptLocal, 27u);
						
						widgetHandler.OnDrag(ptOffset, new Widget.MouseState(ptf.X, ptf.Y, true, packet.Pressure, packet.Eraser, packet.Time));
						}

						cTabletInput++;
					}
				}
			}
			if (cTabletInput == 0)
			{
				// Offset is from the anchor in client pixels, the point in the widget's
				// coordinates: mouse at 120,95 with anchor 100,100 gives 20,-5.
				Point ptOffset = new Point(e.X - ptAnchor.X, e.Y - ptAnchor.Y);
				PointF ptf = widgetHandler.Convert(new PointF(e.X, e.Y), 27u);
				
				widgetHandler.OnDrag(ptOffset, new Widget.MouseState(ptf.X, ptf.Y, true, false));
			}
		}
	}

	private void control_MouseLeave(object sender, EventArgs e)
	{
		// Only hover state is cleared here; during a press or drag the hit node is kept so the
		// drag can continue.
		if (this.mouseState == MouseState.Inactive)
		{
			if (this.hit != null)
			{
				if (subhit != null && subhit != hit)
				{
					Widget subhandler = ContainingWidget(subhit);
					subhandler.OnMouseLeave(null);
					subhandler.Invalidate();
				}

				Widget widgetHandler;
				widgetHandler = ContainingWidget(this.hit);
				widgetHandler.OnMouseLeave(null);
				widgetHandler.Invalidate();

				this.hit = null;
				subhit = null;
			}
		}
	}

	private void control_SizeChanged(object sender, EventArgs e)
	{
		Rectangle rc = control.ClientRectangle;

		// An empty client area is skipped so the tree is never resized to nothing.
		if (!rc.IsEmpty)
		{
			rootWidget.Resize(
				control.ClientRectangle.Width,
				control.ClientRectangle.Height);

			rootWidget.Invalidate();
			// Makes the next Draw rerun PrepForDraw for the new size.
			layoutChanges++;
		}
	}

	private void control_HandleDestroyed(object sender, EventArgs e)
	{
		if (registeredForTabletInput)
		{
			Tablet.Instance.Unregister(control.Handle);
		}
	}

	private void control_GotFocus(object sender, EventArgs e)
	{
		// Only if no widget holds focus: the default widget is tried; if it is no longer in the
		// tree it is forgotten and focus stays unset.
		if (!enableInput)
			return;

		// inform the root that the form has got the focus
		if (Focus == null)
		{
			if (DefaultWidget != null && DefaultWidget.Host == null)
			{
				DefaultWidget = null;
				return;
			}

			Focus = DefaultWidget;
		}
	}

	private void control_LostFocus(object sender, EventArgs e)
	{
		// Clearing focus here means key events are dropped until a widget regains it.
		Focus = null;
	}

	private void control_KeyPress(object sender, KeyPressEventArgs kpea)
	{
		if (Focus != null)
			Focus.OnKeyPress(kpea);
	}

	private void control_KeyDown(object sender, KeyEventArgs kea)
	{
		// Capture takes keys first, then Escape cancels an internal drag. Next the focus widget
		// gets the key, then each enclosing widget through OnKeyDownContained until one sets
		// Handled. Unhandled Tab, Up and Down move focus; Escape closes a modal widget.
		if (HandleCapture(null, kea))
			return;

        if (kea.KeyCode == Keys.Escape && MouseState.Drag == mouseState)
		{
			form_EndDrag(true);
			kea.Handled = true;
			return;
		}

		if (Focus != null)
			if (Focus.WidgetHost != null && !kea.Handled)
			{
				Focus.OnKeyDown(kea);
				// Focus is read again because OnKeyDown may have cleared focus or removed the
				// widget from the tree.
				if (Focus != null && Focus.WidgetHost != null && !kea.Handled)
				{
					Widget parentWidget = (Widget) Focus.GetParentOfType(typeof(Widget));

					while (parentWidget != null)
					{
						parentWidget.OnKeyDownContained(Focus, kea);

						if (kea.Handled)
							break;

						parentWidget = (Widget) parentWidget.GetParentOfType(typeof(Widget));
					}
				}

				if (kea.Handled)
					return;
			}

		if (!kea.Handled)
		{
			Widget nextFocus;
			bool wrap;

			switch (kea.KeyCode)
			{
				case System.Windows.Forms.Keys.Tab:
				case System.Windows.Forms.Keys.Up:
				case System.Windows.Forms.Keys.Down:
					// Down and unshifted Tab move forward; Up and Shift+Tab move back, with the
					// order taken from GetNextWidget.
					bool next = kea.KeyCode == System.Windows.Forms.Keys.Down ||
									kea.KeyCode == System.Windows.Forms.Keys.Right ||
									(kea.KeyCode == System.Windows.Forms.Keys.Tab && ((kea.Modifiers & System.Windows.Forms.Keys.Shift) == 0));

					wrap = false;
					nextFocus = GetNextWidget(!next, out wrap);

					if (nextFocus != null)
					{
		   				Focus = nextFocus;
		   				// The newly focused widget is scrolled into view.
		   				Widget.ScrollToShow(nextFocus);
		   			}

					kea.Handled = true;
					break;

				case System.Windows.Forms.Keys.Escape:
					// for drop down support
					if (modalWidget != null)
						this.ModalWidget = null;
					break;
			}
		}
	}

	private void control_KeyUp(object sender, KeyEventArgs kea)
	{
		if (Focus != null)
			Focus.OnKeyUp(kea);
	}

	private void control_DoubleClick(object sender, EventArgs e)
	{
		// Goes to the widget of the last pressed node, and only if it asked for double clicks; the
		// position is the current mouse position in that widget's coordinates.
		if (lastPress != null)
		{
			Widget widgetHandler;
			widgetHandler = ContainingWidget(lastPress);
			if (widgetHandler.WantsDoubleClick)
			{
				Point pt;
				pt = control.PointToClient(Control.MousePosition);

				PointF ptf = widgetHandler.Convert(pt, 27u);
				widgetHandler.OnDoubleClick(lastPress, new Widget.MouseState(ptf.X, ptf.Y, true, false));
			}
		}
	}

	/// <summary>
	/// Renders the drag source into a transparent bitmap, fades it with a wipe mask and uses it as
	/// the drag image. Bounds use flags 75u, inflated by 2 and capped at 256 each way: a 300x40 box
	/// becomes 304x44, then 256x44.
	/// </summary>
	private void control_DoDragDrop(Widget widgetHandler, Widget dragSource, int mouseX, int mouseY)
	{
		//Shrink image list when doing drag drop

		Matrix2D mxSource;
		GraphicsState gsSource;

		mxSource = new Matrix2D();
		dragSource.ConcatenateNodeMatrices(mxSource, 75u, null);
		gsSource = new GraphicsState();
		gsSource.Matrix.Multiply(mxSource);

		RectangleF rfBounds = dragSource.CalculateBoundingBox(gsSource, true);
		// The source's origin in that space, used to place the drawing inside the cropped bitmap.
		PointF ptf = gsSource.Matrix.TransformPoint(new PointF(0, 0));

		Rectangle rBounds = Node.ConvertToBoundingRectangle(rfBounds);
		rBounds = Rectangle.Inflate(rBounds, 2, 2);

		rBounds.Width = Math.Min(rBounds.Width, 256);
		rBounds.Height = Math.Min(rBounds.Height, 256);
		this.imageListDrag.ImageList.ImageSize = new System.Drawing.Size(rBounds.Width, rBounds.Height);

		using (ImageLock bitmapLock = ImageManager.Instance.GetFilledImageLock(rBounds.Width, rBounds.Height, Sony.RaldaVo.TextGen.CoreGraphics.PixelFormat.BGRA32, Color.FromArgb(0, 0, 0, 0)))
		{
			// get transparent bitmap
			using (Bitmap b = ImageManager.Instance.BitmapFromImageLock(bitmapLock))
			{
				using (Graphics g = Graphics.FromImage(b))
				{
					GraphicsState gsBitmap = new GraphicsState(g);
					// The translation puts the source's origin at its offset from the bitmap's
					// top-left corner.
					gsBitmap.Matrix.Translate(ptf.X - rBounds.X, ptf.Y - rBounds.Y);

					// draw content into background sized bitmap
					dragSource.OnDraw(gsBitmap);

					// Built once and reused for every later drag.
					if (dragMask == null)
					{
						dragMask = new SimpleMask(MaskDefinition.Type.MagicCircle, SimpleMask.MaskMode.AlphaGraphToBlack);
						WipeMask wipe = (WipeMask)dragMask.Mask;
						wipe.DefaultUnitType = StandardFilter.FilterUnit.Normalized;
						wipe.Angle = 35;
						wipe.Progress = (0.5);
						wipe.Falloff = (0.6);
						wipe.AlphaMask = true;
					}

					// apply mask on drag image
					dragMask.Process(bitmapLock, 1.0);

					imageListDrag.Clear();
					imageListDrag.Add(b);
				}
			}
		}
		// allow caller to update image or customize object
        
            object dataObject = widgetHandler.CreateDragDropObject(dragSource);

            // The widget owning the drag builds the data object; when it returns null no system
            // drag starts.
            if (dataObject != null)
            {
                // do drag/drop

                imageListDrag.BeginDrag(0, new Point(mouseX - rBounds.X, mouseY - rBounds.Y));

                // The image offset given to BeginDrag keeps the press point under the cursor;
                // DoDragDrop returns only when the drop ends, after which the image is taken down.
                this.control.DoDragDrop(dataObject, DragDropEffects.All);

                // cleanup
                imageListDrag.EndDrag();
            }
	}

	/// <summary>
	/// The overlay drag and drop for the widget host
	/// </summary>
	private void control_GiveFeedback(object sender, GiveFeedbackEventArgs e)
	{
        // Moves the drag image with each feedback event while a drag image is shown.
        if (imageListDrag.InDrag)
			imageListDrag.DoDrag();
	}

	private Widget findDragDropHandler(Node hit)
	{
		// Returns the nearest widget, starting at the hit node's container, whose DropTarget is
		// set, or null if none up the chain is.
		Widget widgetHandler = (Widget)hit.GetContainerOfType(typeof(Widget));

		while (widgetHandler != null)
		{
			if (widgetHandler.DropTarget == true)
				return widgetHandler;

			widgetHandler = (Widget)widgetHandler.GetParentOfType(typeof(Widget));
		}

		return null;
	}


	private void control_HandleDragDrop(object sender, DragEventArgs e, bool drop)
	{
		// Drag events give screen coordinates, so the point is turned into client pixels before
		// the drop-mode hit test.
		Point pt = control.PointToClient(new Point(e.X, e.Y));
		Node hit = form_Hittest(pt.X, pt.Y, true);

		if (hit != null)
		{
			Widget widgetHandler = findDragDropHandler(hit);

			//	if drop handler is changing, need to notify previous change that drop has been aborted
			if (dragTarget != null && dragTarget != widgetHandler)
			{
				dragTarget.OnDragDropLeave();
				dragTarget = null;
			}

			if (widgetHandler != null)
			{
				PointF ptf = widgetHandler.Convert(pt, 27u);

				//	inform node to enter drag & drop mode
				if (dragTarget == null)
				{
					dragTarget = widgetHandler;
					dragTarget.OnDragDropEnter(e.Data, ptf);
				}

				// The effect becomes Move only when the target accepts the data; otherwise this
				// call leaves it as the event set it.
				if (dragTarget.OnDragDropQuery(e.Data, ptf))
				{
					dragTarget.OnDragDropOver(e.Data, ptf);
					e.Effect = DragDropEffects.Move;
				}

				// if drop, inform the node of the drop
				if (drop)
				{
					// The drop goes to the target and dragTarget is cleared, so DragLeave will not
					// also send a leave.
					dragTarget.OnDragDrop(e.Data, ptf);
					dragTarget = null;
				}

				return;
			}
		}
		else if (dragTarget != null)
		{
			dragTarget.OnDragDropLeave();
			dragTarget = null;
		}

		e.Effect = DragDropEffects.None;
	}

	private void control_DragOver(object sender, DragEventArgs e)
	{
		control_HandleDragDrop(sender, e, false);
	}

	private void control_DragDrop(object sender, DragEventArgs e)
	{
		control_HandleDragDrop(sender, e, true);
		performingDragDrop = false;
	}

	private void control_DragEnter(object sender, DragEventArgs e)
	{
		performingDragDrop = true;
		control_HandleDragDrop(sender, e, false);
	}

	private void control_DragLeave(object sender, EventArgs e)
	{
		//	notify last drag & drop node to leave this mode

		if (dragTarget != null)
		{
			dragTarget.OnDragDropLeave();
			dragTarget = null;
		}

		performingDragDrop = false;
	}

	public bool PerformingDragDrop
	{
		get
		{
			return performingDragDrop;
		}
	}

	/// <summary>
	/// The form that hosts the control.
	/// </summary>
	public Form ParentForm
	{
		get
		{
			Form form = null;

			if (control is Form)
				form = (Form)control;
			else
				form = control.ParentForm;

			return form;
		}
	}

	public Control Control
	{
		get
		{
			return this.control;
		}
	}

	public bool EnableInput
	{
		get
		{
			return this.enableInput;
		}

		set
		{
			enableInput = value;
		}
	}

	public bool BypassEffects
	{
		get
		{
			return rootWidget.ByPassFilterNodes;
		}

		set
		{
			rootWidget.ByPassFilterNodes = value;
		}
	}

	public Keys ModifierKeys
	{
		get
		{
			return System.Windows.Forms.Control.ModifierKeys;
		}
	}

	public MouseButtons MouseButtons
	{
		get
		{
			return System.Windows.Forms.Control.MouseButtons;
		}
	}

	public bool EnableUpdate
	{
		get
		{
			return this.enableUpdate;
		}

		set
		{
			this.enableUpdate = value;
		}
	}

	/// <summary>
	/// Replacing the timeline resets its reference tick to now, so AnimationTime starts again from
	/// zero.
	/// </summary>
	public Timeline AnimationTimeline
	{
		get
		{
			return this.timeline;
		}
		set
		{
			this.timeline = value;
			this.timeline.ReferenceTick = AnimationClockTick;
		}

	}

	public double AnimationClockTick
	{
		get
		{
			return watch.QueryTime(true);
		}
	}

	public double AnimationTime
	{
		get
		{
			// Time since the timeline's reference tick, in the units of the stopwatch reading.
			return AnimationClockTick - this.AnimationTimeline.ReferenceTick;
		}
	}

	public bool HasCapture
	{
		get
		{
			// True during a press, a drag or capture mode; the wheel is ignored while this holds.
			return this.mouseState == MouseState.Drag || this.mouseState == MouseState.PreDrag || widgetCaptured != null;
		}
	}

	public StyleSheet RootStyleSheet
	{
		get
		{
			return this.stylesheet;
		}

		set
		{
			this.stylesheet = value;
		}
	}

	public Widget RootWidget
	{
		get
		{
			return this.rootWidget;
		}
	}

	/// <summary>
	/// Gets the location of the mouse relative to the hosting window.
	/// </summary>
	public PointF MouseClientPosition
	{
		get
		{
			// Gives 0,0 until the handle exists.
			if (handleCreated)
			{
				Point pt = control.PointToClient(Control.MousePosition);
				return new PointF(pt.X, pt.Y);
			}
			return new PointF(0, 0);
		}
	}

	public Tablet.Packet[] TabletPackets
	{
		get
		{
			return Tablet.Instance.GetPackets(control.Handle);
		}
	}

	private	List<Node>		invalidLayoutNodes = new List<Node>();

	/// <summary>
	/// Determines the separation of the isometric drawing pass.
	/// </summary>
	[Number(0d, 1d, 0d, 0d, 1d)]
	public double IsometricSeparation
	{
		get
		{
			return this.isometric_separation;
		}

		set
		{
			// The root is invalidated so the second drawing pass in Draw picks up the new
			// separation.
			isometric_separation = value;

			this.RootWidget.Invalidate();
		}
	}

	public Widget ModalWidget
	{
		get
		{
			return modalWidget;
		}

		// The old modal widget gets OnLeaveModal before the new one gets OnEnterModal; setting the
		// same widget again sends both to it.
		set
		{
			if (modalWidget != null)
				modalWidget.OnLeaveModal();

			modalWidget = value;

			if (modalWidget != null)
				modalWidget.OnEnterModal();
		}
	}

	public Point DragAnchor
	{
		get
		{
			return ptAnchor;
		}
	}

	public void UpdateDragAnchor(Point ptDelta)
	{
		// Shifts the anchor by a delta so later offsets stay relative to it: anchor 100,100 with
		// delta 5,-2 becomes 105,98.
		ptAnchor.X += ptDelta.X;
		ptAnchor.Y += ptDelta.Y;
	}

	public void ResetMouseAnchor(Point pt)
	{
		// Moves the cursor to a client point and reads the anchor back from the cursor's actual
		// position; ignoreMouseMove is raised around the move.
		ignoreMouseMove = true;
		Cursor.Position = control.PointToScreen(pt);
		ptAnchor = control.PointToClient(Cursor.Position);
		ignoreMouseMove = false;
	}

	public IntPtr Handle
	{
		get
		{
			return control.Handle;
		}
	}

	public System.Timers.Timer GetManagedTimer(double interval, bool autoreset, bool start, ElapsedEventHandler handler)
	{
		// Returns null after Close. Timers are synchronized to the control and kept in
		// managedTimers so Close can stop them.
		if (timer == null)
			return null;

		System.Timers.Timer _timer = new System.Timers.Timer();
		_timer.Interval = interval;
		_timer.AutoReset = autoreset;
		_timer.SynchronizingObject = control;
		if (handler != null)
			_timer.Elapsed += handler;
		managedTimers.Add(_timer);
		if (start)
			_timer.Start();

		return _timer;
	}

	public void ReleaseManagedTimer(System.Timers.Timer timer)
	{
		// Stops, disposes and forgets a timer from GetManagedTimer.
		timer.Stop();
		timer.Dispose();
		managedTimers.Remove(timer);
	}

	/// <summary>
	/// Timer that delays showing a tool tip for a widget.
	/// </summary>
	private System.Timers.Timer			tooltipTimer;

	/// <summary>
	/// Widget whose tool tip is pending.
	/// </summary>
	private Widget						tooltipWidget	= null;

	private void TooltipPop(object sender, ElapsedEventArgs e)
	{
		// Shows the pending widget's text below the pointer, shifted down by the cursor height
		// less 10 (pointer at y 50 with a 32-pixel cursor gives 72), then clears the pending
		// widget.
		if (tooltipWidget != null)
		{
			Point location = control.PointToClient(Control.MousePosition);

			if (control.Cursor != null)
				location.Y += SystemInformation.CursorSize.Height - 10;

			tooltip.Show(tooltipWidget.TooltipText, control, location, tooltip.AutoPopDelay);

			tooltipWidget = null;
		}
	}

	/// <summary>
	/// Called when the hid moves over a node that has a tool tip.
	/// </summary>
	public void TooltipEnter(Widget widget)
	{
		// Widgets without text are ignored; otherwise a new managed timer starts, using the
		// tooltip's AutomaticDelay as its interval.
		if (!string.IsNullOrEmpty(widget.TooltipText))
		{
			tooltipWidget = widget;
			tooltipTimer = GetManagedTimer(tooltip.AutomaticDelay, false, true, TooltipPop);
		}
	}

	/// <summary>
	/// Called when the hid moves away from a node that has a tool tip.
	/// </summary>
	public void TooltipLeave()
	{
		// Clears the pending widget, stops its timer and hides any tooltip already shown.
		tooltipWidget = null;

		if (tooltipTimer != null)
		{
			ReleaseManagedTimer(tooltipTimer);
			tooltipTimer = null;
		}
	
		tooltip.Hide(control);
	}

	private void SubscribeToClickEvents(Menu.MenuItemCollection items)
	{
		// Submenus are walked recursively; only leaf items get click handlers.
		foreach (MenuItem item in items)
		{
			if (item.MenuItems.Count > 0)
				SubscribeToClickEvents(item.MenuItems);
			else
				item.Click += new EventHandler(OnMenuItemSelect);
		}
	}

	private void OnMenuItemSelect(object obj, EventArgs args)
	{
		// Clearing menuWidget marks the menu as answered, so the dismiss timer later sends
		// nothing.
		if (menuWidget != null)
		{
			menuWidget.OnContextMenuSelect((MenuItem)obj, menuContext);
			menuWidget = null;
		}
	}

	private void PopContextMenu(Widget widget, Point pt, object context)
	{
		ContextMenu contextMenu;

		// Widgets may return null for no menu. After Show returns, the timer is started; if it
		// finds menuWidget still set, no item was chosen and the widget is told the menu was
		// dismissed.
		contextMenu = widget.CreateContextMenu(context);

		if(contextMenu != null)
		{
			SubscribeToClickEvents(contextMenu.MenuItems);
			menuWidget = widget;
			menuContext = context;
			contextMenu.Show(control, pt);

			if (menuTimer == null)
			{
				// need to poll to determine when context menu code disables its tracker
				menuTimer = GetManagedTimer(0.01, false, false, new ElapsedEventHandler(PopContextMenu_CancelTracker));
			}
			menuTimer.Start();
		}
	}

	private void PopContextMenu_CancelTracker(object sender, ElapsedEventArgs e)
	{
		if (menuWidget != null)
		{
			menuWidget.OnContextMenuDismiss(menuContext);
			menuWidget = null;
		}
	}

	public void PopContextMenu(Widget widget, PointF ptf, object context)
	{
		// Converts from the widget's coordinates with Conversion.Global and rounds by adding 0.5:
		// 10.5,3.2 becomes 11,3.
		ptf = widget.Convert(ptf, (uint)Conversion.Global, null);
		PopContextMenu(widget, new Point((int)(ptf.X + 0.5), (int)(ptf.Y + 0.5)), context);
	}

	public void PopContextMenu(Widget widget, object context)
	{
		// Opens the menu at the current mouse position in client pixels.
		PopContextMenu(widget, control.PointToClient(Control.MousePosition), context);
	}

	private void InvalidateNodes(System.Collections.Generic.List<Node> nodes)
	{
		foreach (Node node in nodes)
		{
			// An empty rectangle makes rootWidget_Invalidated use the node's whole bounding box.
			rootWidget_Invalidated(node, RectangleF.Empty, false);
		}
	}

	/// <summary>
	/// Forces the widget host to refresh the UI. Force the refresh regardless of update flag.
	/// </summary>
	public void Refresh()
	{
		// Invalidates queued nodes before and after resizing the root to the client area, so both
		// the areas they covered and the areas they now cover repaint; layoutChanges makes the
		// next Draw rerun PrepForDraw.
		Rectangle rc = control.ClientRectangle;


		if (!rc.IsEmpty)
		{
			InvalidateNodes(invalidLayoutNodes);
			rootWidget.Resize(
				control.ClientRectangle.Width,
				control.ClientRectangle.Height);

			InvalidateNodes(invalidLayoutNodes);
			layoutChanges++;
		}
	}


	/// <summary>
	/// Adds a node to the root widget, optionally wrapped in a drop shadow.
	/// </summary>
	/// <param name="node"></param>
	/// <param name="addDropShadow"></param>
	public void Add(Node node, bool addDropShadow)
	{
		// The filter node wraps the node and becomes the root's child in its place; its id is the
		// node's id with _shadow appended.
		if (addDropShadow)
		{
			DropShadow dropShadow = new DropShadow();
			dropShadow.Color = Sony.RaldaVo.TextGen.CoreGraphics.XmlColorFloat.FromArgb(160, 0, 0, 0);
			dropShadow.DefaultUnitType = StandardFilter.FilterUnit.Pixel;
			dropShadow.Amount = 24;
			dropShadow.HorizontalOffset = 8;
			dropShadow.VerticalOffset = 8;

			FilterNode filterNodeWithShadow = new FilterNode(dropShadow);

			filterNodeWithShadow.Visible = true;

			filterNodeWithShadow.Id = node.Id + "_shadow";
			filterNodeWithShadow.Add(node);

			this.Add(filterNodeWithShadow);
		}
		else
		{
			this.Add(node);
		}
	}
	
	/// <summary>
	/// Adds a node to the root widget.
	/// </summary>
	/// <param name="node"></param>
	public void Add(Node node)
	{
		this.rootWidget.Add(node);
	}

	/// <summary>
	/// Draws the widget tree onto the given graphics.
	/// </summary>
	/// <param name="g"></param>
	public void Draw(Graphics g)
	{
		// Normal pass with ClearType text, then, when separation exceeds 0.001, an isometric pass
		// of the root with antialiased text; each push is paired with a pop so passes start from
		// the same state.
		GraphicsState gs;
		gs = new GraphicsState(g);

		gs.PushTextRenderingHint(System.Drawing.Text.TextRenderingHint.ClearTypeGridFit);
		gs.PushMatrix();
		Draw(gs);
		gs.PopMatrix();
		gs.PopTextRenderingHint();

		if (this.isometric_separation > 0.001)
		{
			gs.PushMatrix();
			gs.PushTextRenderingHint(System.Drawing.Text.TextRenderingHint.AntiAlias);
			rootWidget.OnDraw(gs, true, true, 0, (float) this.isometric_separation);
			gs.PopTextRenderingHint();
			gs.PopMatrix();
		}
	}

	public void DisableOverlay(bool disable)
	{
		//overlay disable call
		if (imageListDrag.InDrag)
			imageListDrag.ShowHide(!disable);
	}

	/// <summary>
	/// Draws the widget tree using the given graphics state.
	/// </summary>
	/// <param name="gs"></param>
	public void Draw(GraphicsState gs)
	{
		// Advances the timeline before drawing so animated values are current for this frame.
		AnimationTimeline.UpdateTick(AnimationClockTick, true);

		// NOTE: very important to do this - invalidations to measure cache needs to reset or layout will not update
		if (invalidLayoutNodes.Count > 0)
		{
			// Updates are off during Refresh so the invalidations it raises do not count toward
			// missedUpdates and schedule yet another update call.
			bool enableUpdateSaved = this.EnableUpdate;
			this.EnableUpdate = false;

				Refresh();
			invalidLayoutNodes.Clear();

			this.EnableUpdate = enableUpdateSaved;
		}

		if (this.layoutChanges > 0)
		{
			// PrepForDraw gets a fresh state with the same matrix and refills topMostNodes.
			GraphicsState gsPrep = new GraphicsState(gs.Matrix);
			this.rootWidget.PrepForDraw(gsPrep, topMostNodes);
			this.layoutChanges = 0;
		}

		// The root is drawn first and topmost nodes after, each with its own matrix up to the root
		// (flags 75u), so they appear on top.
		rootWidget.OnDraw(gs, true, false, 0, 0);

		if (topMostNodes.Count > 0)
		{
			foreach (Node node in topMostNodes)
			{
				if (node.Visible)
				{
					Matrix2D m;
					m = new Matrix2D();
					node.ConcatenateNodeMatrices(m, 75u, this.rootWidget);

					gs.PushMatrix(m, false);
					node.OnDraw(gs, false, false, 0, 0);
					gs.PopMatrix();
				}
			}
		}
	}

	/// <summary>
	/// Converts local client coordinates of a node to global coordinates
	/// </summary>
	/// <param name="ptf"></param>
	/// <param name="node"></param>
	/// <returns></returns>
	public PointF ConvertToScreen(PointF ptf, Node node)
	{
		// Converted with Conversion.Global, then rounded for PointToScreen with the fraction added
		// back: client x 10.3 becomes the screen x of pixel 10 plus 0.3.
		PointF ptfGlobal = node.Convert(ptf, (uint)Conversion.Global);

		Point ptGlobalRounded = new Point((int)Math.Round(ptfGlobal.X), (int)Math.Round(ptfGlobal.Y));
		Point pt = control.PointToScreen(ptGlobalRounded);

		return new PointF(pt.X + (ptfGlobal.X - ptGlobalRounded.X), pt.Y + (ptfGlobal.Y - ptGlobalRounded.Y));
	}

	/// <summary>
	/// Registers the hosting control for tablet input.
	/// </summary>
	/// <returns></returns>
	public bool RegisterForTabletInput()
	{
		// Registers once, and only when a tablet is found; HandleDestroyed unregisters.
		if (Tablet.Instance.Found && !registeredForTabletInput)
		{
			Tablet.Instance.Register(control.Handle);
			registeredForTabletInput = true;

			return true;
		}

		return false;

	}

	public Widget Focus
	{
		get
		{
			return focusWidget;
		}

		set
		{
			// Null clears focus. Otherwise the widget must belong to this host and be a tab stop,
			// or the call does nothing; the control takes keyboard focus first, the old widget
			// loses HasFocus and the new widget's index is stored.
			if (value == null)
			{
				// Setting Focus to null is a way to clear a previously assigned focus widget.
				// Don't bother searching the widget tree.
				if (this.focusWidget != null)
					this.focusWidget.HasFocus = false;

				this.focusWidget = null;
				return;
			}

			if (value != null)
			{
				if (value.Host == this)
				{
					if (value.TabStop)
					{
						if (!control.Focused)
						{
							control.Focus();
						}

						if ((this.focusWidget != null) && this.focusWidget != value)
							this.focusWidget.HasFocus = false;

						this.focusWidget = value;
						this.focusWidget.HasFocus = true;
						this.ixFocus = this.rootWidget.FindIndexByCriteria(typeof(Widget), true, true, this.focusWidget);
					}
				}
			}
		}
	}

	public Widget DefaultWidget
	{
		get
		{
			// Without an explicit default, the widget found first by FindByCriteria at index 0 is
			// used; a widget from another host is ignored by the setter.
			if (defaultWidget != null)
				return defaultWidget;

			return (Widget) rootWidget.FindByCriteria(typeof(Widget), true, true, 0);
		}

		set
		{
			if (value == null)
			{
				defaultWidget = null;
				return;
			}

			if (value.Host == this)
			{
				this.defaultWidget = value;
			}
		}
	}

	private Widget GetCurrentFocusWidget()
	{
		// Focus widget, else the default; if that widget is no longer in a tree, the widget now at
		// the stored focus index takes its place.
		Widget focus = null;

		if (focusWidget != null)
			focus = focusWidget;
		else if (defaultWidget != null)
			focus = defaultWidget;

        if (focus != null && focus.Host == null)
            focus = (Widget) this.rootWidget.FindByCriteria(typeof(Widget), true, true, this.ixFocus);

		return focus;
	}

	/// <summary>
	/// Restores focus to the focus widget or the default widget
	/// </summary>
	public void RestoreFocus()
	{
		Widget focus = GetCurrentFocusWidget();

		// Nothing happens when neither a focus nor a default widget can be found.
		if (focus != null)
			this.Focus = focus;
	}

	/// <summary>
	/// Moves to the next or previous widget set on this WidgetHost
	/// </summary>
	/// <param name="previous"></param>
	/// <param name="looped"></param>
	public Widget GetNextWidget(bool previous, out bool looped)
	{
		// Wraps around: with 5 widgets, next from index 4 gives 0 and previous from 0 gives 4,
		// both setting looped. With no current widget the first one is returned; a current widget
		// not found in the tree gives null.
		Widget cfw = GetCurrentFocusWidget();
		Widget widget = null;

		looped = false;
		if (cfw != null)
		{
			int index = this.rootWidget.FindIndexByCriteria(typeof(Widget), true, true, cfw);
			if (index >= 0)
			{
				int max = this.rootWidget.FindCountByCriteria(typeof(Widget), true, true);

				int findIndex = previous ? index - 1 : index + 1;

				if (findIndex < 0)
				{
					looped = true;
					findIndex = max - 1;
				}
				else if (findIndex >= max)
				{
					looped = true;
					findIndex = 0;
				}

				widget = (Widget) rootWidget.FindByCriteria(typeof(Widget), true, true, findIndex);
			}
		}
		else
		{
			widget = (Widget) rootWidget.FindByCriteria(typeof(Widget), true, true, 0);
			looped = false;
		}

		return widget;
	}

	private bool HandleCapture(MouseEventArgs me, KeyEventArgs ke)
	{
		// While a widget holds capture every mouse and key event is consumed here. Mouse events
		// first report the position; the event handler then decides whether capture continues. Key
		// events pass 0,0 as the point.
		if (widgetCaptured != null)
		{
			PointF ptf = new PointF(0f, 0f);
			if (me != null)
			{
				ptf = widgetCaptured.Convert(new Point(me.X, me.Y), 27u);
				captureHandler(ptf);
			}
			if(!captureEventHandler(me, ke, ptf))
			{
				widgetCaptured = null;
				captureHandler = null;
				captureEventHandler = null;
				control.Capture = false;
			}
			return true;
		}
		return false;
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool disposing)
	{
        // Only the explicit Dispose path calls Close; the finalizer only marks the object
        // disposed, because the control and timers may already have been finalized.
        if (!this.disposed)
        {
            if (disposing)
            {
                // Dispose managed resources.
                this.Close();
            }

            // Note disposing has been done.
            this.disposed = true;
        }
	}

    private	bool	disposed = false;

    ~WidgetHost()
    {
        // Do not re-create Dispose clean-up code here.
        // Calling Dispose(false) is optimal in terms of
        // readability and maintainability.
        Dispose(false);
    }
}


}
