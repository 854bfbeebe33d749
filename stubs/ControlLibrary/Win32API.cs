/*
 * Stand-in for ControlLibrary.dll, the library that ships beside the program (see README).
 * Win32 calls, window placement kept as a string, and the program's own system menu.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ControlLibrary
{
    public static class Win32API
    {
        public const int WM_CLOSE = 0x0010;
        public const int WM_NCHITTEST = 0x0084;
        public const int WM_SYSCOMMAND = 0x0112;
        public const int SC_SIZE = 0xF000;
        public const int SC_MOVE = 0xF010;
        public const int SC_MINIMIZE = 0xF020;
        public const uint WS_CHILD = 0x40000000;
        public const uint WS_VISIBLE = 0x10000000;
        public const uint WS_CLIPCHILDREN = 0x02000000;

        private const int WM_NCRBUTTONDOWN = 0x00A4;
        private const int WM_NCRBUTTONUP = 0x00A5;
        private const int WM_SYSCHAR = 0x0106;
        private const int SC_MOUSEMENU = 0xF090;
        private const int HTCAPTION = 2;
        private const int SW_HIDE = 0;

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            public int Width() { return Right - Left; }
            public int Height() { return Bottom - Top; }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINDOWPLACEMENT
        {
            public int length;
            public int flags;
            public int showCmd;
            public POINT ptMinPosition;
            public POINT ptMaxPosition;
            public RECT rcNormalPosition;
        }

        [DllImport("user32.dll")]
        public static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetAncestor(IntPtr hWnd, int gaFlags);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetClientRect(IntPtr hWnd, ref RECT lpRect);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetCursorPos(int x, int y);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        private static extern int GetWindowLong32(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetProcessDpiAwarenessContext")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetProcessDpiAwarenessContextNative(IntPtr value);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        // 32 bit の user32 には ～LongPtr が無い
        public static long GetWindowLongPtr(IntPtr hWnd, int nIndex)
        {
            if (8 == IntPtr.Size)
            {
                return GetWindowLongPtr64(hWnd, nIndex).ToInt64();
            }
            return GetWindowLong32(hWnd, nIndex);
        }

        public static IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
        {
            if (8 == IntPtr.Size)
            {
                return SetWindowLongPtr64(hWnd, nIndex, dwNewLong);
            }
            return (IntPtr)SetWindowLong32(hWnd, nIndex, dwNewLong.ToInt32());
        }

        /// <summary>
        /// DPI_AWARENESS_CONTEXT (-4: Per Monitor v2); false when refused or before Windows 10 1703
        /// </summary>
        public static bool SetProcessDpiAwarenessContext(int value)
        {
            try
            {
                return SetProcessDpiAwarenessContextNative((IntPtr)value);
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// The window's normal bounds as "left,top,width,height" (pixels, workspace coordinates).
        /// s: returned instead when the window has no handle to read them from.
        /// </summary>
        public static string GetWindowPosition(Window w, string s = "")
        {
            IntPtr hwnd = new WindowInteropHelper(w).Handle;
            WINDOWPLACEMENT wp = new() { length = Marshal.SizeOf(typeof(WINDOWPLACEMENT)) };
            if (IntPtr.Zero == hwnd || !GetWindowPlacement(hwnd, ref wp))
            {
                return s;
            }
            RECT r = wp.rcNormalPosition;
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", r.Left, r.Top, r.Width(), r.Height());
        }

        /// <summary>
        /// Puts the window (handle created, not yet shown) where GetWindowPosition left it;
        /// false when nothing was stored. Windows keeps it on a monitor that still exists.
        /// position: take the stored left and top (false: keep the window's own).
        /// size: take the stored width and height (false: keep the window's own, as PrintPreview does).
        /// </summary>
        public static bool SetWindowPosition(string pos, Window w, bool position = true, bool size = true)
        {
            string[] v = (pos ?? string.Empty).Split(',');
            int[] n = new int[4];
            if (v.Length != n.Length)
            {
                return false;
            }
            for (int i = 0; i < n.Length; i++)
            {
                if (!int.TryParse(v[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out n[i]))
                {
                    return false;
                }
            }

            IntPtr hwnd = new WindowInteropHelper(w).EnsureHandle();
            WINDOWPLACEMENT wp = new() { length = Marshal.SizeOf(typeof(WINDOWPLACEMENT)) };
            GetWindowPlacement(hwnd, ref wp);
            RECT r = wp.rcNormalPosition;
            int left = position ? n[0] : r.Left;
            int top = position ? n[1] : r.Top;
            int width = size ? n[2] : r.Width();
            int height = size ? n[3] : r.Height();
            wp.rcNormalPosition = new RECT { Left = left, Top = top, Right = left + width, Bottom = top + height };
            wp.flags = 0;
            wp.showCmd = SW_HIDE;   //表示は WPF に任せる
            SetWindowPlacement(hwnd, ref wp);
            return true;
        }

        /// <summary>
        /// Hook helper: shows the program's own menu instead of the system menu, for Alt+Space
        /// (WM_SYSCHAR ' ', which would become SC_KEYMENU ' '), a right click on the caption
        /// (WM_NCRBUTTONDOWN/UP on HTCAPTION) and a click on the window icon (SC_MOUSEMENU).
        /// </summary>
        public static void SystemMenu(Action show, int msg, IntPtr wParam, ref bool handled)
        {
            long w = wParam.ToInt64();
            switch (msg)
            {
                case WM_SYSCHAR:
                    {
                        if (' ' != w)
                        {
                            return;
                        }
                        break;
                    }
                case WM_NCRBUTTONDOWN:
                    {
                        //既定処理はボタンを離すとシステムメニューを出すので止める
                        if (HTCAPTION == w)
                        {
                            handled = true;
                        }
                        return;
                    }
                case WM_NCRBUTTONUP:
                    {
                        if (HTCAPTION != w)
                        {
                            return;
                        }
                        break;
                    }
                case WM_SYSCOMMAND:
                    {
                        if (SC_MOUSEMENU != (w & 0xFFF0))
                        {
                            return;
                        }
                        break;
                    }
                default:
                    return;
            }
            show();
            handled = true;
        }
    }
}
