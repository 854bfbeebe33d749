/*
 * Stand-in for ControlLibrary.dll, the library that ships beside the program (see README).
 * One running instance per id: a named mutex and a hidden window titled id that ends the program on WM_CLOSE.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using ControlLibrary.Properties;

namespace ControlLibrary
{
    public class CurrentApp
    {
        private Mutex _mutex;
        private HwndSource _window;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        /// <summary>
        /// true when this process now holds id; false when another one does, after telling the user
        /// when warn (text, or "already running" when text is empty)
        /// </summary>
        public bool CheckCurrent(string id, string text, bool warn)
        {
            Mutex mutex = new(true, id, out bool created);
            if (!created)
            {
                mutex.Dispose();
                if (warn)
                {
                    string name = Assembly.GetEntryAssembly()?.GetName().Name ?? string.Empty;
                    if (string.IsNullOrEmpty(text))
                    {
                        text = string.Format(Strings.Get("M_Running"), name);
                    }
                    MsgBox.Show(null, text, name, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return false;
            }
            _mutex = mutex;

            //他のプロセスから WM_CLOSE で終了させるための見えない窓
            _window = new HwndSource(new HwndSourceParameters(id) { WindowStyle = 0, Width = 0, Height = 0 });
            _window.AddHook(WndProc);
            return true;
        }

        /// <summary>
        /// The hidden window of id and its process id; hwnd zero when none
        /// </summary>
        public (IntPtr, int) SearchCurrent(string id)
        {
            IntPtr hwnd = FindWindow(null, id);
            uint pid = 0;
            if (IntPtr.Zero != hwnd)
            {
                GetWindowThreadProcessId(hwnd, out pid);
            }
            return (hwnd, (int)pid);
        }

        public void Close()
        {
            _window?.Dispose();
            _window = null;
            if (_mutex != null)
            {
                _mutex.ReleaseMutex();
                _mutex.Dispose();
                _mutex = null;
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (Win32API.WM_CLOSE == msg)
            {
                Application.Current?.Dispatcher.BeginInvoke(new Action(() => Application.Current?.Shutdown()));
                handled = true;
            }
            return IntPtr.Zero;
        }
    }
}
