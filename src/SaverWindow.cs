/*
 * Window that shuts the app down on any key in saver mode, or on E or Escape otherwise.
 */
using System.Windows;
using System.Windows.Input;

namespace Mazeblock {
    public class SaverWindow : MainWindow {
        public SaverWindow() : base() {
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Previews that are not wallpaper pass keys straight to the base window.
            if (App.isPreview && !App.isWallpaper) {
                base.OnKeyDown(e); return;
            }
            if (App.isSaver || (Key.E == e.Key) || (Key.Escape == e.Key)) {
                Application.Current?.Shutdown();
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }
    }
}
