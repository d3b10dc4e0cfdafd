using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace Sony.RaldaVo.TextGen.CoreUI.Tests
{
	public class MenuTooltipTests
	{
		private class Menus : Spot
		{
			public Menus()
				: base(10, 10, 60, 40)
			{
			}

			public override ContextMenu CreateContextMenu(object context)
			{
				return new ContextMenu(new MenuItem[] { new MenuItem("One"), new MenuItem("Two") });
			}

			public override void OnContextMenuSelect(MenuItem item, object context)
			{
				Log += "select " + item.Text + " " + context + ";";
			}

			public override void OnContextMenuDismiss(object context)
			{
				Log += "dismiss " + context + ";";
			}
		}

		private static string ShownTip(string text)
		{
			return Xdo.Run("search --onlyvisible --name \"^" + text + "$\"");
		}

		/// <summary>
		/// Opens the widget's menu at 20,20 and, once it shows, presses at the client point.
		/// </summary>
		private static void PopAndPress(TestForm form, Widget widget, int x, int y)
		{
			// Mono runs timers in a nested loop only under DoEvents, so a timer opens the menu too.
			Timer open = new Timer();
			Timer press = new Timer();
			open.Interval = 1;
			press.Interval = 50;
			open.Tick += delegate
			{
				open.Stop();
				press.Start();
				form.Host.PopContextMenu(widget, new PointF(10, 10), "context");
			};
			press.Tick += delegate
			{
				press.Stop();
				Xdo.Run(Xdo.To(form, x, y) + "click 1");
			};
			open.Start();
			TestForm.Pump(50);
			TestForm.Pump(50);
		}

		[Fact]
		public void TooltipShowsAfterDelayAndHidesOnLeave()
		{
			using (TestForm form = new TestForm())
			{
				Spot spot = new Spot(10, 10, 60, 40);
				spot.TooltipText = "Spot tip";
				form.Host.Add(spot);
				form.Host.Refresh();

				try
				{
					// The host's tooltip keeps its default AutomaticDelay of 500 ms.
					Xdo.Run(Xdo.To(form, 30, 30));
					Stopwatch watch = Stopwatch.StartNew();
					TestForm.Pump(100);
					Assert.Equal(String.Empty, ShownTip("Spot tip"));
					while (ShownTip("Spot tip") == String.Empty && watch.ElapsedMilliseconds < 3000)
						TestForm.Pump(20);
					Assert.InRange(watch.ElapsedMilliseconds, 450, 3000);

					// The tip opens below the pointer, so it stays while the pointer rests.
					TestForm.Pump(1000);
					Assert.NotEqual(String.Empty, ShownTip("Spot tip"));

					Xdo.Run(Xdo.To(form, 200, 150));
					TestForm.Pump(50);
					Assert.Equal(String.Empty, ShownTip("Spot tip"));
				}
				finally
				{
					Xdo.Park();
				}
			}
		}

		[Fact]
		public void ContextMenuSelectOrDismiss()
		{
			using (TestForm form = new TestForm())
			{
				Menus menus = new Menus();
				form.Host.Add(menus);
				form.Host.Refresh();

				try
				{
					PopAndPress(form, menus, 40, 48);
					Assert.Equal("select Two context;", menus.Log);

					menus.Log = String.Empty;
					PopAndPress(form, menus, 250, 180);
					Assert.Equal("dismiss context;", menus.Log);
				}
				finally
				{
					Xdo.Park();
				}
			}
		}
	}
}
