/*
 * Stand-in for ControlLibrary.dll, the library that ships beside the program (see README).
 * The about dialog: icon, title, copyright and the program's page as a link.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using ControlLibrary.Properties;

namespace ControlLibrary
{
    public class AboutDialog : Window
    {
        public AboutDialog(VersionInfo info)
        {
            Title = Strings.Get("D_About");
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SourceInitialized += (s, e) => new ColorTheme().Setup(this, false, false, false);

            Hyperlink link = new(new Run(info.VectorUrl));
            link.Click += (s, e) => Process.Start(info.VectorUrl)?.Dispose();

            StackPanel text = new();
            text.Children.Add(new TextBlock { Text = info.Title, FontWeight = FontWeights.Bold });
            text.Children.Add(new TextBlock { Text = info.Copyright, Margin = new Thickness(0, 6, 0, 0) });
            text.Children.Add(new TextBlock(link) { Margin = new Thickness(0, 6, 0, 0) });

            Image icon = new()
            {
                Source = info.IconImage,
                Width = 48,
                Height = 48,
                Margin = new Thickness(0, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            // IsCancel closes the dialog on a click, on Enter (IsDefault) and on Esc
            Button ok = new()
            {
                Content = Strings.Get("B_OK"),
                MinWidth = 80,
                IsDefault = true,
                IsCancel = true,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };

            DockPanel panel = new() { Margin = new Thickness(16) };
            DockPanel.SetDock(ok, Dock.Bottom);
            DockPanel.SetDock(icon, Dock.Left);
            panel.Children.Add(ok);
            panel.Children.Add(icon);
            panel.Children.Add(text);
            Content = panel;
        }

        /// <summary>
        /// Shows the dialog modally over the window hwnd, and over owner when it is given.
        /// </summary>
        public void Show3(IntPtr hwnd, Window owner)
        {
            new WindowInteropHelper(this).Owner = hwnd;
            if (owner != null)
            {
                Owner = owner;
            }
            ShowDialog();
        }
    }
}
