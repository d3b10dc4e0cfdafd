using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Sony.RaldaVo.TextGen.CoreUI;

namespace Example
{
	/// <summary>
	/// The data object that the editors are bound to.
	/// </summary>
	public class Lamp
	{
		#region Data

		private double brightness = 0.5;
		private bool on = true;
		private string name = "Desk";

		#endregion

		#region Properties

		public double Brightness
		{
			get { return brightness; }
			set { brightness = value; }
		}

		public bool On
		{
			get { return on; }
			set { on = value; }
		}

		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		#endregion
	}

	/// <summary>
	/// A host program: a WidgetHostForm, a stylesheet from a file beside the program, and one editor
	/// per property of a Lamp, created by the stylesheet.
	/// </summary>
	public static class Program
	{
		[STAThread]
		public static void Main()
		{
			// the stylesheet and the skins it names are paths relative to the working directory
			Directory.SetCurrentDirectory(Application.StartupPath);

			StyleSheet stylesheet = StyleSheet.Deserialize(null, "example.xml");
			WidgetHostForm form = new WidgetHostForm(stylesheet);
			form.Text = "CoreUI example";
			form.ClientSize = new Size(600, 180);

			Lamp lamp = new Lamp();
			foreach (PropertyInfo prop in typeof(Lamp).GetProperties())
				stylesheet.CreateWidgets(null, form.WidgetHost.RootWidget, -1, null, lamp, prop, null, null);

			Application.Run(form);
		}
	}
}
