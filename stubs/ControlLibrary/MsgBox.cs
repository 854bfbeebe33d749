/*
 * Stand-in for ControlLibrary.dll, the library that ships beside the program (see README).
 * Message boxes over an owner window, and short tips that close themselves.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace ControlLibrary
{
    public static class MsgBox
    {
        private static Popup _tip;

        public static MessageBoxResult Show(Window owner, string text, string caption,
            MessageBoxButton button, MessageBoxImage image)
        {
            if (owner == null)
            {
                return MessageBox.Show(text, caption, button, image);
            }
            return MessageBox.Show(owner, text, caption, button, image);
        }

        /// <summary>
        /// Shows text in a tip placed over the owner, closed after ms milliseconds.
        /// </summary>
        public static void PopupTip(Window owner, string text, PlacementMode placement, int ms)
        {
            // one tip at a time: a new one replaces the one still shown
            if (_tip != null)
            {
                _tip.IsOpen = false;
            }
            Popup tip = _tip = new Popup
            {
                PlacementTarget = owner,
                Placement = placement,
                AllowsTransparency = true,
                PopupAnimation = PopupAnimation.Fade,
                Child = new Border
                {
                    Background = SystemColors.InfoBrush,
                    BorderBrush = SystemColors.ActiveBorderBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(12, 8, 12, 8),
                    Child = new TextBlock
                    {
                        Text = text,
                        FontSize = 14,
                        Foreground = SystemColors.InfoTextBrush
                    }
                }
            };
            tip.IsOpen = true;

            DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(ms) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                tip.IsOpen = false;
            };
            timer.Start();
        }
    }
}
