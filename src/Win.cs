/*
 * Declares P/Invoke bindings into user32 and kernel32 for enumerating top-level windows through a
 * callback, reading a window's parent and its owning thread and process ids, and setting the
 * thread's last-error code.
 */
using System;
using System.Runtime.InteropServices;

namespace zaldarel
{
    public class Win
    {
        public delegate bool WNDENUMPROC(IntPtr hwnd, uint lParam);
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool EnumWindows(WNDENUMPROC lpEnumFunc, uint lParam);
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr GetParent(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, ref uint lpdwProcessId);
        [DllImport("kernel32.dll")]
        public static extern void SetLastError(uint dwErrCode);
    }
}
