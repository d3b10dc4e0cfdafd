using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Sony.RaldaVo.TextGen.CoreGraphics.Layout;

namespace Sony.RaldaVo.TextGen.CoreUI.Tests
{
	/// <summary>
	/// Real pointer input under Xvfb through xdotool, as a person would give it.
	/// </summary>
	internal static class Xdo
	{
		public static Process Start(string commands)
		{
			ProcessStartInfo info = new ProcessStartInfo("xdotool", commands);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			return Process.Start(info);
		}

		/// <summary>
		/// Runs the commands to their end and returns what xdotool printed.
		/// </summary>
		public static string Run(string commands)
		{
			using (Process p = Start(commands))
			{
				string output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return output.Trim();
			}
		}

		/// <summary>
		/// Runs the commands while the message loop runs, for input that enters a loop of its own.
		/// </summary>
		public static void RunPumping(string commands)
		{
			using (Process p = Start(commands))
			{
				while (!p.HasExited)
					TestForm.Pump(20);
			}
		}

		/// <summary>
		/// A mousemove command to the client point of the control.
		/// </summary>
		public static string To(Control control, int x, int y)
		{
			Point pt = control.PointToScreen(new Point(x, y));
			return String.Format(" mousemove {0} {1} ", pt.X, pt.Y);
		}

		/// <summary>
		/// Leaves the pointer where no test form lies, so it gives other tests no input.
		/// </summary>
		public static void Park()
		{
			Run("mousemove 1200 1000");
		}
	}

	/// <summary>
	/// A widget on a rectangle of its host's client area, hit anywhere inside it.
	/// </summary>
	internal class Spot : Widget
	{
		public string Log = String.Empty;

		public Spot(int x, int y, int width, int height)
		{
			Box.ContentRectangle = new LayoutRectangle(Px(x), Px(y), Px(width), Px(height));
			Fill = "#FF0000";
			TabStop = true;
			Hittest += delegate(float hx, float hy) { return ClientRectangle.Contains((int)hx, (int)hy); };
		}

		private static LayoutValue Px(int value)
		{
			return new LayoutValue(value, LayoutValue.UnitType.Pixel);
		}
	}
}
