using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Sony.RaldaVo.TextGen.CoreUI.Tests
{
	public class PopupTests
	{
		class NcActivateSpy : IMessageFilter
		{
			public List<IntPtr> To = new List<IntPtr>();

			public bool PreFilterMessage(ref Message m)
			{
				if (m.Msg == 0x86 && m.WParam == IntPtr.Zero)
					To.Add(m.HWnd);
				return false;
			}
		}

		[Fact]
		public void PopupClosesOnPressOutsideOrOnClose()
		{
			List<bool> dismissed = new List<bool>();
			Popup.PopupDismissedHandler handler = delegate(object sender, Form popupForm, bool external) { dismissed.Add(external); };

			using (TestForm owner = new TestForm())
			{
				try
				{
					// Both branches of Show: a WidgetHostForm, and any other form (faded in).
					foreach (Form form in new Form[] { new WidgetHostForm(), new Form() })
					{
						dismissed.Clear();
						Point at = owner.PointToScreen(new Point(10, 10));
						new Popup(form, handler).Show(at, new Size(150, 90), owner.Handle, WidgetHost.FocusRestoreMsg);
						TestForm.Pump(50);
						Assert.True(form.Visible);
						Assert.Equal(new Rectangle(at, new Size(150, 90)), form.Bounds);
						Assert.Equal(1.0, form.Opacity);

						// Presses reach the popup's filter through the application's message loop.
						Xdo.Run(Xdo.To(owner, 50, 50) + "click 1");
						TestForm.Pump(50);
						Assert.Empty(dismissed);
						Xdo.Run(Xdo.To(owner, 250, 150) + "click 1");
						TestForm.Pump(50);
						Assert.Equal(new bool[] { true }, dismissed);
						Assert.True(form.IsDisposed);
					}
				}
				finally
				{
					Xdo.Park();
				}

				// A plain close posts the focus-restore message, which gives the widget its focus back in the
				// message loop; WM_ACTIVATEAPP (0x1C, wParam 0) sent to the foreground form closes the popup.
				using (WidgetHostForm host = new WidgetHostForm())
				{
					Spot spot = new Spot(10, 10, 60, 40);
					host.Show();
					host.WidgetHost.Add(spot);
					host.WidgetHost.DefaultWidget = spot;
					host.WidgetHost.Focus = spot;
					foreach (bool external in new bool[] { false, true })
					{
						dismissed.Clear();
						Form form = new Form();
						new Popup(form, handler).Show(host.PointToScreen(Point.Empty), new Size(150, 90), host.Handle, WidgetHost.FocusRestoreMsg);
						TestForm.Pump(20);
						Assert.Null(host.WidgetHost.Focus);
						NcActivateSpy spy = new NcActivateSpy();
						Application.AddMessageFilter(spy);
						if (external)
							typeof(Popup).GetMethod("SendMessage", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { host.Handle, 0x1C, IntPtr.Zero, IntPtr.Zero });
						else
							form.Close();
						Assert.Equal(new bool[] { external }, dismissed);
						Assert.True(form.IsDisposed);
						Assert.Null(host.WidgetHost.Focus);
						TestForm.Pump(20);
						Application.RemoveMessageFilter(spy);
						Assert.Same(external ? null : spot, host.WidgetHost.Focus);
						// leaving the application posts WM_NCACTIVATE(0) to the form that was in front
						Assert.Equal(external, spy.To.Contains(host.Handle));
					}
				}

				// mouse_event moves the real pointer to the point, then presses and releases the left button.
				Probe probe = new Probe("p", 20, 20, 60, 40, "Red");
				owner.Host.Add(probe);
				owner.Paint();
				probe.Take();
				Point pt = owner.PointToScreen(new Point(50, 50));
				Popup.MouseEvent(pt, true);
				TestForm.Pump(50);
				Popup.MouseEvent(pt, false);
				TestForm.Pump(50);
				Xdo.Park();
				Assert.Contains("move 30,30|down p 30,30|click p", probe.Take());
			}
		}
	}
}
