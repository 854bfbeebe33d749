/*
 * Stand-in for ControlLibrary.dll, the library that ships beside the program (see README).
 * Desktop pictures per monitor, kept as PNG files in the work folder:
 * Screen_<monitor>.png (the kept set) and Capture_<monitor>.png (the temporary set).
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Screen = System.Windows.Forms.Screen;

namespace ControlLibrary
{
    public class ScreenCapture
    {
        private const string KeptName = "Screen_";
        private const string TempName = "Capture_";
        private const int SPI_GETDESKWALLPAPER = 0x0073;

        private readonly string _workPath;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SystemParametersInfo(int uiAction, int uiParam, StringBuilder pvParam, int fWinIni);

        public ScreenCapture(string workPath)
        {
            _workPath = workPath;
        }

        /// <summary>
        /// Captures every monitor in pixels, into the kept set when keep, else the temporary set
        /// </summary>
        public bool CaptureAll(bool keep)
        {
            try
            {
                foreach (Screen s in Screen.AllScreens)
                {
                    Rectangle b = s.Bounds;
                    using Bitmap bmp = NewBitmap(s);
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.CopyFromScreen(b.Location, Point.Empty, b.Size);
                    }
                    bmp.Save(FilePath(s.DeviceName, keep), ImageFormat.Png);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The picture of hwnd's monitor from the kept or the temporary set; false when there is none
        /// </summary>
        public bool Search(IntPtr hwnd, out string file, bool kept)
        {
            file = FilePath(Screen.FromHandle(hwnd).DeviceName, kept);
            return File.Exists(file);
        }

        /// <summary>
        /// Deletes the kept set; true when something was deleted
        /// </summary>
        public bool Override()
        {
            bool deleted = false;
            try
            {
                foreach (string file in Directory.GetFiles(_workPath, $"{KeptName}*.png"))
                {
                    File.Delete(file);
                    deleted = true;
                }
            }
            catch (Exception)
            {
            }
            return deleted;
        }

        /// <summary>
        /// Makes the kept picture of monitor (a device name; every monitor when empty) from the
        /// desktop wallpaper file: stretched to the monitor when fit, else centred at its own size on black
        /// </summary>
        public bool ConvertImage(bool fit, string monitor)
        {
            try
            {
                string wall = WallpaperFile();
                if (!File.Exists(wall))
                {
                    return false;
                }
                bool done = false;
                using Image img = Image.FromFile(wall);
                foreach (Screen s in Screen.AllScreens)
                {
                    if (!string.IsNullOrEmpty(monitor) && (monitor != s.DeviceName))
                    {
                        continue;
                    }
                    Rectangle b = s.Bounds;
                    using Bitmap bmp = NewBitmap(s);
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.Black);
                        if (fit)
                        {
                            g.DrawImage(img, 0, 0, b.Width, b.Height);
                        }
                        else
                        {
                            g.DrawImage(img, (b.Width - img.Width) / 2, (b.Height - img.Height) / 2, img.Width, img.Height);
                        }
                    }
                    bmp.Save(FilePath(s.DeviceName, true), ImageFormat.Png);
                    done = true;
                }
                return done;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // 保存名はデバイス名 (\\.\DISPLAY1) の英数字
        private string FilePath(string device, bool kept)
        {
            string name = new(device.Where(char.IsLetterOrDigit).ToArray());
            return Path.Combine(_workPath, $"{(kept ? KeptName : TempName)}{name}.png");
        }

        // モニターの大きさで、その DPI を持たせる (WPF で 1 ピクセルが画面の 1 ピクセルになる)
        private static Bitmap NewBitmap(Screen s)
        {
            Bitmap bmp = new(s.Bounds.Width, s.Bounds.Height, PixelFormat.Format24bppRgb);
            float dpi = Libs.MonitorDpi(s);
            bmp.SetResolution(dpi, dpi);
            return bmp;
        }

        private static string WallpaperFile()
        {
            StringBuilder sb = new(260);
            if (SystemParametersInfo(SPI_GETDESKWALLPAPER, sb.Capacity, sb, 0) && File.Exists(sb.ToString()))
            {
                return sb.ToString();
            }
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop");
            return key?.GetValue("WallPaper") as string ?? string.Empty;
        }
    }
}
