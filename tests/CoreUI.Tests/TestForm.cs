using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

// Windows Forms under Mono runs one UI thread at a time: the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Sony.RaldaVo.TextGen.CoreUI.Tests
{
	/// <summary>
	/// A shown form with a WidgetHost whose input is raised as the control's own events.
	/// </summary>
	internal class TestForm : Form
	{
		public readonly WidgetHost Host;

		public TestForm()
			: this(null, null)
		{
		}

		public TestForm(WidgetHost.UpdateHandler update, StyleSheet stylesheet)
		{
			ClientSize = new Size(300, 200);
			Host = new WidgetHost(this, update, stylesheet);
			Show();
			Pump(20);
		}

		public void Down(int x, int y, MouseButtons button = MouseButtons.Left, int clicks = 1)
		{
			OnMouseDown(new MouseEventArgs(button, clicks, x, y, 0));
		}

		public void Move(int x, int y, MouseButtons button = MouseButtons.None)
		{
			OnMouseMove(new MouseEventArgs(button, 0, x, y, 0));
		}

		public void Up(int x, int y, MouseButtons button = MouseButtons.Left)
		{
			OnMouseUp(new MouseEventArgs(button, 1, x, y, 0));
		}

		public void Wheel(int x, int y, int delta)
		{
			OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, x, y, delta));
		}

		public KeyEventArgs Key(Keys keys)
		{
			KeyEventArgs e = new KeyEventArgs(keys);
			OnKeyDown(e);
			return e;
		}

		public void RaiseDoubleClick()
		{
			OnDoubleClick(EventArgs.Empty);
		}

		public void RaiseMouseLeave()
		{
			OnMouseLeave(EventArgs.Empty);
		}

		/// <summary>
		/// Draws the host onto a bitmap of the client size.
		/// </summary>
		public Bitmap Paint()
		{
			Bitmap bitmap = new Bitmap(ClientSize.Width, ClientSize.Height);
			using (Graphics g = Graphics.FromImage(bitmap))
			{
				g.Clear(Color.White);
				Host.Draw(g);
			}
			return bitmap;
		}

		/// <summary>
		/// Runs the message loop for the given time, so timers and posted calls happen.
		/// </summary>
		public static void Pump(int milliseconds)
		{
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			do
			{
				Application.DoEvents();
				Thread.Sleep(5);
			}
			while (DateTime.Now < end);
		}

		protected override void Dispose(bool disposing)
		{
			Host.Close();
			base.Dispose(disposing);
		}
	}
}
