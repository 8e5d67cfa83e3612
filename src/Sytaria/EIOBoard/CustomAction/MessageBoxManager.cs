/*
 * Register installs a WH_CALLWNDRETPROC hook for the calling thread, and Windows then hands
 * HookCallback every message this thread's window procedures have just handled. When that message
 * is WM_INITDIALOG for a window of class #32770, the callback writes the four static label strings
 * into the dialog's buttons by control ID. Register, Unregister and the callback share the one
 * static hook field, so only one hook is held at a time. A Register call from another thread while
 * the hook is set does nothing, and boxes on that thread keep their default labels. The labels are
 * read as each dialog initialises, so set them before the box is shown.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Sytaria.EIOBoard.CustomAction
{
    /// <summary>
    /// Relabels the OK, Cancel, Yes and No buttons of the message boxes shown on this thread
    /// between Register() and Unregister(), through a WH_CALLWNDRETPROC hook.
    /// </summary>
    internal static class MessageBoxManager
    {
        /// <summary>
        /// These are standard Win32 values: the hook type, the message a dialog gets just before it
        /// is displayed, and the control IDs of the message-box buttons.
        /// </summary>
        private const int WH_CALLWNDRETPROC = 12;
        private const int WM_INITDIALOG = 0x0110;
        private const int IDOK = 1;
        private const int IDCANCEL = 2;
        private const int IDYES = 6;
        private const int IDNO = 7;

        private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The field order must match the native CWPRETSTRUCT, because PtrToStructure fills the
        /// fields in declared order from the memory at lParam.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CWPRETSTRUCT
        {
            public IntPtr lResult;
            public IntPtr lParam;
            public IntPtr wParam;
            public uint message;
            public IntPtr hwnd;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hInstance, int threadId);

        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr idHook);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr idHook, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetDlgItemText(IntPtr hDlg, int id, string text);

        public static string OK = "&OK";
        public static string Cancel = "&Cancel";
        public static string Yes = "&Yes";
        public static string No = "&No";

        // Kept in a field so the delegate outlives the native hook that points at it.
        private static readonly HookProc hookProc = HookCallback;
        private static IntPtr hook = IntPtr.Zero;

        public static void Register()
        {
            if (hook == IntPtr.Zero)
            {
                // If the call fails it returns zero, so hook stays zero and the next Register call
                // tries again.
                hook = SetWindowsHookEx(WH_CALLWNDRETPROC, hookProc, IntPtr.Zero, AppDomain.GetCurrentThreadId());
            }
        }

        public static void Unregister()
        {
            if (hook != IntPtr.Zero)
            {
                UnhookWindowsHookEx(hook);
                hook = IntPtr.Zero;
            }
        }

        /// <summary>
        /// When a standard dialog (class #32770) has been initialised, its buttons get the labels.
        /// </summary>
        private static IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // A negative code means the message must be passed on without being processed.
            if (nCode >= 0)
            {
                CWPRETSTRUCT msg = (CWPRETSTRUCT)Marshal.PtrToStructure(lParam, typeof(CWPRETSTRUCT));
                // GetClassName copies at most Capacity - 1 characters, so any longer class name is
                // cut short and cannot equal the six-character "#32770".
                StringBuilder className = new StringBuilder(10);
                if (msg.message == WM_INITDIALOG && GetClassName(msg.hwnd, className, className.Capacity) > 0 && className.ToString() == "#32770")
                {
                    // A box has only some of these buttons, and SetDlgItemText fails for an ID
                    // that is not there. Its result is ignored, so an OK-only box changes just its
                    // OK caption.
                    SetDlgItemText(msg.hwnd, IDOK, OK);
                    SetDlgItemText(msg.hwnd, IDCANCEL, Cancel);
                    SetDlgItemText(msg.hwnd, IDYES, Yes);
                    SetDlgItemText(msg.hwnd, IDNO, No);
                }
            }

            return CallNextHookEx(hook, nCode, wParam, lParam);
        }
    }
}
