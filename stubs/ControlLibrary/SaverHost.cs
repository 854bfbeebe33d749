/*
 * Stand-in for ControlLibrary.dll, the library that ships beside the program (see README).
 * The black child window of PreviewSaver in which the screen saver draws its preview.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace ControlLibrary
{
    internal class SaverHost : HwndHost
    {
        private const uint SS_BLACKRECT = 0x0004;

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, uint style,
            int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);
        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(IntPtr hwnd);

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            // HwndHost gives it its place and size at layout
            IntPtr hwnd = CreateWindowEx(0, "static", string.Empty,
                Win32API.WS_CHILD | Win32API.WS_VISIBLE | Win32API.WS_CLIPCHILDREN | SS_BLACKRECT,
                0, 0, 0, 0, hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            return new HandleRef(this, hwnd);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            DestroyWindow(hwnd.Handle);
        }
    }
}
