/*
 * Drives the host's IME handling by sending IME window messages straight into a form's WndProc and
 * by calling ImeManager's private imports through reflection to set and read the input context.
 * Input is a Spot that logs composition start, change (string, attribute count, cursor) and end,
 * and reports a fixed candidate point of 3,4. One test checks that the focused widget receives the
 * composition and that the candidate window sits at the widget's point. The other checks that
 * moving the focus away closes the IME and that the focus-restore message brings back both the
 * open state and the conversion mode.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Sony.RaldaVo.TextGen.CoreUI.Tests
{
	public class ImeTests
	{
		private const int WM_IME_STARTCOMPOSITION = 0x10D;
		private const int WM_IME_ENDCOMPOSITION = 0x10E;
		private const int WM_IME_COMPOSITION = 0x10F;
		/// <summary>
		/// The composition-string, attribute and cursor-position flags combined, so one message
		/// asks for all three.
		/// </summary>
		private const int GCS_COMPSTR_ATTR_CURSOR = 0x08 | 0x10 | 0x80;
		private const int GCS_RESULTSTR = 0x800;

		/// <summary>
		/// Send calls the protected WndProc directly, so the handlers have run by the time Send
		/// returns.
		/// </summary>
		private class ImeForm : WidgetHostForm
		{
			public void Send(int msg, int lparam)
			{
				Message m = Message.Create(Handle, msg, IntPtr.Zero, (IntPtr)lparam);
				WndProc(ref m);
			}
		}

		private class Input : Spot
		{
			public Input()
				: base(10, 10, 60, 40)
			{
				ImeCompositionStart += delegate { Log += "start;"; };
				// For "かな" this logs two attribute bytes and cursor 2.
				ImeCompositionChange += delegate(string composition, byte[] attribs, int cursor) { Log += String.Format("change {0} {1} {2};", composition, attribs.Length, cursor); };
				ImeCompositionEnd += delegate(string composition) { Log += "end " + composition + ";"; };
				// A fixed point, so the candidate position checked below is the widget's offset
				// (10,10) plus 3,4, which gives 13,14.
				ImeGetCandidateWindowPosition += delegate(out PointF ptf) { ptf = new PointF(3, 4); };
			}
		}

		/// <summary>
		/// Calls one of ImeManager's own imports of the stand-in IME (a person typing, the IME's state).
		/// </summary>
		private static object Imm(string name, params object[] args)
		{
			// Finds the method by name among ImeManager's non-public static members; Invoke writes
			// out and ref results back into args, and Conversion relies on that.
			return typeof(ImeManager).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
		}

		private static uint Conversion(IntPtr context)
		{
			// The second slot receives the conversion mode through its out parameter; the third is
			// ignored here.
			object[] args = new object[] { context, 0u, 0u };
			Imm("ImmGetConversionStatus", args);
			return (uint)args[1];
		}

		[Fact]
		public void FocusedWidgetReceivesComposition()
		{
			using (ImeForm form = new ImeForm())
			{
				form.Show();
				Input input = new Input();
				form.WidgetHost.Add(input);
				form.WidgetHost.Refresh();
				form.WidgetHost.Focus = input;
				IntPtr context = (IntPtr)Imm("ImmGetContext", form.Handle);

				// The composition string is set on the context first, so the change handler reads
				// "かな" from it.
				Imm("ImmSetCompositionString", context, 9u, "かな", 0u, IntPtr.Zero, 0u);
				form.Send(WM_IME_STARTCOMPOSITION, 0);
				form.Send(WM_IME_COMPOSITION, GCS_COMPSTR_ATTR_CURSOR);
				Assert.Equal("start;change かな 2 2;", input.Log);

				// The candidate window follows the widget's point, in client pixels.
				Type formType = typeof(ImeManager).GetNestedType("CANDIDATEFORM", BindingFlags.NonPublic);
				// CANDIDATEFORM is a private nested type, so it is created by reflection, and the
				// filled-in copy comes back in args[2].
				object[] args = new object[] { context, 0u, Activator.CreateInstance(formType) };
				Imm("ImmGetCandidateWindow", args);
				object pt = formType.GetField("ptCurrentPos").GetValue(args[2]);
				Assert.Equal(13, pt.GetType().GetField("x").GetValue(pt));
				Assert.Equal(14, pt.GetType().GetField("y").GetValue(pt));

				// Seek completes the composition into the result string.
				input.Log = String.Empty;
				ImeManager.Instance.Seek(0, false);
				form.Send(WM_IME_COMPOSITION, GCS_RESULTSTR);
				form.Send(WM_IME_ENDCOMPOSITION, 0);
				// The completed "かな" ends the first composition; an empty one then starts, changes
				// with 0 attributes and cursor 0, and ends with an empty string.
				Assert.Equal("end かな;start;change  0 0;end ;", input.Log);
			}
		}

		[Fact]
		public void FocusChangeKeepsConversionMode()
		{
			using (ImeForm form = new ImeForm())
			{
				form.Show();
				Input input = new Input();
				form.WidgetHost.Add(input);
				form.WidgetHost.DefaultWidget = input;
				form.WidgetHost.Focus = input;
				IntPtr context = (IntPtr)Imm("ImmGetContext", form.Handle);
				// Giving the focus to an input widget opens the IME.
				Assert.True((bool)Imm("ImmGetOpenStatus", context));

				// EndInput saves the mode and closes the IME; the focus-restore message brings both back.
				Imm("ImmSetConversionStatus", context, 0x19u, 0u);
				// The mode is set before the focus leaves, and 0 is written afterwards, so reading
				// 0x19 back proves the saved mode was restored rather than the current one kept.
				form.WidgetHost.Focus = null;
				Assert.False((bool)Imm("ImmGetOpenStatus", context));
				Imm("ImmSetConversionStatus", context, 0u, 0u);
				// The restore message gives the focus back to the DefaultWidget, input.
				form.Send(WidgetHost.FocusRestoreMsg, 0);
				Assert.Same(input, form.WidgetHost.Focus);
				Assert.Equal(0x19u, Conversion(context));
				Assert.True((bool)Imm("ImmGetOpenStatus", context));

				// Composition messages reach no widget once focus is gone.
				form.WidgetHost.Focus = null;
				input.Log = String.Empty;
				form.Send(WM_IME_STARTCOMPOSITION, 0);
				Assert.Equal(String.Empty, input.Log);
			}
		}
	}
}
