/*
 * Starts the Mazeblock program in one of four modes chosen from the command line: screen saver,
 * screen saver preview, configuration dialog, or an ordinary window. OnStartup parses the
 * arguments through SaverParam, which sets the shared _optionSwitch and a window handle, then uses
 * a per-mode single-instance check before opening the matching window. Static members expose to
 * the rest of the program the working folder, the asset paths under it, the screen capture helper
 * and the named colour list. Screen saver windows close the program on focus loss, clicks, touches
 * or mouse movement, but only after a one-second ready delay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;

using ControlLibrary;
using static ControlLibrary.Lang;

namespace Mazeblock
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Prefix for the single-instance ids built in OnStartup and searched again in CloseWall,
        /// so both must keep the same format.
        /// </summary>
        private const string MxKey = "Mazeblock_GALRERO";

        /// <summary>
        /// Single-instance guard: CheckCurrent in OnStartup registers an id, OnExit closes it, and
        /// CloseWall looks up another running instance by id.
        /// </summary>
        private static CurrentApp _currentApp = new();

        /// <summary>
        /// Created in OnStartup once WorkPath is known, so GetScreen must not be called before
        /// startup has run.
        /// </summary>
        public static ScreenCapture ScreenImage { get; private set; }
        /// <summary>
        /// Filled in OnStartup with every public static colour property of Colors, paired with its
        /// property name.
        /// </summary>
        public static List<ColorData> ColorList { get; private set; } = [];
        public static VersionInfo VerInfo { get; private set; } = new(Assembly.GetExecutingAssembly());

        private enum StartType { None, Config, Saver, Preview, Window };
        /// <summary>
        /// Stays None until SaverParam recognises a switch; OnStartup turns a remaining None into
        /// Window, so by the time windows exist it holds exactly one mode.
        /// </summary>
        private static StartType _optionSwitch = StartType.None;
        public static bool isWinMode
        {
            get => StartType.Window == _optionSwitch;
        }
        public static bool isSaver
        {
            get => StartType.Saver == _optionSwitch;
        }
        public static bool isPreview
        {
            get => StartType.Preview == _optionSwitch;
        }

        /// <summary>
        /// Empty until OnStartup resolves it, so the paths built from it are relative if read
        /// earlier.
        /// </summary>
        public static string WorkPath { get; private set; } = string.Empty;
        public static bool isWallpaper { get; private set; } = false;
        public static bool NoFrame { get; private set; } = false;
        public static bool StoreApp { get; private set; } = false;
        public static bool OutSaver { get; private set; } = false;
        /// <summary>
        /// Delegates to the capture helper, passing true as the last argument in every mode except
        /// Window.
        /// </summary>
        public static bool GetScreen(IntPtr hwnd, out string strfile)
        {
            return ScreenImage.Search(hwnd, out strfile, !isWinMode); //Winモード以外
        }

        /// <summary>
        /// Builds one image file name per direction, e.g. way 2 gives pacman2.png inside WorkPath.
        /// </summary>
        public static string PacmanPath(int way)
        {
            return Path.Combine(WorkPath, $"pacman{way}.png");
        }
        public static string RockwallPath
        {
            get => Path.Combine(WorkPath, "rockwall.png");
        }
        public static string MazeTextFile
        {
            get => Path.Combine(WorkPath, "maze.txt");
        }

        /// <summary>
        /// Position of the first mouse move seen by a screen saver window; it is never updated
        /// afterwards, so later moves are measured against this first point.
        /// </summary>
        private System.Windows.Point? lastMousePosition;
        /// <summary>
        /// Shared by all screen saver windows and set one second after one is shown, so events
        /// fired while the windows appear do not end the saver.
        /// </summary>
        private bool isReady = false;

        /// <summary>
        /// Interprets one lower-cased argument and may update _optionSwitch and option; returns
        /// false only when a run of digits is found that does not fit in an int, which makes
        /// OnStartup shut down.
        /// </summary>
        private bool SaverParam(string str, ref IntPtr option)
        {
            // A mode is taken only from the first argument containing a slash; text before the
            // slash is dropped, so "x/c" is read as "/c".
            if (StartType.None == _optionSwitch)
            {
                int index = str.IndexOf("/");
                if (0 <= index)
                {
                    str = str.Remove(0, index);
                    if (str.StartsWith("/c"))
                    {
                        _optionSwitch = StartType.Config;
                    }
                    else if (str.StartsWith("/p"))
                    {
                        _optionSwitch = StartType.Preview;
                    }
                    else if (str.StartsWith("/win"))
                    {
                        _optionSwitch = StartType.Window;
                    }
                    else
                    {
                        // Any other switch after a slash, such as "/s", means full screen saver,
                        // and the method returns at once without looking for a number.
                        _optionSwitch = StartType.Saver;
                        return true;
                    }
                }
            }
            // The handle may sit in the same argument or a later one: "/c:1234" gives Config with
            // option 1234, while "/p" followed by "5678" first sets Preview and then reads 5678 on
            // the next call.
            if (StartType.None != _optionSwitch)
            {
                System.Text.RegularExpressions.Regex rx = new(@"(?<s>\d+)",
                        System.Text.RegularExpressions.RegexOptions.Compiled);
                if (rx.Match(str).Success)
                {
                    // Both the Match call and the named group take the first run of digits in the
                    // argument.
                    if (!int.TryParse(rx.Match(str).Result("${s}"), out int num))
                    {
                        return false;
                    }
                    option = (IntPtr)num;
                    // In preview mode this particular handle value is replaced by the desktop
                    // window and marks the run as wallpaper.
                    if (StartType.Preview == _optionSwitch && (IntPtr)0x10010 == option)
                    {
                        option = Win32API.GetDesktopWindow();
                        isWallpaper = true;
                    }
                }
            }
            return true;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Set before any window is created so that WPF windows use per-monitor DPI scaling.
            Win32API.SetProcessDpiAwarenessContext(-4); //Per Monitor v2
            base.OnStartup(e);

            StoreApp = Libs.GetStoreLocal(Environment.GetCommandLineArgs()[0], "YOUR_STORE_APP_ID", 
                            out string storeLocal);
            // Every asset path and the screen capture helper depend on this folder, which differs
            // when storeLocal is returned.
            WorkPath = AssemblyData.GetFilePath(Assembly.GetExecutingAssembly(), storeLocal);
            ScreenImage = new(WorkPath);

            string cultureCode = string.Empty;
            IntPtr option = IntPtr.Zero;
            foreach (string arg in e.Args)
            {
                // Dashes count as slashes and case is ignored, so "-JA" and "/ja" both select
                // Japanese.
                switch (arg.Replace("-", "/").ToLower())
                {
                    case "/ja": { cultureCode = "ja-JP"; break; }
                    case "/en": { cultureCode = "en-US"; break; }
                    default:
                        {
                            if (!SaverParam(arg.Replace("-", "/").ToLower(), ref option))
                            { 
                                exit();
                                return;
                            }
                            break;
                        }
                }
                // Once the full screen saver mode is chosen the remaining arguments are not read.
                if (StartType.Saver == _optionSwitch)
                {
                    break;
                }
            }
            if (StartType.None == _optionSwitch)
            {
                _optionSwitch = StartType.Window;
            }

            Mazeblock.Properties.Resources.Culture = SetCultureInfo(cultureCode);

            // True when the reported GPU memory is 4.0 or more; in saver mode this decides whether
            // screens other than the primary one get a window.
            bool Is4GBorMore = (4.0 <= Libs.GetGPUMemory());
            string CurAppId = $"{MxKey}App";
            switch (_optionSwitch)
            {
                case StartType.Saver: { CurAppId = $"{MxKey}Saver"; break; }
                case StartType.Config: { CurAppId = $"{MxKey}Config"; break; }
                // The preview id includes the parent handle, so previews in different host windows
                // can run side by side; a wallpaper preview gets the desktop handle here, which is
                // the id CloseWall searches for.
                case StartType.Preview: { CurAppId = $"{MxKey}{option}App"; break; }
            }
            // Shuts down when the guard rejects this id; the last argument is false only for the
            // full screen saver.
            if (!_currentApp.CheckCurrent(CurAppId, "", StartType.Saver != _optionSwitch))
            {
                exit();
                return;
            }

            ColorTheme.DllHook(thisHook: false, messageHook: true);

            foreach (var p in typeof(System.Windows.Media.Colors).GetProperties())
            {
                ColorList.Add(new ColorData((System.Windows.Media.Color)p.GetValue(null, null), p.Name));
            }

            Thread.Sleep(200);

            // Windows versions before 10 set OutSaver.
            OutSaver = (Environment.OSVersion.Version.Major < 10);

            // Any exception while loading settings or opening windows shuts the program down
            // instead of leaving it half started.
            try
            {
                if (isWinMode)
                {
                    ScreenImage.CaptureAll(false);
                }

                Mazeblock.Properties.Settings.Default.LoadSetting();

                switch (_optionSwitch)
                {
                    case StartType.Config:
                        {
                            IntPtr mainhwnd = IntPtr.Zero;
                            // A handle of zero shows the dialog without an owner; a non-zero
                            // handle that is not a window ends the program without showing
                            // anything.
                            if (IntPtr.Zero != option)
                            {
                                if (Win32API.IsWindow(option))
                                {
                                    mainhwnd = Win32API.GetAncestor(option, 2); //GA_ROOT
                                }
                                else
                                {
                                    exit();
                                    return;
                                }
                            }
                            ShowConfiguration(mainhwnd);
                            // The dialog is modal, so the program ends as soon as it is closed.
                            exit();
                            break;
                        }
                    case StartType.Saver:
                        {
                            // Any change in display configuration ends the saver, since the
                            // windows were sized to the old screen layout.
                            SystemEvents.DisplaySettingsChanged += (s, ev) => { exit(); };
                            if (Is4GBorMore)
                            {
                                // Extra windows go only to screens whose second tuple element is
                                // false; the primary screen rectangle always gets its own window
                                // afterwards, so with less than 4.0 reported only the primary
                                // screen is covered.
                                foreach (var rect in Libs.GetScreenRect())
                                {
                                    if (!rect.Item2)
                                    {
                                        ShowScreensaver(rect.Item1);
                                    }
                                }
                            }
                            ShowScreensaver(Libs.GetPrimaryScreenRect());
                            break;
                        }
                    case StartType.Preview:
                        {
                            if (!ShowPreview(option))
                            {
                                exit();
                                return;
                            }
                            break;
                        }
                    case StartType.Window:
                        {
                            // Window mode refreshes the installed .scr copy before the main window
                            // opens; the returned path is ignored here.
                            SaverCopy();

                            var window = new MainWindow();
                            // The FrameBox setting makes a borderless transparent window and
                            // records NoFrame for other code; otherwise the frame gets a resize
                            // grip.
                            if (Mazeblock.Properties.Settings.Default.FrameBox)
                            {
                                NoFrame = true;
                                window.AllowsTransparency = true;
                                window.WindowStyle = WindowStyle.None;
                            }
                            else
                            {
                                window.ResizeMode = ResizeMode.CanResizeWithGrip;
                            }
                            window.Show();
                            break;
                        }
                }
            }
            catch (Exception)
            {
                exit();
            }
        }
        protected override void OnExit(ExitEventArgs e)
        {
            // Releases the single-instance registration and the colour theme hook set up in
            // OnStartup.
            _currentApp.Close();
            ColorTheme.DllFree();
            base.OnExit(e);
        }

        /// <summary>
        /// Returns the path of the .scr file; outside the store build this is just Mazeblock.scr
        /// beside the running program and nothing is copied.
        /// </summary>
        public static string SaverCopy()
        {
            string entry_exe = Assembly.GetEntryAssembly().Location;
            string entry_dir = Path.GetDirectoryName(entry_exe);
            string[] src_bins = [ "Mazeblock.scr", "ControlLibrary.dll", "ja\\Mazeblock.resources.dll", "ja\\ControlLibrary.resources.dll" ];
            try
            {
                string dest_scr = Path.Combine(entry_dir, src_bins[0]);
                // For the store build the saver files are copied into WorkPath, but only when the
                // copy there is missing or has an older file version than the running program.
                if (StoreApp)
                {
                    PreviewSaver.StoreCmd = Path.Combine(WorkPath, "SaverUpdate.cmd");
                    dest_scr = Path.Combine(WorkPath, src_bins[0]);
                    Version savVer = new Version();
                    if (File.Exists(dest_scr))
                    {
                        // An empty or unparsable file version makes the Version constructor throw,
                        // which is caught below and yields an empty string.
                        savVer = new Version(FileVersionInfo.GetVersionInfo(dest_scr).FileVersion ?? string.Empty);
                    }
                    Version appVer = new Version(FileVersionInfo.GetVersionInfo(entry_exe).FileVersion ?? string.Empty);
                    if (savVer < appVer)
                    {
                        File.Copy(entry_exe, dest_scr, true);
                        // Swaps the four-character extension, e.g. WorkPath\Mazeblock.scr becomes
                        // WorkPath\Mazeblock.exe, so the program is copied under both names.
                        int dlen = dest_scr.Length - 4;
                        dest_scr = dest_scr.Substring(0, dlen) + ".exe";
                        File.Copy(entry_exe, dest_scr, true);
                        string dir_ja = Path.Combine(WorkPath, "ja");
                        if (!Directory.Exists(dir_ja))
                        {
                            Directory.CreateDirectory(dir_ja);
                        }
                        // Starts at 1 because the first entry is the .scr already written from the
                        // running program; the rest are copied from beside it, keeping their ja
                        // subfolder.
                        for (int i = 1; i < src_bins.Length; i++)
                        {
                            string src = Path.Combine(entry_dir, src_bins[i]);
                            string dest = Path.Combine(WorkPath, src_bins[i]); 
                            if (src_bins[i].EndsWith(".json2"))
                            {
                                int slen = dest.Length - 1;
                                dest = dest.Substring(0, slen);
                            }
                            File.Copy(src, dest, true);
                        }
                    }
                }
                return dest_scr;
            }
            catch (Exception)
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Opens one borderless topmost window on the given screen rectangle; placing it first and
        /// maximizing after Show keeps the maximized window on that screen.
        /// </summary>
        private void ShowScreensaver(Rect scr)
        {
            var Saver = new SaverWindow
            {
                WindowStyle = WindowStyle.None,
                Topmost = true,
                Left = scr.Left,
                Top = scr.Top,
                Width = scr.Width,
                Height = scr.Height,
            };
            Saver.Show();
            Saver.WindowState = WindowState.Maximized;
            Saver.Cursor = System.Windows.Input.Cursors.None;
            Saver.LostFocus += new RoutedEventHandler(screensaver_LostFocus);
            Saver.MouseMove += new System.Windows.Input.MouseEventHandler(screensaver_MouseMove);
            Saver.MouseDown += new System.Windows.Input.MouseButtonEventHandler(screensaver_MouseDown);
            Saver.TouchDown += new EventHandler<System.Windows.Input.TouchEventArgs>(screensaver_TouchDown);

            // Runs on the UI dispatcher, so isReady changes on the same thread that reads it in
            // the event handlers.
            Dispatcher.InvokeAsync(async () =>
            {
                await Task.Delay(1000);
                isReady = true;
            });
        }

        /// <summary>
        /// Shared by all previews and refilled on each call to ShowPreview.
        /// </summary>
        public static HwndSourceParameters PreviewWnd = new("Mazeblock", 0, 0);
        /// <summary>
        /// Hosts the saver content as a visible child window inside the given host window; returns
        /// false only when the handle is not a window.
        /// </summary>
        private bool ShowPreview(IntPtr hWnd)
        {
            if (!Win32API.IsWindow(hWnd))
            {
                return false;
            }

            Win32API.RECT clientRect = default;
            bool stat = Win32API.GetClientRect(hWnd, ref clientRect);

            PreviewWnd.PositionX = 0;
            PreviewWnd.PositionY = 0;
            // When the client size cannot be read, the preview falls back to 200 by 100.
            PreviewWnd.Width = (stat ? clientRect.Width() : 200);
            PreviewWnd.Height = (stat ? clientRect.Height() : 100);
            PreviewWnd.ParentWindow = hWnd;
            PreviewWnd.WindowStyle = (int)(Win32API.WS_VISIBLE | Win32API.WS_CHILD | Win32API.WS_CLIPCHILDREN);
            var pre = new SaverWindow();
            pre.Left = PreviewWnd.PositionX;
            pre.Top = PreviewWnd.PositionY;
            pre.Width = PreviewWnd.Width;
            pre.Height = PreviewWnd.Height;
            var src = new HwndSource(PreviewWnd);
            // The SaverWindow is never shown itself; only its grid is placed in the hosted child,
            // so it is closed when the host source goes away.
            src.Disposed += delegate
            {
                pre.Close();
            };
            src.RootVisual = pre.myGrid;
            return true;
        }

        private void ShowConfiguration(IntPtr hWnd)
        {
            var cfg = new SettingDlg
            {
                Topmost = true
            };
            // The helper sets the native owner so the dialog stays tied to the window that asked
            // for configuration.
            var helper = new System.Windows.Interop.WindowInteropHelper(cfg)
            {
                Owner = hWnd
            };
            cfg.ShowDialog();
        }

        private void exit()
        {
            Current?.Shutdown();
        }
        /// <summary>
        /// Sends WM_CLOSE to another running instance registered under the wallpaper preview id, if
        /// one is found.
        /// </summary>
        public static void CloseWall()
        {
            var dsk = Win32API.GetDesktopWindow();
            var wnd = _currentApp.SearchCurrent($"{MxKey}{dsk}App");
            if (IntPtr.Zero == wnd.Item1)
            {
                return;
            }
            Win32API.SendMessage(wnd.Item1, Win32API.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        }

        private void screensaver_LostFocus(object sender, RoutedEventArgs e)
        {
            if (isReady) exit();
        }

        void screensaver_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Mouse events raised by a stylus are skipped, so pen and touch input end the saver
            // only through TouchDown.
            if (e.StylusDevice != null)
            {
                return;
            }
            if (isReady) exit();
        }
        void screensaver_TouchDown(object sender, System.Windows.Input.TouchEventArgs e)
        {
            if (isReady) exit();
        }

        void screensaver_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (e.StylusDevice != null)
            {
                return;
            }
            var mousePos = e.MouseDevice.GetPosition(null);
            if (lastMousePosition != null)
            {
                // A move counts only when it exceeds 20 units on either axis from the first
                // recorded point; e.g. from (100,100) a move to (115,121) ends the saver, while
                // (115,118) does not.
                if (!isWinMode) //プレイ用モードは繰り返す
                {
                    if (20 < Math.Abs(lastMousePosition.Value.X - mousePos.X) ||
                        20 < Math.Abs(lastMousePosition.Value.Y - mousePos.Y))
                    {
                        if (isReady) exit();
                    }
                }
            }
            else
            {
                lastMousePosition = mousePos;
            }
        }

        public static void AboutDlg(IntPtr hwnd)
        {
            string url = StoreApp ? "https://blog.example/article/Mazeblock.html" : "https://downloads.example/soft/mazeblock.html";
            VerInfo.Title = $"{Mazeblock.Properties.Resources.AppName} Version {VerInfo.VersionStr}";
            VerInfo.VectorUrl = url;
            VerInfo.Copyright = $"Copyright 2015-2026.";
            VerInfo.IconImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/mazeblock.ico"));

            var about = new AboutDialog(VerInfo);
            about.Show3(hwnd, null);
        }
    }
}
