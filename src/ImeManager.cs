/*
 * Connects Windows IME input to the focused Widget through one shared instance. A host control
 * feeds its messages to WndProc, which caches an input context per window handle on creation and
 * releases it on destruction. BeginInput and EndInput attach and detach that context around focus,
 * restoring and saving the open state and conversion mode per keyboard layout so they carry over
 * between sessions. Composition messages become calls on the input widget: composition start, the
 * current string with its attributes and cursor, and the committed result. The candidate window is
 * moved to the position the widget reports. WndProc's return value tells the host whether to keep
 * the message from default handling.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;

namespace Sony.RaldaVo.TextGen.CoreUI
{
    public class ImeManager
    {
        /// <summary>
        /// Holds the single instance, which the runtime creates once, the first time this nested
        /// class is touched.
        /// </summary>
        private class StaticConstructor
        {
            internal static readonly ImeManager Instance = new ImeManager();
        }

        #region Data
        public static ImeManager Instance
        {
            get
            {
                return StaticConstructor.Instance;
            }
        }

        /// <summary>
        /// These explicit layouts mirror the native Win32 structs byte for byte, so offsets and
        /// sizes must match them; CANDIDATEFORM, for example, is 4 + 4 + 8 (POINT) + 16 (RECT) = 32
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 8)]
        private struct POINT
        {
            [FieldOffset(0)]
            public int x;
            [FieldOffset(4)]
            public int y;

            public POINT(int x, int y)
            {
                this.x = x;
                this.y = y;
            }
        }

        [StructLayout(LayoutKind.Explicit, Size = 16)]
        private struct RECT
        {
            [FieldOffset(0)]
            public int left;
            [FieldOffset(4)]
            public int top;
            [FieldOffset(8)]
            public int right;
            [FieldOffset(12)]
            public int bottom;

            public RECT(int left, int top, int right, int bottom)
            {
                this.left = left;
                this.top = top;
                this.right = right;
                this.bottom = bottom;
            }
        }

        /// <summary>
        /// State cached per keyboard layout: whether the IME was open and which conversion mode it
        /// used.
        /// </summary>
        private class ImeState
        {
            public bool Open;
            public uint Conversion;

            public ImeState(bool open, uint conversion)
            {
                Open = open;
                Conversion = conversion;
            }
        }

        [StructLayout(LayoutKind.Explicit, Size = 32)]
        private struct CANDIDATEFORM
        {
            [FieldOffset(0)]
            public uint dwIndex;
            [FieldOffset(4)]
            public uint dwStyle;
            [FieldOffset(8)]
            public POINT ptCurrentPos;
            [FieldOffset(16)]
            public RECT rcArea;
        }

        [StructLayout(LayoutKind.Explicit, Size = 28)]
        private struct COMPOSITIONFORM
        {
            [FieldOffset(0)]
            public uint dwStyle;
            [FieldOffset(4)]
            public POINT ptCurrentPos;
            [FieldOffset(12)]
            public RECT rcArea;
        }

        [StructLayout(LayoutKind.Explicit, Size = 36)]
        private struct IMECHARPOSITION
        {
            [FieldOffset(0)]
            public uint dwSize;
            [FieldOffset(4)]
            public uint dwCharPos;
            [FieldOffset(8)]
            public POINT pt;
            [FieldOffset(16)]
            public uint cLineHeight;
            [FieldOffset(20)]
            public RECT rcDocument;
        }

        /// <summary>
        /// Index flags shared by ImmGetCompositionString and the lParam bits of WM_IME_COMPOSITION.
        /// </summary>
        private const uint GCS_COMPREADSTR = 0x0001;
        private const uint GCS_COMPREADATTR = 0x0002;
        private const uint GCS_COMPREADCLAUSE = 0x0004;
        private const uint GCS_COMPSTR = 0x0008;
        private const uint GCS_COMPATTR = 0x0010;
        private const uint GCS_COMPCLAUSE = 0x0020;
        private const uint GCS_CURSORPOS = 0x0080;
        private const uint GCS_DELTASTART = 0x0100;
        private const uint GCS_RESULTREADSTR = 0x0200;
        private const uint GCS_RESULTREADCLAUSE = 0x0400;
        private const uint GCS_RESULTSTR = 0x0800;
        private const uint GCS_RESULTCLAUSE = 0x1000;

        private const uint CFS_DEFAULT = 0x0000;
        private const uint CFS_RECT = 0x0001;
        private const uint CFS_POINT = 0x0002;
        private const uint CFS_FORCE_POSITION = 0x0020;
        private const uint CFS_CANDIDATEPOS = 0x0040;
        private const uint CFS_EXCLUDE = 0x0080;

        private const uint NI_COMPOSITIONSTR = 0x15;
        private const uint CPS_COMPLETE = 1;
        private const uint CPS_CONVERT = 2;
        private const uint CPS_REVERT = 3;
        private const uint CPS_CANCEL = 4;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetKeyboardLayout(uint threadid);
        [DllImport("Imm32.dll", SetLastError = true)]
        private static extern IntPtr ImmGetContext(IntPtr hWnd);
        [DllImport("Imm32.dll")]
        static extern bool ImmReleaseContext(IntPtr hWnd, IntPtr hIMC);
        [DllImport("Imm32.dll")]
        static extern bool ImmSetOpenStatus(IntPtr hIMC, bool flag);
        [DllImport("Imm32.dll")]
        static extern bool ImmGetOpenStatus(IntPtr hIMC);
        [DllImport("Imm32.dll")]
        static extern bool ImmGetConversionStatus(IntPtr hIMC, ref uint conversion, ref uint sentence);
        [DllImport("Imm32.dll")]
        static extern bool ImmSetConversionStatus(IntPtr hIMC, uint conversion, uint sentence);
        [DllImport("Imm32.dll", EntryPoint = "ImmGetCompositionStringW")]
        static extern int ImmGetCompositionString(IntPtr hIMC, uint dwIndex, byte[] outarray, uint cb);
        [DllImport("Imm32.dll", EntryPoint = "ImmSetCompositionStringW")]
        static extern int ImmSetCompositionString(IntPtr hIMC, uint dwIndex, string str, uint cb, IntPtr nullPtr, uint zero);
        [DllImport("user32.dll")]
        static extern bool CreateCaret(IntPtr hWnd, IntPtr hBitmap, int nWidth, int nHeight);
        [DllImport("user32.dll")]
        static extern bool SetCaretPos(int x, int y);
        [DllImport("user32.dll")]
        static extern bool ShowCaret(IntPtr hWnd);
        [DllImport("user32.dll")]
        static extern bool HideCaret(IntPtr hWnd);
        [DllImport("Imm32.dll")]
        private static extern bool ImmSetCompositionWindow(IntPtr hIMC, ref COMPOSITIONFORM compositionForm);
        [DllImport("Imm32.dll")]
        private static extern bool ImmGetCompositionWindow(IntPtr hIMC, ref COMPOSITIONFORM compositionForm);
        [DllImport("Imm32.dll")]
        private static extern bool ImmGetCandidateWindow(IntPtr hIMC, uint dwIndex, ref CANDIDATEFORM candidate);
        [DllImport("Imm32.dll")]
        private static extern bool ImmSetCandidateWindow(IntPtr hIMC, ref CANDIDATEFORM candidate);
        [DllImport("Imm32.dll")]
        private static extern bool ImmIsUIMessage(IntPtr hwnd, uint msg, IntPtr wparam, IntPtr lparam);
        [DllImport("Imm32.dll")]
        static extern IntPtr ImmAssociateContext(IntPtr hWnd, IntPtr hIMC);
        [DllImport("Imm32.dll")]
        static extern bool ImmNotifyIME(IntPtr hIMC, uint action, uint index, uint value);

        /// <summary>
        /// Maps a window handle to the input context taken for it on WM_CREATE and removed on
        /// WM_DESTROY.
        /// </summary>
        private Dictionary<IntPtr, IntPtr> imeHandles = new Dictionary<IntPtr, IntPtr>();
        /// <summary>
        /// Keyed by keyboard layout handle, so each layout keeps its own open state and conversion
        /// mode for the life of the process.
        /// </summary>
        private Dictionary<IntPtr, ImeState> conversionValues = new Dictionary<IntPtr, ImeState>();
        /// <summary>
        /// Set when taking a context throws; after that, GetContext returns zero and WndProc lets
        /// every message pass untouched.
        /// </summary>
        private bool unavailable = false;

        /// <summary>
        /// The control and widget currently taking input; BeginInput sets both and EndInput clears
        /// both.
        /// </summary>
        private Control controlInput;
        private Widget widgetInput;
        /// <summary>
        /// Copied into the pass-through decision for composition start, composition-full and
        /// composition messages, so while it is false these messages are kept from default
        /// handling.
        /// </summary>
        private bool showCompositionWindow = false;

        /// <summary>
        /// Suppresses SaveConversionStatus while EndInput closes and detaches the context, so
        /// notifications raised by that close cannot overwrite the state just saved.
        /// </summary>
        private bool disableSave = false;
        #endregion Data

        #region Implementation
        private ImeManager()
        {
        }

        /// <summary>
        /// Attaches the context, then applies the state cached for the current keyboard layout. The
        /// first time a layout is seen, its current conversion mode is cached with Open set to
        /// true, so the IME opens on that layout's first attach.
        /// </summary>
        private void AssociateContext(IntPtr hwnd, IntPtr context)
        {
            ImmAssociateContext(hwnd, context);

            IntPtr hklInput = GetKeyboardLayout(0);
            ImeState imeState = null;

            if (conversionValues.ContainsKey(hklInput))
            {
                imeState = conversionValues[hklInput];
            }
            else
            {
                uint conversion = 0;
                uint sentence = 0;
                ImmGetConversionStatus(context, ref conversion, ref sentence);

                imeState = new ImeState(true, conversion);
                conversionValues.Add(hklInput, imeState);
            }

            SetConversionMode(context, imeState.Conversion);
            ImmSetOpenStatus(context, imeState.Open);
        }

        /// <summary>
        /// Begin editing a Widget. Called only by Widget.OnFocus
        /// </summary>
        /// <param name="widget">The widget receiving input focus</param>
        public bool BeginInput(Widget widget)
        {
            // The cached context is looked up by the host control's window handle, not by the
            // widget.
            Control control = widget.WidgetHost.Control;
            IntPtr context = GetContext(control);

            if (context != IntPtr.Zero)
            {
                controlInput = control;
                widgetInput = widget;
                AssociateContext(control.Handle, context);
            }

            // True when a context was found, and also when no context was found but an earlier
            // input control is still set.
            return (controlInput != null);
        }

        /// <summary>
        /// End editing a Widget. Called only by Widget.OnFocus
        /// </summary>
        public void EndInput()
        {
            // Saves state first, then clears the input fields before closing. With controlInput
            // already null, the open-status branch of OnNotify saves nothing while the context is
            // closed and detached.
            if (controlInput != null)
            {
                IntPtr context = GetContext(controlInput);
                IntPtr hwnd = controlInput.Handle;
                SaveConversionStatus(context);
                
                controlInput = null;
                widgetInput = null;
                
                disableSave = true;
                ImmSetOpenStatus(context, false);
                ImmAssociateContext(hwnd, IntPtr.Zero);
                disableSave = false;                
            }
        }

        public void Seek(int delta, bool reset)
        {
            if (controlInput != null)
            {
                IntPtr context = GetContext(controlInput);
                // Asks the IME to complete the pending composition so its text is committed as a
                // result.
                ImmNotifyIME(context, NI_COMPOSITIONSTR, CPS_COMPLETE, 0);
            }
        }

        /// <summary>
        /// Returns the IME Context for a given window.
        /// </summary>
        private IntPtr GetContext(Control control)
        {
            if (unavailable)
                return IntPtr.Zero;

            // Only windows that got a context on WM_CREATE are in the map; any other control
            // yields zero, which callers treat as having no IME.
            if (imeHandles.ContainsKey(control.Handle))
            {
                return imeHandles[control.Handle];
            }
            return IntPtr.Zero;
        }

        private bool OnInputLangChange(Control control, ref Message m)
        {
            return false;
        }

        /// <summary>
        /// Causes the editable text widget to move the IME candidate window close to the caret in the Widget.
        /// </summary>
        /// <param name="control"></param>
        private void SetCandidateWindowPos(Control control, Point pt)
        {
            IntPtr context = GetContext(control);
            if (context != IntPtr.Zero)
            {
                CANDIDATEFORM candidate;
                // Places candidate windows 0 to 3 at pt and stops at the first index the IME
                // rejects.
                for (uint i = 0; i < 4; i++)
                {
                    candidate = new CANDIDATEFORM();
                    candidate.dwIndex = i;
                    candidate.dwStyle = CFS_CANDIDATEPOS;
                    candidate.ptCurrentPos = new POINT(pt.X, pt.Y);
                    candidate.rcArea = new RECT(0, 0, 0, 0);

                    if (!ImmSetCandidateWindow(context, ref candidate))
                        break;
                }
            }
        }

        private bool OnSetContext(Control control, ref Message m)
        {
            // A wParam of 1 means the window is becoming active; the context is reattached only if
            // this control is the one taking input.
            if (m.WParam.ToInt64() == 1)
            {
                IntPtr context = GetContext(control);
                if ((context != IntPtr.Zero) && (controlInput == control))
                {
                    AssociateContext(control.Handle, context);
                }
            }

            // Clears the top bit of lParam, which for WM_IME_SETCONTEXT is the
            // ISC_SHOWUICOMPOSITIONWINDOW flag, so the IME does not show its own composition
            // window.
            long lParam = m.LParam.ToInt64();
            lParam &= 0x7FFFFFFF; // 2^31-1
            m.LParam = new IntPtr(lParam);
            // Returning false lets WndProc pass the changed message on to default handling.
            return false;
        }

        /// <summary>
        /// To set the Conversion mode to Native or Alphabet
        /// </summary>
        /// <param name="context">A context associated with the window that has Input focus</param>
        /// <param name="conversion">Native or Alphabet</param>
        private void SetConversionMode(IntPtr context, uint conversion)
        {
            if (context != IntPtr.Zero)
            {
                uint conversionMode = 0;
                uint sentenceMode = 0;

                // Reads the current sentence mode only so that it stays unchanged while the
                // conversion mode is replaced.
                ImmGetConversionStatus(context, ref conversionMode, ref sentenceMode);
                ImmSetConversionStatus(context, conversion, sentenceMode);
            }
        }

        /// <summary>
        /// Retreive and cache the current conversion status from input.
        /// Since this status is used for all IMEs, the values will persist between sessions 
        /// and ImeManager is a singleton, these values will be used by subsequent TGE instances
        /// and presumably other clients that use this same IME
        /// </summary>
        /// <param name="context"></param>
        private void SaveConversionStatus(IntPtr context)
        {
            if (disableSave)
                return;

            
            // Updates only a layout already cached by AssociateContext; a layout that was never
            // attached is not added here.
            IntPtr hklInput = GetKeyboardLayout(0);
            if (conversionValues.ContainsKey(hklInput))
            {
                uint conversion = 0;
                uint sentence = 0;
                ImmGetConversionStatus(context, ref conversion, ref sentence);
                conversionValues[hklInput].Open = ImmGetOpenStatus(context);
                conversionValues[hklInput].Conversion = conversion;
            }
        }

        private bool OnNotify(Control control, ref Message m)
        {
            switch (m.WParam.ToInt32())
            {
                case 0x06: // IMN_SETCONVERSIONMODE
                    IntPtr ctxInput = GetContext(control);
                    if (ctxInput != IntPtr.Zero)
                    {
                        // A conversion-mode change on any window with a context updates the cache
                        // for the current layout.
                        SaveConversionStatus(ctxInput);
                    }
                    break;
                case 0x08: // IMN_SETOPENSTATUS
                    if (controlInput != null)
                    {
                        IntPtr context = GetContext(controlInput);
                        if (context != IntPtr.Zero)
                        {
                            // Only a close is saved, so the cache records Open as false together
                            // with the mode in force when the IME was shut.
                            bool open = ImmGetOpenStatus(context);
                            if (!open)
                            {
                                SaveConversionStatus(context);
                            }
                        }
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// Called when a window is created.  
        /// This message retrieves an IME context for the window, and caches it.
        /// </summary>
        /// <param name="control"></param>
        /// <param name="m"></param>
        private void OnCreate(Control control, ref Message m)
        {
            try
            {
                // Any exception from the IMM call marks the whole manager unavailable, so WndProc
                // ignores all later messages.
                IntPtr hImc = ImmGetContext(control.Handle);
                if (hImc != IntPtr.Zero)
                {
                    imeHandles.Add(control.Handle, hImc);
                }
            }
            catch (Exception)
            {
                this.unavailable = true;
            }
        }

        /// <summary>
        /// Called when a window is destroyed.  
        /// This message releases the IME context for the window, and decaches it.
        /// </summary>
        /// <param name="control"></param>
        /// <param name="m"></param>
        private void OnDestroy(Control control, ref Message m)
        {
            // The context is removed from the map before it is released, and errors during the
            // release are ignored.
            if (imeHandles.ContainsKey(control.Handle))
            {
                try
                {
                    IntPtr hImc = imeHandles[control.Handle];
                    imeHandles.Remove(control.Handle);
                    ImmReleaseContext(control.Handle, hImc);
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Exucutes an IME quiery, returning true for supported queries, false otherwise.
        /// </summary>
        /// <param name="control"></param>
        /// <param name="m"></param>
        /// <returns></returns>
        private bool OnImeRequest(Control control, ref Message m)
        {
            switch (m.WParam.ToInt32())
            {
                // Only the character-position query is reported as handled, so WndProc keeps that
                // one from default handling and lets other requests through.
                case 0x06: // IMR_QUERYCHARPOSITION
                    return true;
                default:
                    break;
            }

            return false;
        }

        /// <summary>
        /// Reads an IME Composition String and returns as a UTF16 string
        /// </summary>
        /// <param name="type">The part of the compostion string indicated with the GCS_* constants</param>
        /// <returns>The composition string (or results) read, if type == GCS_RESULTSTR, then any input between Begin/End Composition is read</returns>
        public string CompositionString(uint type)
        {
            if (this.controlInput != null)
            {
                IntPtr context = GetContext(controlInput);

                // The returned length is in bytes of UTF-16 text, so a 6-byte result decodes to 3
                // characters; with no input control, the result is empty.
                byte[] str = new byte[512];
                int len = ImmGetCompositionString(context, type, str, (uint)str.Length);
                return System.Text.Encoding.Unicode.GetString(str, 0, len);
            }

            return string.Empty;
        }

        /// <summary>
        /// Called in response to the IME WM_IME_COMPOSITION messages.  
        /// </summary>
        /// <param name="lparam">the raw lparam value of the WM_IME_COMPOSITION message</param>
        public void OnImeComposition(uint lparam)
        {
            if (this.widgetInput != null)
            {
                IntPtr context = GetContext(controlInput);
                if (context != IntPtr.Zero)
                {
                    byte[] str = new byte[512];
                    int len = ImmGetCompositionString(context, GCS_COMPSTR, str, (uint)str.Length);
                    string imeCompString = System.Text.Encoding.Unicode.GetString(str, 0, len);

                    // Allocates one attribute byte per UTF-16 character, which is half the byte
                    // length: a 6-byte string gets a 3-byte attribute array.
                    byte[] attr = new byte[len / 2];
                    ImmGetCompositionString(context, GCS_COMPATTR, attr, (uint)(attr.Length));

                    // Called with a null buffer and GCS_CURSORPOS, the function returns the cursor
                    // position in characters instead of copying data.
                    int position = ImmGetCompositionString(context, GCS_CURSORPOS, null, 0);

                    this.widgetInput.OnImeCompositionChange(imeCompString, attr, position);
                }
            }
        }

        /// <summary>
        /// A Windows message filter function
        /// </summary>
        /// <param name="control"></param>
        /// <param name="m"></param>
        /// <returns></returns>
        public bool WndProc(Control control, ref Message m)
        {
            // in the event that this ImeManager is not available (or we accidentally exited) 
            // then we're not going to be doing anything.
            if (this.unavailable)
                return false;

            // A true value means the message should also reach default processing; WndProc returns
            // the inverse of it.
            bool call = true;
            switch (m.Msg)
            {
                case 0x01: // WM_CREATE
                    OnCreate(control, ref m);
                    break;
                case 0x02: // WM_DESTROY
                    OnDestroy(control, ref m);
                    break;
                case 0x51: // WM_INPUTLANGCHANGE
                    if (OnInputLangChange(control, ref m))
                        call = false;
                    break;
                case 0x0281: // WM_IME_SETCONTEXT
                    if (OnSetContext(control, ref m))
                        call = false;
                    break;
                case 0x0282: // WM_IME_NOTIFY                        
                    if (OnNotify(control, ref m))
                        call = false;
                    break;
                case 0x0283: // WM_IME_CONTROL
                    // IME control messages are always kept from default handling.
                    call = false;
                    break;
                case 0x0284: // WM_IME_COMPOSITIONFULL
                    call = showCompositionWindow;
                    break;
                case 0x0288: // WM_IME_REQUEST                           
                    if (OnImeRequest(control, ref m))
                        call = false;
                    break;

                case 0x010D: // WM_IME_STARTCOMPOSITION
                    if (widgetInput != null)
                    {
                        widgetInput.OnImeCompositionStart();
                    }
                    // The widget is told that composition started; with showCompositionWindow
                    // false, the IME's default start handling is skipped.
                    call = showCompositionWindow;
                    break;
                case 0x010e: // WM_IME_ENDCOMPOSITION 
                    if (widgetInput != null)
                    {
                        widgetInput.OnImeCompositionEnd(string.Empty);
                    }
                    // The empty string is passed because committed text reaches the widget through
                    // the GCS_RESULTSTR branch below; default end handling is always skipped.
                    call = false;
                    break;                
                case 0x010F: // WM_IME_COMPOSITION
                    if (widgetInput != null)
                    {
                        uint lparam = (uint)m.LParam.ToInt32();

                        call = showCompositionWindow;
                        // With the IME window hidden, a committed result ends the widget's
                        // composition with that text and starts a new one. The flag is then
                        // cleared so that the rest is read as the in-progress composition. For
                        // example, an lParam carrying both GCS_RESULTSTR and GCS_COMPSTR commits
                        // the result, then shows the new composition.
                        if ((lparam & GCS_RESULTSTR) != 0 && !call)
                        {
                            widgetInput.OnImeCompositionEnd(CompositionString(GCS_RESULTSTR));
                            widgetInput.OnImeCompositionStart();
                            lparam &= ~GCS_RESULTSTR;
                        }
                        
                        OnImeComposition(lparam);

                        //update candidate window position
                        SetCandidateWindowPos(control, widgetInput.GetImeCandidateWindowPosition());                          
                    }
                    break;
                default:
                    break;
            }

            // Returning true tells the host the message was handled and must not go to default
            // processing.
            if (!call)
                return true;
            return false;
        }

        #endregion
    }
}
