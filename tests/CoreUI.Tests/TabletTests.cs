using System;
using System.Drawing;
using System.Windows.Forms;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.Platform;
using Xunit;

namespace Sony.RaldaVo.TextGen.CoreUI.Tests
{
	public class TabletTests
	{
		private class Canvas : Spot
		{
			public bool Pen = true;

			// At the client origin, so client and widget points agree.
			public Canvas()
				: base(0, 0, 150, 100)
			{
				MouseDown += delegate(Node hit, MouseState ms) { Log += "down " + Text(ms); };
				Drag += delegate(Point delta, MouseState ms) { Log += String.Format("drag {0},{1} ", delta.X, delta.Y) + Text(ms); };
			}

			public override bool WantsTabletInput
			{
				get { return Pen; }
			}

			private static string Text(MouseState ms)
			{
				return String.Format("{0},{1} {2} {3} {4} {5};", ms.X, ms.Y, ms.TabletInput, ms.Pressure, ms.Eraser, ms.Time);
			}
		}

		private static void Queue(Control control, int x, int y, float pressure, uint time, uint buttons)
		{
			Point pt = control.PointToScreen(new Point(x, y));
			Tablet.Instance.QueuePacket(control.Handle, new Tablet.Packet(pt.X, pt.Y, pressure, true, time, buttons));
		}

		[Fact]
		public void PenPacketsBecomePressAndDrag()
		{
			using (TestForm form = new TestForm())
			{
				Canvas canvas = new Canvas();
				form.Host.Add(canvas);
				form.Host.Refresh();
				Assert.True(form.Host.RegisterForTabletInput());

				// A packet without the button is passed over.
				Queue(form, 20, 20, 0.25f, 5, 0);
				Queue(form, 30, 30, 0.5f, 10, 1);
				form.Down(31, 31);
				Queue(form, 40, 35, 0.75f, 20, 1);
				form.Move(40, 35, MouseButtons.Left);
				form.Move(41, 35, MouseButtons.Left);
				form.Up(41, 35);
				Assert.Equal("down 30,30 True 0.5 True 10;drag 10,5 40,35 True 0.75 True 20;", canvas.Log);

				// A release flushes what the press left; then the mouse gives the press.
				canvas.Log = String.Empty;
				Queue(form, 30, 30, 0.5f, 30, 1);
				Queue(form, 30, 30, 0.5f, 31, 1);
				form.Down(30, 30);
				form.Up(30, 30);
				form.Down(50, 50);
				form.Up(50, 50);
				Assert.Equal("down 30,30 True 0.5 True 30;down 50,50 False 0 False 0;", canvas.Log);

				// A widget that does not want the pen gets the mouse.
				canvas.Log = String.Empty;
				canvas.Pen = false;
				Queue(form, 30, 30, 0.5f, 40, 1);
				form.Down(60, 60);
				form.Up(60, 60);
				Assert.Equal("down 60,60 False 0 False 0;", canvas.Log);
			}
		}
	}
}
