using System;
using System.Windows.Forms;

namespace Sony.RaldaVo.TextGen.CoreUI
{
	/// <summary>
	/// A form that hosts a widget tree: it paints the host, closes it with the form, hands its
	/// window messages to the IME manager and restores the focus widget on FocusRestoreMsg.
	/// </summary>
	public class WidgetHostForm : Form
	{
		private WidgetHost widgetHost;

		public WidgetHostForm()
			: this(null)
		{
		}

		public WidgetHostForm(StyleSheet stylesheet)
		{
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
			widgetHost = new WidgetHost(this, null, stylesheet);
		}

		public WidgetHost WidgetHost
		{
			get { return widgetHost; }
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			widgetHost.Draw(e.Graphics);
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			widgetHost.Close();
			base.OnFormClosed(e);
		}

		protected override void WndProc(ref Message m)
		{
			if (m.Msg == WidgetHost.FocusRestoreMsg)
			{
				widgetHost.RestoreFocus();
				return;
			}

			if (!ImeManager.Instance.WndProc(this, ref m))
				base.WndProc(ref m);
		}
	}
}
