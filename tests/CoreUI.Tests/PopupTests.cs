using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace Sony.RaldaVo.TextGen.CoreUI.Tests
{
	public class PopupTests
	{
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

				dismissed.Clear();
				using (Form form = new Form())
				{
					new Popup(form, handler).Show(owner.PointToScreen(Point.Empty), new Size(150, 90), owner.Handle, WidgetHost.FocusRestoreMsg);
					TestForm.Pump(20);
					form.Close();
					Assert.Equal(new bool[] { false }, dismissed);
				}

				// The stand-in takes the synthesized press and release.
				Popup.MouseEvent(new Point(5, 5), true);
				Popup.MouseEvent(new Point(5, 5), false);
			}
		}
	}
}
