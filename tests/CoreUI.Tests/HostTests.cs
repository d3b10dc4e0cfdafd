/*
 * Drives the widget host through a test form. Probe is a widget whose skin is one filled canvas
 * holding a 10-pixel "knob" hit target, and it logs each pointer, drag, key and modal event it
 * receives as a short string, which Take returns joined with "|" and then clears. The tests add
 * probes to form.Host and render them with form.Paint, reading pixels back from the bitmap. They
 * check that Invalidate reaches both the form and the update delegate, that a resize re-lays a
 * widget without placement, how shadowed and NoClip widgets stack and hit-test, and that closing
 * the host stops its timers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreGraphics.Layout;
using Xunit;

namespace Sony.RaldaVo.TextGen.CoreUI.Tests
{
	/// <summary>
	/// A widget with a plain filled skin that logs the events it receives.
	/// </summary>
	internal class Probe : Widget
	{
		/// <summary>
		/// Entries pile up until Take clears them, so each assertion sees only the events since the
		/// previous Take.
		/// </summary>
		public readonly List<string> Log = new List<string>();
		/// <summary>
		/// PromoteDrag returns this for every subhit; InputTests sets it on a child so that its
		/// parent takes the drag.
		/// </summary>
		public bool Promote = false;
		/// <summary>
		/// Both key handlers copy this into e.Handled, so a test chooses whether a key stops at
		/// this widget or also reaches the widgets that contain it.
		/// </summary>
		public bool HandleKeys = false;
		/// <summary>
		/// Called from MouseDown after the log entry, so a test can change the widget tree in the
		/// middle of a press.
		/// </summary>
		public Action Pressed;
		/// <summary>
		/// Hits on the knob report the id "knob", which is how the logs tell a press on the knob
		/// from a press on the probe's body.
		/// </summary>
		public readonly CanvasNode Knob = new CanvasNode("knob");

		public Probe(string id, int x, int y, int w, int h, string fill)
		{
			Id = id;
			TabStop = true;
			Placement = new Rectangle(x, y, w, h);
			CanvasNode skin = new CanvasNode();
			skin.Fill = fill;
			Knob.HitTarget = true;
			// Width and height of 10 pixels; the knob sits at the probe's top-left, so a probe at
			// 20,20 has its knob at client 20..30.
			Knob.Box.ContentRectangle = new LayoutRectangle(new LayoutValue(10, LayoutValue.UnitType.Pixel), new LayoutValue(10, LayoutValue.UnitType.Pixel));
			skin.Add(Knob);
			SetSkin(skin, "skin");
			// The point is relative to the probe: a press at client 50,50 on a probe placed at
			// 20,20 logs 30,30.
			MouseDown += (hit, ms) =>
			{
				Log.Add("down " + hit.Id + " " + ms.X + "," + ms.Y);
				if (Pressed != null)
					Pressed();
			};
			// One handler serves both buttons and tells them apart through ms.RightButton.
			ClickEx += (hit, ms) => Log.Add((ms.RightButton ? "rclick " : "click ") + hit.Id);
			DoubleClick += (hit, ms) => Log.Add("dblclick " + hit.Id);
			MouseEnter += hit => Log.Add("enter " + hit.Id);
			MouseMove += (hit, mx, my) => Log.Add("move " + mx + "," + my);
			// Leave carries no id, so the log reads as a plain sequence of enter and leave.
			MouseLeaveEx += node => Log.Add("leave");
			BeginDrag += hit => Log.Add("begin " + hit.Id);
			// d is the pointer's total offset from the press point: a press at 30,40 and a move to
			// 45,50 log drag 15,10.
			Drag += (d, ms) => Log.Add("drag " + d.X + "," + d.Y);
			// True when Escape cancelled the drag, False when a release ended it.
			EndDrag += cancel => Log.Add("end " + cancel);
			KeyDown += e => { Log.Add("key " + e.KeyCode); e.Handled = HandleKeys; };
			// Raised on a containing widget, with f the focused widget inside it.
			KeyDownContained += (f, e) => { Log.Add("contained " + f.Id); e.Handled = HandleKeys; };
			EnterModal += m => Log.Add("modal");
			LeaveModal += m => Log.Add("unmodal");
		}

		public override bool PromoteDrag(Node subhit)
		{
			return Promote;
		}

		public string Take()
		{
			string s = String.Join("|", Log);
			Log.Clear();
			return s;
		}
	}

	public class HostTests
	{
		/// <summary>
		/// Compared as ARGB integers because Color equality also compares names, so Color.Red would
		/// not equal a pixel read from a bitmap.
		/// </summary>
		private static int Argb(Bitmap b, int x, int y)
		{
			return b.GetPixel(x, y).ToArgb();
		}

		[Fact]
		public void DrawPaintsAndInvalidationReachesControl()
		{
			using (TestForm form = new TestForm())
			{
				Probe a = new Probe("a", 20, 20, 60, 40, "Red");
				form.Host.Add(a);
				using (Bitmap b = form.Paint())
				{
					Assert.Equal(Color.Red.ToArgb(), Argb(b, 30, 30));
					// x = 10 lies left of the probe's rectangle (which starts at x = 20), so the
					// white background shows.
					Assert.Equal(Color.White.ToArgb(), Argb(b, 10, 30));
				}

				List<Rectangle> rects = new List<Rectangle>();
				// Subscribed after the first paint, so only the invalidations caused by the blue
				// fill are recorded.
				form.Invalidated += (s, e) => rects.Add(e.InvalidRect);
				((CanvasNode)a.Skin).Fill = "Blue";
				a.Invalidate();
				// The reported area must cover the probe's 60x40 rectangle but be narrower than 80
				// pixels, so the widget's own area is invalidated, not the whole client.
				Assert.Contains(rects, r => r.Contains(new Rectangle(20, 20, 60, 40)) && r.Width < 80);
				using (Bitmap b = form.Paint())
					Assert.Equal(Color.Blue.ToArgb(), Argb(b, 30, 30));
			}
		}

		[Fact]
		public void UpdateDelegateCountsInvalidations()
		{
			int updates = 0;
			using (TestForm form = new TestForm(() => updates++, null))
			{
				Probe a = new Probe("a", 20, 20, 60, 40, "Red");
				form.Host.Add(a);
				form.Paint();
				// Lets the invalidations from adding and painting arrive before the counter is
				// reset.
				TestForm.Pump(50);
				updates = 0;
				TestForm.Pump(50);
				Assert.Equal(0, updates);
				a.Invalidate();
				// Two invalidations within one pump lead to a single update.
				a.Invalidate();
				TestForm.Pump(100);
				Assert.Equal(1, updates);
			}
		}

		[Fact]
		public void ResizeRelaysRoot()
		{
			using (TestForm form = new TestForm())
			{
				// With no content rectangle and a reset layout transform, the probe fills the
				// client: 290,190 hits it, 350,190 misses, and after a resize to 400x250 the point
				// 390,240 hits it.
				Probe a = new Probe("a", 0, 0, 0, 0, "Red");
				a.Box.ContentRectangle = null;
				a.LayoutTransform.Reset();
				form.Host.Add(a);
				form.Paint();
				Assert.Same(a, form.Host.FindWidget(290, 190));
				Assert.Null(form.Host.FindWidget(350, 190));
				form.ClientSize = new Size(400, 250);
				Assert.Same(a, form.Host.FindWidget(390, 240));
			}
		}

		[Fact]
		public void DropShadowIsometricAndTopMost()
		{
			using (TestForm form = new TestForm())
			{
				Probe a = new Probe("a", 20, 20, 60, 40, "Red");
				Probe b = new Probe("b", 60, 40, 60, 40, "Blue");
				// a is added with the second argument set; the pixel at 40,64 lies just below a's
				// bottom edge (y = 60) and is checked as its shadow: dark, with equal red and
				// blue, so it is neither probe's fill.
				form.Host.Add(a, true);
				form.Host.Add(b);
				using (Bitmap bmp = form.Paint())
				{
					// b, added later, overlaps a at 70,50 and paints over it, and hit testing
					// agrees.
					Assert.Equal(Color.Blue.ToArgb(), Argb(bmp, 70, 50));
					Color shadow = bmp.GetPixel(40, 64);
					Assert.True(shadow.R < 128 && shadow.R == shadow.B, shadow.ToString());
				}
				Assert.Same(b, form.Host.FindWidget(70, 50));
				Assert.Same(a, form.Host.FindWidget(30, 30));

				// Once Refresh has run, NoClip brings a above b: red is painted at 70,50, and a
				// point there hits a.
				a.NoClip = true;
				form.Host.Refresh();
				using (Bitmap bmp = form.Paint())
					Assert.Equal(Color.Red.ToArgb(), Argb(bmp, 70, 50));
				Assert.Same(a, form.Host.FindWidget(70, 50));

				// a topmost node goes with its hidden parent
				a.Parent.Visible = false;
				using (Bitmap bmp = form.Paint())
					Assert.Equal(Color.Blue.ToArgb(), Argb(bmp, 70, 50));
				Assert.Same(b, form.Host.FindWidget(70, 50));

				// 125,35 lies to the right of and above b's placed rectangle (60..120, 40..80), so
				// a separation of 1 shifts where b is drawn.
				form.Host.IsometricSeparation = 1;
				using (Bitmap bmp = form.Paint())
					Assert.Equal(Color.Blue.ToArgb(), Argb(bmp, 125, 35));
			}
		}

		[Fact]
		public void CloseStopsTimersOnce()
		{
			int updates = 0, closing = 0, fired = 0;
			using (TestForm form = new TestForm(() => updates++, null))
			{
				// Counts the Closing events to show that Dispose followed by Close raises Closing
				// only once.
				form.Host.Closing += () => closing++;
				TestForm.Pump(30);
				// While the host is open, a managed timer is returned.
				Assert.NotNull(form.Host.GetManagedTimer(50, false, true, (s, e) => fired++));
				form.Host.Dispose();
				form.Host.Close();
				Assert.Equal(1, closing);
				// a tick posted before Close may still arrive
				TestForm.Pump(20);
				// Reset after the stray tick, so only updates caused after the close are counted.
				updates = 0;
				form.Host.RootWidget.Invalidate();
				TestForm.Pump(100);
				// After the close, an invalidation gives no update, the timer never fires, and no
				// new timer is handed out.
				Assert.Equal(0, updates);
				Assert.Equal(0, fired);
				Assert.Null(form.Host.GetManagedTimer(10, false, true, null));
			}
		}
	}
}
