/*
 * Stand-in for ControlLibrary.dll, the library that ships beside the program (see README).
 * Monitors, DPI, window frame, video memory and the store install folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using Screen = System.Windows.Forms.Screen;

namespace ControlLibrary
{
    public static class Libs
    {
        private const int MONITOR_DEFAULTTOPRIMARY = 1;
        private const int MONITOR_DEFAULTTONEAREST = 2;
        private const int MDT_EFFECTIVE_DPI = 0;
        private const uint WS_POPUP = 0x80000000;
        private const uint WS_CAPTION = 0x00C00000;
        private const uint WS_THICKFRAME = 0x00040000;

        // ディスプレイアダプターのデバイスクラス
        private const string DisplayClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int dwFlags);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromRect(ref Win32API.RECT lprc, int dwFlags);

        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool AdjustWindowRectEx(ref Win32API.RECT lpRect, uint dwStyle, bool bMenu, uint dwExStyle);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetCurrentPackageFamilyName(ref int packageFamilyNameLength, StringBuilder packageFamilyName);

        /// <summary>
        /// A store install (exe under WindowsApps): local = the package's LocalState folder
        /// (appId is not needed for it: the family name comes from the running package)
        /// </summary>
        public static bool GetStoreLocal(string exe, string appId, out string local)
        {
            local = string.Empty;
            if (exe.IndexOf(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }
            int len = 0;
            GetCurrentPackageFamilyName(ref len, null);
            StringBuilder family = new(len);
            if (0 != GetCurrentPackageFamilyName(ref len, family))
            {
                return false;   //パッケージとして動いていない
            }
            local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Packages", family.ToString(), "LocalState");
            return true;
        }

        /// <summary>
        /// GB of video memory of the largest display adapter (0 when unknown)
        /// </summary>
        public static double GetGPUMemory()
        {
            //WMI の AdapterRAM は 4GB で頭打ちなので、レジストリの値を読む
            long max = 0;
            using RegistryKey cls = Registry.LocalMachine.OpenSubKey(DisplayClass);
            if (cls == null)
            {
                return 0;
            }
            foreach (string name in cls.GetSubKeyNames())
            {
                try
                {
                    using RegistryKey key = cls.OpenSubKey(name);
                    object v = key?.GetValue("HardwareInformation.qwMemorySize") ?? key?.GetValue("HardwareInformation.MemorySize");
                    long size = v switch
                    {
                        long l => l,
                        int i => (uint)i,
                        byte[] b when 8 <= b.Length => BitConverter.ToInt64(b, 0),
                        byte[] b when 4 <= b.Length => BitConverter.ToUInt32(b, 0),
                        _ => 0,
                    };
                    max = Math.Max(max, size);
                }
                catch (Exception)
                {
                    //"Properties" などは読めない
                }
            }
            return max / (1024.0 * 1024.0 * 1024.0);
        }

        /// <summary>
        /// Every monitor in WPF units (pixels / primary monitor scale) and whether it is the primary one
        /// </summary>
        public static List<(Rect, bool)> GetScreenRect()
        {
            List<(Rect, bool)> list = [];
            foreach (Screen s in Screen.AllScreens)
            {
                list.Add((ToWpf(s), s.Primary));
            }
            return list;
        }

        public static Rect GetPrimaryScreenRect()
        {
            return ToWpf(Screen.PrimaryScreen);
        }

        public static DpiScale GetPrimaryScreenScale()
        {
            return Scale(MonitorFromWindow(IntPtr.Zero, MONITOR_DEFAULTTOPRIMARY));
        }

        /// <summary>
        /// Bounds in pixels of the monitor that holds hwnd
        /// </summary>
        public static Rect GetScreen(IntPtr hwnd)
        {
            System.Drawing.Rectangle b = Screen.FromHandle(hwnd).Bounds;
            return new Rect(b.X, b.Y, b.Width, b.Height);
        }

        /// <summary>
        /// Scale of the monitor that holds hwnd
        /// </summary>
        public static DpiScale GetDpi(IntPtr hwnd)
        {
            return Scale(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST));
        }

        /// <summary>
        /// Frame width (left) and caption + frame height (top) in pixels at the primary monitor's DPI:
        /// what lies between a window's outer edge and its client area.
        /// n: kind of frame, 0 none, 1 fixed, 2 sizable (MainWindow's); the caption is counted with a frame.
        /// </summary>
        public static void BorderSize(out int left, out int top, int n)
        {
            uint style = (2 <= n) ? (WS_CAPTION | WS_THICKFRAME) : ((1 == n) ? WS_CAPTION : WS_POPUP);
            Win32API.RECT rc = default;
            AdjustWindowRectEx(ref rc, style, false, 0);
            left = -rc.Left;
            top = -rc.Top;
        }

        /// <summary>
        /// Device name of the monitor that holds hwnd (e.g. \\.\DISPLAY1)
        /// </summary>
        public static string GetScreenName(IntPtr hwnd)
        {
            return Screen.FromHandle(hwnd).DeviceName;
        }

        // モニターの DPI (96 = 100%)
        internal static uint MonitorDpi(Screen s)
        {
            System.Drawing.Rectangle b = s.Bounds;
            Win32API.RECT rc = new() { Left = b.Left, Top = b.Top, Right = b.Right, Bottom = b.Bottom };
            return MonitorDpi(MonitorFromRect(ref rc, MONITOR_DEFAULTTONEAREST));
        }

        private static uint MonitorDpi(IntPtr hmonitor)
        {
            if (0 != GetDpiForMonitor(hmonitor, MDT_EFFECTIVE_DPI, out uint x, out uint _))
            {
                return 96;
            }
            return x;
        }

        private static DpiScale Scale(IntPtr hmonitor)
        {
            double s = MonitorDpi(hmonitor) / 96.0;
            return new DpiScale(s, s);
        }

        private static Rect ToWpf(Screen s)
        {
            double scale = GetPrimaryScreenScale().DpiScaleX;
            System.Drawing.Rectangle b = s.Bounds;
            return new Rect(b.X / scale, b.Y / scale, b.Width / scale, b.Height / scale);
        }
    }
}
