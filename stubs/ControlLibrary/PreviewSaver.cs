/*
 * Stand-in for ControlLibrary.dll, the library that ships beside the program (see README).
 * A dialog that previews a screen saver in its own child window, tests it, opens its settings
 * and installs it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using ControlLibrary.Properties;

namespace ControlLibrary
{
    public class PreviewSaver : Window
    {
        /// <summary>
        /// A command file that a store install runs before installing (none when empty).
        /// </summary>
        public static string StoreCmd { get; set; } = string.Empty;

        private readonly string _scrPath;
        private readonly bool _closeOnInstall;
        private readonly SaverHost _host;
        private Process _preview;

        /// <param name="scrPath">the screen saver (.scr)</param>
        /// <param name="noConfig">hides the Settings button, for a screen saver without settings</param>
        /// <param name="closeOnInstall">closes the dialog once the system's installer is started</param>
        public PreviewSaver(string scrPath, bool noConfig, bool closeOnInstall)
        {
            _scrPath = scrPath;
            _closeOnInstall = closeOnInstall;

            Title = Strings.Get("D_Saver");
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            SourceInitialized += (s, e) => new ColorTheme().Setup(this, false, false, false);
            ContentRendered += (s, e) => StartPreview();
            Closed += (s, e) => StopPreview();

            // the preview has the shape of the primary screen
            _host = new SaverHost
            {
                Width = 320,
                Height = 320 * SystemParameters.PrimaryScreenHeight / SystemParameters.PrimaryScreenWidth,
                Margin = new Thickness(12)
            };

            Button config = NewButton("B_Config", (s, e) => Config());
            config.Visibility = noConfig ? Visibility.Collapsed : Visibility.Visible;
            // IsCancel closes the dialog on a click and on Esc
            Button close = NewButton("B_Close", null);
            close.IsCancel = true;

            StackPanel buttons = new()
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(12, 0, 12, 12)
            };
            buttons.Children.Add(NewButton("B_Test", (s, e) => Run("/s")?.Dispose()));
            buttons.Children.Add(config);
            buttons.Children.Add(NewButton("B_Install", (s, e) => Install()));
            buttons.Children.Add(close);

            StackPanel panel = new();
            panel.Children.Add(_host);
            panel.Children.Add(buttons);
            Content = panel;
        }

        private static Button NewButton(string key, RoutedEventHandler click)
        {
            Button b = new()
            {
                Content = Strings.Get(key),
                MinWidth = 80,
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(6, 0, 0, 0)
            };
            if (click != null)
            {
                b.Click += click;
            }
            return b;
        }

        // Starts the screen saver with the arguments; null when it cannot be started.
        private Process Run(string args)
        {
            try
            {
                // not through the shell: its verb for .scr would add /S
                return Process.Start(new ProcessStartInfo(_scrPath, args) { UseShellExecute = false });
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void StartPreview()
        {
            _preview = Run($"/p {_host.Handle}");
        }

        private void StopPreview()
        {
            if (_preview == null)
            {
                return;
            }
            if (!_preview.HasExited)
            {
                _preview.Kill();
                _preview.WaitForExit();
            }
            _preview.Dispose();
            _preview = null;
        }

        private void Config()
        {
            Process p = Run($"/c {new WindowInteropHelper(this).Handle}");
            if (p == null)
            {
                return;
            }
            // the settings are owned by this dialog; the preview restarts with them when they close
            IsEnabled = false;
            p.EnableRaisingEvents = true;
            p.Exited += (s, e) => Dispatcher.Invoke(() =>
            {
                p.Dispose();
                IsEnabled = true;
                if (_preview != null)
                {
                    StopPreview();
                    StartPreview();
                }
            });
        }

        private void Install()
        {
            if (File.Exists(StoreCmd))
            {
                using (Process cmd = Process.Start(new ProcessStartInfo(StoreCmd) { WindowStyle = ProcessWindowStyle.Hidden }))
                {
                    cmd.WaitForExit();
                }
            }
            Process.Start("rundll32.exe", "desk.cpl,InstallScreenSaver " + _scrPath)?.Dispose();
            if (_closeOnInstall)
            {
                Close();
            }
        }
    }
}
