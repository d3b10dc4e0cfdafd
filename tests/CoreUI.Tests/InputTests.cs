/*
 * Feeds synthetic pointer and key input through TestForm and checks the results against Probe logs
 * and the host's FindWidget answers. Client points are passed to the form, and probes log points
 * relative to themselves, so a probe at 20,20 pressed at 50,50 logs 30,30. The tests cover hover,
 * click, double-click and global hooks; drags, their cancelling and promoting, and header moves;
 * key routing, Tab order and focus restore; the modal widget; and capture mode, whose handlers
 * take input ahead of the widgets.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Xunit;

namespace Sony.RaldaVo.TextGen.CoreUI.Tests
{
	public class InputTests
	{
		[Fact]
		public void PointerRouting()
		{
			using (TestForm form = new TestForm())
			{
				Probe a = new Probe("a", 20, 20, 60, 40, "Red");
				// Hovering the knob sets form.Cursor to Cursors.Hand, and leaving it brings back
				// Cursors.Default.
				a.Knob.HoverCursor = "hand";
				form.Host.Add(a);
				form.Paint();
				// FindWidget returns the node that was hit, here the knob, not the probe that owns
				// it.
				Assert.Same(a.Knob, form.Host.FindWidget(25, 25));
				Assert.Same(a, form.Host.FindWidget(50, 50));

				form.Move(50, 50);
				Assert.Equal("enter a|move 30,30", a.Take());
				form.Move(25, 25);
				// Moving from the probe's body onto its knob counts as leaving a and entering
				// knob; the point is 25-20 = 5.
				Assert.Equal("leave|enter knob|move 5,5", a.Take());
				Assert.Equal(Cursors.Hand, form.Cursor);
				form.Move(5, 5);
				Assert.Equal("leave", a.Take());
				Assert.Equal(Cursors.Default, form.Cursor);
				form.Move(50, 50);
				// The pointer leaving the form altogether also logs leave.
				form.RaiseMouseLeave();
				Assert.Equal("enter a|move 30,30|leave", a.Take());

				string hooks = String.Empty;
				// Any widget other than a would add "?"; the right flag is appended as True or
				// False.
				Widget.ClickHook click = (w, hit, right) => hooks += (w == a) ? "click " + hit.Id + right : "?";
				Widget.MouseDownHook down = (w, hit, right) => hooks += (w == a) ? "down " + hit.Id + right : "?";
				Widget.MouseUpHook up = () => hooks += "up";
				Widget.GlobalClickHook += click;
				Widget.GlobalMouseDownHook += down;
				Widget.GlobalMouseUpHook += up;
				try
				{
					form.Down(50, 50);
					Assert.Same(a, form.Host.Focus);
					form.Up(50, 50);
					form.Down(25, 25, MouseButtons.Right);
					form.Up(25, 25, MouseButtons.Right);
				}
				finally
				{
					Widget.GlobalClickHook -= click;
					Widget.GlobalMouseDownHook -= down;
					Widget.GlobalMouseUpHook -= up;
				}
				Assert.Equal("down a 30,30|click a|down knob 5,5|rclick knob", a.Take());
				// For each press the hooks run as down, then click, then up.
				Assert.Equal("down aFalseclick aFalseupdown knobTrueclick knobTrueup", hooks);

				form.Down(50, 50);
				form.Up(50, 50);
				// The second press carries a click count of 2; it logs no further down or click,
				// only the dblclick.
				form.Down(50, 50, MouseButtons.Left, 2);
				form.RaiseDoubleClick();
				form.Up(50, 50);
				Assert.Equal("down a 30,30|click a|dblclick a", a.Take());

				// a press that opens a widget under the pointer is sent to it as well
				Probe popup = new Probe("popup", 40, 40, 30, 30, "Blue");
				// Pressed adds popup, which covers 40..70, during a's MouseDown; the same press
				// then reaches popup too, at 10,10 in its own coordinates.
				a.Pressed = () => form.Host.Add(popup);
				form.Down(50, 50);
				a.Pressed = null;
				form.Up(50, 50);
				Assert.Equal("down a 30,30", a.Take());
				Assert.Equal("down popup 10,10|click popup", popup.Take());
			}
		}

		[Fact]
		public void InternalDrag()
		{
			using (TestForm form = new TestForm())
			{
				Probe a = new Probe("a", 20, 20, 100, 60, "Red");
				Probe c = new Probe("c", 50, 10, 20, 20, "Blue");
				Probe h = new Probe("h", 150, 100, 60, 40, "Green");
				h.HeaderEnabled = true;
				a.Add(c);
				form.Host.Add(a);
				form.Host.Add(h);
				form.Paint();

				form.Down(30, 40);
				form.Move(33, 43);
				form.Move(40, 35);
				form.Move(45, 50);
				form.Up(50, 45);
				// The 3-pixel move to 33,43 starts nothing and the move to 40,35 logs only begin;
				// the later move and the release log their offsets from 30,40.
				Assert.Equal("down a 10,20|begin a|drag 15,10|drag 20,5|end False", a.Take());

				form.Down(30, 40);
				form.Move(40, 50);
				// Escape during a drag is handled and ends the drag with cancel True.
				Assert.True(form.Key(Keys.Escape).Handled);
				form.Up(40, 50);
				// (the hover is then taken again at the pointer's real place)
				Assert.StartsWith("down a 10,20|begin a|end True", a.Take());

				// the child hands its drag to its parent
				c.Promote = true;
				// c is placed at 50,10 inside a at 20,20, so its knob spans client 70..80 and
				// 75,35 hits it at 5,5.
				form.Down(75, 35);
				form.Move(80, 45);
				form.Move(85, 50);
				form.Up(85, 50);
				Assert.Equal("down knob 5,5", c.Take());
				// a receives begin with the hit c; the move to 85,50 and the release there each
				// log the offset 10,15.
				Assert.Equal("begin c|drag 10,15|drag 10,15|end False", a.Take());

				// a header moves its widget
				Assert.Same(h, form.Host.FindWidget(160, 95));
				form.Down(160, 95);
				form.Move(170, 100);
				form.Move(180, 110);
				form.Up(180, 110);
				// The header drag moves the placement by 20,15, from 150,100 to 170,115, and the
				// knob moves with it; h logs no drag events.
				Assert.Equal(new Rectangle(170, 115, 60, 40), h.Placement);
				Assert.Same(h.Knob, form.Host.FindWidget(175, 120));
				Assert.Equal("down h 10,-5", h.Take());
			}
		}

		[Fact]
		public void KeyboardAndFocus()
		{
			using (TestForm form = new TestForm())
			{
				// a has an empty fill, so 40,70 paints white while a is unfocused, and the pixel
				// changes once a is focused.
				Probe a = new Probe("a", 20, 20, 100, 60, String.Empty);
				Probe k = new Probe("k", 50, 10, 20, 20, "Blue");
				Probe b = new Probe("b", 150, 100, 60, 40, "Green");
				a.Add(k);
				form.Host.Add(a);
				form.Host.Add(b);
				using (Bitmap bmp = form.Paint())
					Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(40, 70).ToArgb());

				// With no default set, the host reports a, the first widget added.
				Assert.Same(a, form.Host.DefaultWidget);
				form.Host.Focus = k;
				form.Key(Keys.A);
				Assert.Equal("key A", k.Take());
				// A key k leaves unhandled travels on to the containing a.
				Assert.Equal("contained k", a.Take());
				k.HandleKeys = true;
				form.Key(Keys.B);
				Assert.Equal("key B", k.Take());
				Assert.Equal(String.Empty, a.Take());

				k.HandleKeys = false;
				string order = String.Empty;
				foreach (Keys key in new Keys[] { Keys.Tab, Keys.Tab, Keys.Tab, Keys.Shift | Keys.Tab, Keys.Up, Keys.Down })
				{
					form.Key(key);
					order += form.Host.Focus.Id;
				}
				// From k, Tab moves through a, k, b with wrap-around and Shift+Tab steps back; Up
				// from a wraps round to b, and Down from b wraps round to a.
				Assert.Equal("bakaba", order);

				form.Host.Focus = a;
				using (Bitmap bmp = form.Paint())
					Assert.NotEqual(Color.White.ToArgb(), bmp.GetPixel(40, 70).ToArgb());

				// a focus widget that left the tree gives way to the one now at its place
				form.Host.Focus = k;
				a.RemoveChildById("k");
				form.Host.RestoreFocus();
				Assert.Same(b, form.Host.Focus);
				// Once k has been removed and the focus cleared, RestoreFocus falls back to the
				// DefaultWidget.
				form.Host.DefaultWidget = a;
				form.Host.Focus = null;
				form.Host.RestoreFocus();
				Assert.Same(a, form.Host.Focus);
			}
		}

		[Fact]
		public void ModalWidget()
		{
			using (TestForm form = new TestForm())
			{
				Probe a = new Probe("a", 20, 20, 60, 40, "Red");
				Probe m = new Probe("m", 100, 50, 60, 40, "Blue");
				form.Host.Add(a);
				form.Host.Add(m);
				form.Paint();
				form.Host.ModalWidget = m;
				// While m is modal, points outside it hit nothing.
				Assert.Null(form.Host.FindWidget(30, 30));
				Assert.Same(m, form.Host.FindWidget(130, 70));
				form.Down(30, 30);
				form.Up(30, 30);
				// A left press outside the modal widget ends the modal state and reaches no
				// widget.
				Assert.Null(form.Host.ModalWidget);
				Assert.Equal(String.Empty, a.Take());

				form.Host.ModalWidget = m;
				form.Down(30, 30, MouseButtons.Right);
				form.Up(30, 30, MouseButtons.Right);
				// A right press outside also ends the modal state, but it is then delivered to a.
				Assert.Equal("down a 10,10|rclick a", a.Take());

				form.Host.ModalWidget = m;
				form.Host.Focus = null;
				form.Key(Keys.Escape);
				Assert.Null(form.Host.ModalWidget);
				// Each of the three modal sessions logs a modal and an unmodal entry.
				Assert.Equal("modal|unmodal|modal|unmodal|modal|unmodal", m.Take());
			}
		}

		[Fact]
		public void CaptureMode()
		{
			using (TestForm form = new TestForm())
			{
				Probe a = new Probe("a", 20, 20, 60, 40, "Red");
				form.Host.Add(a);
				form.Paint();
				string log = String.Empty;
				int events = 0;
				// The point is relative to a: a press at 30,30 logs 10,10.
				WidgetHost.CaptureHandler handler = pt => log += "at " + pt.X + "," + pt.Y + "|";
				WidgetHost.CaptureEventHandler eventHandler = (me, ke, pt) =>
				{
					log += (me != null ? "mouse|" : "key " + ke.KeyCode + "|");
					// Returns true for the first two events and false on the third, which ends the
					// capture.
					return ++events < 3;
				};
				Assert.Throws<ArgumentNullException>(() => form.Host.EnterCaptureMode(null, handler, eventHandler));
				Assert.Throws<ArgumentNullException>(() => form.Host.EnterCaptureMode(a, null, eventHandler));
				Assert.Throws<ArgumentNullException>(() => form.Host.EnterCaptureMode(a, handler, null));

				form.Host.EnterCaptureMode(a, handler, eventHandler);
				form.Down(30, 30);
				Assert.True(form.Host.HasCapture);
				form.Key(Keys.Escape);
				form.Move(200, 150);
				form.Down(30, 30);
				form.Up(30, 30);
				// The press logs event 1, Escape event 2, and the move to 200,150 (180,130
				// relative to a) event 3; after that the capture is over, so the last press and
				// release reach a normally.
				Assert.Equal("at 10,10|mouse|key Escape|at 180,130|mouse|", log);
				Assert.Equal("down a 10,10|click a", a.Take());
			}
		}
	}
}
