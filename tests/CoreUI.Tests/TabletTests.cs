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

			// Away from the client origin: points reach it in its own coordinates.
			public Canvas()
				: base(40, 40, 150, 100)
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
				Queue(form, 60, 60, 0.25f, 5, 0);
				Queue(form, 70, 65, 0.5f, 10, 1);
				form.Down(71, 66);
				Queue(form, 80, 70, 0.75f, 20, 1);
				form.Move(80, 70, MouseButtons.Left);
				form.Move(81, 70, MouseButtons.Left);
				form.Up(81, 70);
				Assert.Equal("down 30,25 True 0.5 True 10;drag 10,5 40,30 True 0.75 True 20;", canvas.Log);

				// A release flushes what the press left; then the mouse gives the press.
				canvas.Log = String.Empty;
				Queue(form, 70, 65, 0.5f, 30, 1);
				Queue(form, 70, 65, 0.5f, 31, 1);
				form.Down(70, 65);
				form.Up(70, 65);
				form.Down(90, 90);
				form.Up(90, 90);
				Assert.Equal("down 30,25 True 0.5 True 30;down 50,50 False 0 False 0;", canvas.Log);

				// A widget that does not want the pen gets the mouse.
				canvas.Log = String.Empty;
				canvas.Pen = false;
				Queue(form, 70, 65, 0.5f, 40, 1);
				form.Down(100, 100);
				form.Up(100, 100);
				Assert.Equal("down 60,60 False 0 False 0;", canvas.Log);
			}
		}
	}
}
