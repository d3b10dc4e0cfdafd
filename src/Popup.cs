/*
 * Shows a form as a popup that closes when the user clicks outside it or switches to another
 * application, and can send a synthetic left-button press or release at a screen point. Show
 * subclasses the current foreground window and installs an application-wide message filter; both
 * stay in place until Close runs. The filter field records whether the popup is open: Close does
 * its work only while it is set, so however many routes lead to dismissal, the work runs once.
 * When the popup closes itself rather than being dismissed from outside, a caller-chosen message
 * is posted to a caller-chosen window.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;


namespace Sony.RaldaVo.TextGen.CoreUI
{
    public class Popup : NativeWindow
    {

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hwnd,int Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "PostMessage", SetLastError = true)]
        private static extern bool PostMessage(IntPtr hwnd, int Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", EntryPoint = "GetFocus")]
        private static extern IntPtr GetFocus();

        [DllImport("user32.dll", EntryPoint = "SetFocus")]
        private static extern void SetFocus(IntPtr hwnd);

        [DllImport("user32.dll", EntryPoint = "IsWindow")]
        private static extern bool IsWindow(IntPtr hwnd);

        [DllImport("user32.dll", EntryPoint = "mouse_event", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern void mouse_event(int dwFlags, int dx, int dy, int cButtons, IntPtr dwExtraInfo);

        private const int MOUSEEVENTF_LEFTDOWN = 0x02; 
        private const int MOUSEEVENTF_LEFTUP = 0x04; 
        private const int MOUSEEVENTF_RIGHTDOWN = 0x08; 
        private const int MOUSEEVENTF_RIGHTUP = 0x10; 
        private const int MOUSEEVENTF_MOVE = 0x01;
        private const int MOUSEEVENTF_ABSOLUTE = 0x8000;

        /// <summary>
        /// Each coordinate is scaled to the absolute range by rounding up: with a 1920-pixel-wide
        /// screen, X = 1 gives (65536 + 1919) / 1920 = 35, where 65536 / 1920 alone is about 34.1.
        /// The move flag is combined with the button flag, so the pointer jumps to the point as
        /// part of the same event.
        /// </summary>
        public static void MouseEvent(Point pt, bool down)
        {
            // absolute coordinates run from 0 to 65535 across the primary screen
            Size screen = Screen.PrimaryScreen.Bounds.Size;
            mouse_event((down ? MOUSEEVENTF_LEFTDOWN : MOUSEEVENTF_LEFTUP) | MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE,
                (pt.X * 65536 + screen.Width - 1) / screen.Width, (pt.Y * 65536 + screen.Height - 1) / screen.Height, 0, IntPtr.Zero);
        }

        /// <summary>
        /// The external flag is true when dismissal came from outside, such as a click elsewhere or
        /// the application losing activation, and false when the form closed on its own.
        /// </summary>
        public delegate void PopupDismissedHandler(Object sender, Form popupForm, bool external);

        readonly Form PopupForm;

        /// <summary>
        /// The window that was in the foreground when Show ran; WndProc receives its messages while
        /// the popup is open.
        /// </summary>
        private IntPtr foregroundWindow = IntPtr.Zero;

        event PopupDismissedHandler PopupDismissed;

        public Popup(Form form, PopupDismissedHandler handler)
        {
            PopupForm = form;

            PopupDismissed += handler;
        }

        private IntPtr focusRestore = IntPtr.Zero;
        /// <summary>
        /// The focusRestore window and focusRestoreMsg are stored here and used only by Close when
        /// the form closes on its own.
        /// </summary>
        public void Show(Point pt, Size size, IntPtr focusRestore,int focusRestoreMsg)
        {
            PopupForm.StartPosition = FormStartPosition.Manual;
            PopupForm.Location = pt;
            PopupForm.Closed += PopupForm_Closed;

            foregroundWindow = GetForegroundWindow();

            // Subclasses the foreground window so WndProc sees its activation messages;
            // ReleaseHandle in Close undoes this.
            AssignHandle(foregroundWindow);

            filter = new PopupCancelFilter(this);
            filter.Attach();


            this.focusRestore = focusRestore;
            this.restoreMessage = focusRestoreMsg;

            if (PopupForm is WidgetHostForm)
            {
                PopupForm.Size = size;
                PopupForm.Show();
            }
            else
            {
                PopupForm.Opacity = 0.0;

                PopupForm.Show();

                //Show the popup window at the desired size.
                PopupForm.Size = size;

                //Set this last - no flashing on screen at alternate sizes.
                PopupForm.Opacity = 1;
            }

            // Activating the form makes the foreground window deactivate, and WndProc answers that
            // by keeping its frame drawn as active.
            PopupForm.Activate();
        }

        /// <summary>
        /// Runs at most once per Show, guarded by filter.
        /// </summary>
        public void Close(bool external)
        {
            if (filter != null)
            {
                filter.Detach();
                // Cleared before the form is closed, so the Closed event's call back into
                // Close(false) finds no filter and returns at once.
                filter = null;
                if (external)
                {
                    PopupForm.Close();
                }

                if (PopupDismissed != null)
                {
                    PopupDismissed(this, PopupForm, external);
                }

                ReleaseHandle();

                // Focus is handed back only when the form closed itself; for an external dismissal
                // the user has already clicked or switched elsewhere.
                if (!external && focusRestore != IntPtr.Zero)
                {
                    PostMessage(focusRestore, restoreMessage, IntPtr.Zero, IntPtr.Zero);
                }
            }
        }

        void PopupForm_Closed(object sender, EventArgs e)
        {
            Close(false);
        }

        internal class PopupCancelFilter : IMessageFilter
        {
            public PopupCancelFilter(Popup popup)
            {
                this.popup = popup;
            }

            public void Attach()
            {
                Application.AddMessageFilter(this);
            }

            public void Detach()
            {
                Application.RemoveMessageFilter(this);
            }

            #region IMessageFilter Members

            /// <summary>
            /// Process window messages to close the window when the user clicks outside of it.
            /// </summary>
            public bool PreFilterMessage(ref Message message)
            {
                // The popup reference is cleared after the first outside click, so later messages
                // pass through untouched.
                if (popup != null)
                {
                    switch (message.Msg)
                    {
                        case 0xA1://Non-client
                        case 0xA4://Non-client
                        case 0xA7://Non-client
                        case 0x201:
                        case 0x204:
                        case 0x207:
                            // The test uses the screen cursor position, not the message
                            // parameters, against the form's bounds.
                            Point pos = Cursor.Position;
                            if (!popup.PopupForm.Bounds.Contains(pos))
                            {
                                popup.Close(true);
                                popup = null;
                            }
                            break;
                    }
                }
                // Always returns false, so the click is still delivered to whatever was clicked.
                return false;
            }

            #endregion

            /// <summary>
            /// Automatically removed when the popup window closes.
            /// </summary>
            private Popup popup;
        }//class PopupCancelFilter : IMessageFilter

        PopupCancelFilter filter;


        /// <summary>
        /// Base processing runs first; the extra handling applies only while the popup is open.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);


            if (filter == null)
            {
                return;
            }


            if (m.Msg == 0x86) // NCACTIVATE
            {
                // A deactivation is answered by sending NCACTIVATE with a true wParam, so the
                // owner's frame keeps its active look while the popup has focus.
                if ((int)m.WParam == 0)
                {
                    SendMessage(this.Handle, 0x86, new IntPtr(1), IntPtr.Zero);
                    return;
                }
            }
            else if (m.Msg == 0x1c) // ACTIVATEAPP
            {
                // The application is losing activation: the popup is dismissed as external, then
                // the foreground window is told to draw its frame as inactive.
                if ((int)m.WParam == 0)
                {
                    Close(true);
                    PostMessage(foregroundWindow, 0x86, IntPtr.Zero, IntPtr.Zero);
                    return;

                }
            }

        }

        private int restoreMessage;
    }

}
