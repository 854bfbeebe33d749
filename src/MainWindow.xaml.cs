/*
 * Generates a maze that fits the window, builds one RectControl cell per maze position, and
 * animates the cells into place before showing the shortest and longest routes in turn. Control
 * runs from the loaded handler, through SetBackground and a delayed Mazedraw, into a delayed
 * CreateMaze and Animation. When a storyboard finishes, AnimateTo_Completed draws the route and
 * starts the erase timer. That timer erases the route and starts the draw timer, whose tick either
 * regenerates the maze or animates the next route. Pattern, RootType, _story, the static Marking
 * flag and the two timers are shared across these steps, so each step resets the parts it relies
 * on. The window also handles transparent or captured-screen backgrounds, Win32 hooks for the
 * system menu and frameless hit-testing, keyboard commands, changing the entrance and exit, and
 * printing.
 */
using ControlLibrary;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Mazeblock.Properties;
using static ControlLibrary.ColorTheme;
using static ControlLibrary.Win32API;

namespace Mazeblock
{
   /// <summary>
   /// MainWindow.xaml の相互作用ロジック
   /// </summary>
   public partial class MainWindow: Window
   {
      /// <summary>
      /// Threshold compared with Pattern: below it, route cells are drawn with SetImage; at or
      /// above it, with Stroke.
      /// </summary>
      private const int MaxPattern = 7;
      /// <summary>
      /// GetWindowLongPtr index used to read and write the window style in OnSourceInitialized.
      /// </summary>
      private const int GWL_STYLE = -16;
      /// <summary>
      /// Style bit cleared in OnSourceInitialized so the window has no maximize box.
      /// </summary>
      private const long WS_MAXIMIZEBOX = 0x00010000;
      /// <summary>
      /// Message that WndProc1 uses to refresh the captured background after a move or resize ends.
      /// </summary>
      private const int WM_EXITSIZEMOVE = 0x0232;
      /// <summary>
      /// Count of cell pairs across; the maze is WidthSize * 2 + 1 blocks wide, as UpdateBlock's
      /// offset shows.
      /// </summary>
      private int WidthSize;
      private int HeightSize;
      /// <summary>
      /// Number of draw-timer rounds since CreateMaze. It is compared with MaxChange to trigger
      /// regeneration, with 2 and 4 to choose the animation style, and with MaxPattern to choose
      /// the route drawing.
      /// </summary>
      private int Pattern;
      /// <summary>
      /// Route shown by the last animation: 0 is the whole maze, 1 uses minRootColor and 2 uses
      /// maxRootColor. drawTimer_Tick uses it to pick the next route.
      /// </summary>
      private int RootType;
      /// <summary>
      /// Set by a grid resize in window mode, so that the next draw-timer tick rebuilds the maze;
      /// UpdateBlock clears it.
      /// </summary>
      private bool SizeUpdate;
      /// <summary>
      /// Set when Transmittance changes the background alpha; ChangeMode consumes it.
      /// </summary>
      private bool OpacityMode;
      /// <summary>
      /// True while a maze loaded from App.MazeTextFile is replayed. CreateMaze then resizes the
      /// window to fit that maze instead of creating a new one.
      /// </summary>
      private bool LoadingMode;
      /// <summary>
      /// Guards Saver_Click against opening a second preview before the first one ends.
      /// </summary>
      private bool _preview;
      /// <summary>
      /// Cursor saved when marking starts and restored when it ends.
      /// </summary>
      private Cursor BackCursor;
      private ColorTheme _Theme = new ColorTheme();
      private DispatcherTimer _drawTimer = new DispatcherTimer();
      private DispatcherTimer _eraseTimer = new DispatcherTimer();
      /// <summary>
      /// Zero means no door edit is pending. Otherwise it is the remaining countdown for picking
      /// the exit after the entrance has moved.
      /// </summary>
      private TimeSpan _doorEdit = TimeSpan.Zero;
      /// <summary>
      /// Storyboard currently running, or null. Code that starts a new animation stops and clears
      /// this one first.
      /// </summary>
      private Storyboard _story;
      /// <summary>
      /// Pixel margin that centres the maze inside the grid; every cell position is Offset +
      /// BlockSize * cell index.
      /// </summary>
      private Point Offset = new Point(0, 0);
      private int BlockSize = 30;
      private int MaxChange = 4;
      private Maze _maze = new Maze();
      private bool Transparency = true;
      /// <summary>
      /// Cell last reached by marking, moved by the arrow keys in KeyOpe and by a cell's EventMark;
      /// CreateMaze resets it to (1, 0).
      /// </summary>
      private (int, int) MarkPath = (1, 0);

      /// <summary>
      /// Placeholder brushes; Mazedraw replaces all four from the settings before any cell is
      /// built.
      /// </summary>
      private Brush minRootColor = Brushes.Gold;
      private Brush maxRootColor = Brushes.Violet;
      private Brush backColor = Brushes.White;
      private Brush wallColor = Brushes.Navy;

      public double Scale { get; private set; } = 1;
      public double SystemDpi { get; private set; } = 1;

      /// <summary>
      /// Forwards to the static RectControl.Marking, so every cell and this window share a single
      /// marking state.
      /// </summary>
      public static bool Marking
      {
         get => RectControl.Marking;
         set => RectControl.Marking = value;
      }
      /// <summary>
      /// Treats the grid background as invisible when its alpha is below 20 out of 255.
      /// </summary>
      private bool isInvisible => (myGrid.Background as SolidColorBrush).Color.A < 20;
      /// <summary>
      /// Builds a new interop helper on each access to get the window handle.
      /// </summary>
      private IntPtr Handle => new WindowInteropHelper(this).Handle;
      private System.Windows.Controls.ContextMenu SystemMenu => Resources["systemMenu"] as System.Windows.Controls.ContextMenu;

      /// <summary>
      /// Sets up the timers and, in window mode, dragging the window by its body, which is skipped
      /// while marking so clicks can mark cells.
      /// </summary>
      public MainWindow()
      {
         InitializeComponent();
         Title = Properties.Resources.AppName;

         // Draw timer ticks every second; drawTimer_Tick stops it after one round unless a door
         // edit is pending.
         _drawTimer.Interval = new TimeSpan(0,0,1);
         _drawTimer.Tick += drawTimer_Tick;

         // Erase timer fires after four seconds, so a drawn route stays visible for that long.
         _eraseTimer.Interval = new TimeSpan(0, 0, 4);
         _eraseTimer.Tick += eraseTimer_Tick;

         if(App.isWinMode)
         {
            MouseLeftButtonDown += (s, e) =>
            {
               if(!Marking)
                  DragMove();
            };
         }
      }

      //フォーム初期設定
      private void OnMainGridLoaded(object sender, RoutedEventArgs e)
      {
         // SystemDpi is read from the primary screen's horizontal scale and used in GetBackground
         // to convert WPF units to device pixels.
         _Theme.Setup(this, false, true, false);
         SystemDpi = Libs.GetPrimaryScreenScale().DpiScaleX;

         // A frameless window gets WndProc2, which does its own hit-testing so it can be moved and
         // resized. A framed window gets WndProc1, which handles the system menu and background
         // refresh.
         if(App.isWinMode) {
            HwndSource source = HwndSource.FromHwnd(Handle);
            if(App.NoFrame)
               source.AddHook(WndProc2);
            else
               source.AddHook(WndProc1);
         }
         // The background has to be in place before Mazedraw runs, because Animation reads
         // Transparency and the ground brush.
         SetBackground();

         // The first maze is drawn one second later on the dispatcher, so the loaded handler
         // returns before the maze work starts.
         this.Dispatcher.InvokeAsync(async () =>
         {
            await Task.Delay(1000); //遅延
            Mazedraw();
         });
      }

      /// <summary>
      /// Turns a pixel size into maze dimensions and a centring offset. Example with BlockSize 30:
      /// w = 1000 gives (int)(1000 / 60 + 0.5) - 1 = 16 pairs, 33 blocks = 990 px, Offset.X = 5. h
      /// = 700 gives 11 pairs, 23 blocks = 690 px, Offset.Y = 5.
      /// </summary>
      public void UpdateBlock(double w, double h)
      {
         WidthSize = (int)(w / (BlockSize * 2) + 0.5) - 1;
         HeightSize = (int)(h / (BlockSize * 2) + 0.5) - 1;
         Offset.X = (w - (((WidthSize * 2) + 1) * BlockSize)) / 2;
         Offset.Y = (h - (((HeightSize * 2) + 1) * BlockSize)) / 2;
         SizeUpdate = false;
      }

      /// <summary>
      /// Checks whether block size s suits the window. It returns false with a suggested size in
      /// limit either when the maze would be too small or when it would exceed Maze.MaxBlocks; over
      /// is true only in the second case.
      /// </summary>
      public bool CheckSize(int s, out int limit, out bool over)
      {
         limit = 30;
         over = false;
         // Counts cell pairs; both directions need at least 3.
         int w = (int)(Width / (s * 2));
         int h = (int)(Height / (s * 2));
         if((3 <= w) && (3 <= h)) {
            // Block count of the grid for this block size. Example: Width 1000, Height 700, s 30
            // gives w 16, h 11 and c = 32 * 22 = 704.
            int c = (w * 2) * (h * 2);
            if(Maze.MaxBlocks < c) {
               // Suggests the block size at which width * height / size² is about MaxBlocks,
               // rounded up by adding 1.
               limit = (int)Math.Sqrt(Width * Height / Maze.MaxBlocks) + 1;
               over = true;
               return false;
            }
            return true;
         }
         else {
            // Suggests a size that leaves 6 blocks (3 pairs) along the shorter side. Example:
            // Height 700 with s 150 gives h = 2, so the limit becomes 116.
            limit = (int)(Math.Min(Width, Height) / 6d);
            return false;
         }
      }

      /// <summary>
      /// Refreshes a captured background by minimizing the window and restoring it one second
      /// later. WndProc1 reacts to the minimize by calling Capture (800 ms delay) and to the
      /// restore by calling SetTransparent.
      /// </summary>
      private void BackgroundUpdate()
      {
         if(!App.isWinMode) return;
         if(!Transparency) return;
         if(App.NoFrame) return;

         //背景切り替え
         WindowState = WindowState.Minimized;
         this.Dispatcher.InvokeAsync(async () =>
         {
            await Task.Delay(1000); //遅延
            WindowState = WindowState.Normal;
            Activate();
         });
      }

      /// <summary>
      /// Applies the background for the screen under the window, or under the preview parent, and
      /// sets Scale to the window-to-screen ratio along the screen's shorter side.
      /// </summary>
      public void SetBackground()
      {
         //背景取得、切り替え
         nint hwnd = App.isPreview ? App.PreviewWnd.ParentWindow : Handle;
         Rect r = Libs.GetScreen(hwnd);
         myGrid.Background = SetBackground(hwnd);
         // Example: a landscape 1920x1080 screen with a window 540 high gives Scale 0.5; Mazedraw
         // uses Scale only in preview mode.
         if(r.Height < r.Width)
            Scale = Height / r.Height;
         else
            Scale = Width / r.Width;
      }

      /// <summary>
      /// Builds the background brush and sets Transparency, which is true only when the configured
      /// colour is Transparent and either the window is frameless (fully transparent brush) or a
      /// screen image was obtained.
      /// </summary>
      public Brush SetBackground(nint hwnd)
      {
         Transparency = false;
         if(Colors.Transparent == Settings.Default.BackColor) {
            if(App.isWinMode && App.NoFrame) {
               Transparency = true;
               return new SolidColorBrush(Colors.Transparent);
            }
            else {
               ImageBrush b = GetBackground(hwnd);
               if(b != null) {
                  Transparency = true;
                  return b;
               }
            }
         }
         // Reached for any opaque colour, and also when a transparent colour has no captured
         // image; in that case the brush is the transparent colour and Transparency stays false.
         return new SolidColorBrush(Settings.Default.BackColor);
      }

      //ビットマップ化
      private ImageBrush GetBackground(nint hwnd)
      {
         try {
            if(!App.GetScreen(hwnd, out string image))
               return null;

            BitmapImage b = new BitmapImage();
            using FileStream f = File.OpenRead(image);
            b.BeginInit();
            // OnLoad decodes the whole image during EndInit, which is why the file stream can be
            // closed right after.
            b.CacheOption = BitmapCacheOption.OnLoad;
            b.StreamSource = f;
            b.EndInit();
            f.Close();

            double w = 0d, h = 0d;
            Rect rc = Libs.GetScreen(hwnd);
            // In window mode, w and h become the window's client origin as a fraction of the
            // screen. Example: screen at X 0 and 1920 wide, Left 100, SystemDpi 1, left border 8
            // at scale 1 gives x = 108 and w = 0.05625.
            if(App.isWinMode) {
               DpiScale dpi = Libs.GetDpi(hwnd);
               double scale = dpi.DpiScaleX / SystemDpi;
               double x = ((Left * SystemDpi) - rc.X);
               double y = ((Top * SystemDpi) - rc.Y);
               Libs.BorderSize(out int l, out int t, 2);
               x += l * scale;
               double sty = y + (t * scale);
               w = x / rc.Width;
               h = sty / rc.Height;
            }

            // Viewbox size as a fraction of the screen; a 960-wide window on a 1920 screen gives
            // sx = 0.5.
            double sx = this.Width / rc.Width;
            double sy = this.Height / rc.Height;
            ImageBrush r;
            // A preview draws the whole screen image shrunk to the preview window's size instead
            // of cropping it.
            if(App.isPreview) {
               sx = App.PreviewWnd.Width / rc.Width;
               sy = App.PreviewWnd.Height / rc.Height;
               TransformedBitmap tb = new TransformedBitmap();
               tb.BeginInit();
               tb.Source = b;
               tb.Transform = new ScaleTransform(sx, sy);
               tb.EndInit();
               r = new ImageBrush(tb);
            }
            else {
               r = new ImageBrush(b);
               // Viewbox values are fractions of the image, so this crops the screen image to the
               // area behind the window.
               r.Viewbox = new Rect(w, h, sx, sy);
            }
            r.AlignmentX = AlignmentX.Left;
            r.AlignmentY = AlignmentY.Top;
            r.Stretch = Stretch.None;
            return r;
         }
         catch { }
         return null;
      }

      //ビットマップ保存
      private void Capture(int msec=800)
      {
         this.Dispatcher.InvokeAsync(async () => {
            await Task.Delay(msec); //遅延
            App.ScreenImage.CaptureAll(false);
         });
      }

      //非表示になっていたら透過指定で再取得
      private void SetTransparent()
      {
         if(Colors.Transparent == Settings.Default.BackColor) {
            nint hwnd = App.isPreview ? App.PreviewWnd.ParentWindow : Handle;
            ImageBrush b = GetBackground(hwnd);
            if(b != null)
               myGrid.Background = b;
            else
               myGrid.Background = Brushes.Black;
         }
      }

      //窓位置
      protected override void OnSourceInitialized(EventArgs e)
      {
         // Restores the saved window position; if that fails, the window is centred in the work
         // area.
         if(App.isWinMode) {
            //ダブルクリックされないように
            long style = GetWindowLongPtr(Handle, GWL_STYLE);
            // XOR produces a 32-bit mask with every bit set except WS_MAXIMIZEBOX, so AND clears
            // only the maximize box among those bits.
            style &= 0xFFFFFFFF ^ WS_MAXIMIZEBOX;
            SetWindowLongPtr(Handle, GWL_STYLE, (IntPtr)style);

            //アプリの記録
            if(!Win32API.SetWindowPosition(Settings.Default.MainWindow, this)) {
               Rect r = SystemParameters.WorkArea;
               Left = (int)((r.Width - ActualWidth) / 2.0);
               Top = (int)((r.Height - ActualHeight) / 2.0);
            }
         }
         base.OnSourceInitialized(e);
      }

      //窓位置の記憶
      protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
      {
         //アプリの記録
         if (App.isWinMode) {
            // Window position is stored only in window mode, matching OnSourceInitialized, which
            // restores it only in that mode.
            Settings.Default.MainWindow = Win32API.GetWindowPosition(this);
            Settings.Default.SaveSetting();
         }
         base.OnClosing(e);
      }

      #region エイリアス窓
      /// <summary>
      /// These menu handlers post the same WM_SYSCOMMAND requests as the native system menu for
      /// move, size and minimize.
      /// </summary>
      private void Move_Click(object sender, RoutedEventArgs e) =>
         SendMessage(Handle, Win32API.WM_SYSCOMMAND, (IntPtr)Win32API.SC_MOVE, IntPtr.Zero);

      private void Size_Click(object sender, RoutedEventArgs e) =>
         SendMessage(Handle, Win32API.WM_SYSCOMMAND, (IntPtr)Win32API.SC_SIZE, IntPtr.Zero);

      private void Minimum_Click(object sender, RoutedEventArgs e) =>
         SendMessage(Handle, Win32API.WM_SYSCOMMAND, (IntPtr)Win32API.SC_MINIMIZE, IntPtr.Zero);

      private void Config_Click(object sender, RoutedEventArgs e) =>
         ShowConfiguration();

      /// <summary>
      /// Opens the screen-saver preview: with Shift held or App.OutSaver set, through the system's
      /// install dialog via rundll32; otherwise as a modal PreviewSaver. _preview is cleared when
      /// either one ends or when starting fails.
      /// </summary>
      private void Saver_Click(object sender, RoutedEventArgs e)
      {
         //スクリーンセーバープレビュー
         void Exited(object s, EventArgs k) => _preview = false;

         if(_preview)   return;   //二重起動抑制
         _preview = true;

         try {
            string path = App.SaverCopy();   //デバッグ実行時は恐らく失敗

            if(App.OutSaver || (ModifierKeys.Shift == Keyboard.Modifiers)) {
               Process p = new Process();   //破棄すると Exited が来ない
               p.StartInfo.FileName = "rundll32.exe";
               p.StartInfo.Arguments = "desk.cpl,InstallScreenSaver " + path;
               p.Exited += Exited;  //プロセス終了を待たないのでダイアログとして使えない
               p.EnableRaisingEvents = true;
               p.Start();
            }
            else {
               Window s = new PreviewSaver(path, false, true) {
                  Owner = this,
                  WindowStartupLocation = WindowStartupLocation.CenterOwner
               };
               // ShowDialog blocks until the preview closes, so the flag is reset only after that.
               s.ShowDialog();
               Exited(null, EventArgs.Empty);
            }
         }
         catch { _preview = false; }
      }

      private void Version_Click(object sender, RoutedEventArgs e) =>
         App.AboutDlg(Handle);

      private void Close_Click(object sender, RoutedEventArgs e) =>
         Close();

      //メニュー位置特定
      public CustomPopupPlacement[] placePopup(System.Windows.Size popupSize, System.Windows.Size targetSize, Point offset)
      {
         CustomPopupPlacement p = new CustomPopupPlacement(new Point(0, 0), PopupPrimaryAxis.Vertical);
         return new CustomPopupPlacement[] { p };
      }

      //メニューポップアップ
      private void ShowContextMenu()
      {
         // Nothing happens when the resources hold no "systemMenu" entry.
         if(SystemMenu == null)  return;
         SystemMenu.PlacementTarget = this;
         SystemMenu.IsOpen = true;
      }

      #endregion

      #region キー対応
      /// <summary>
      /// Handles global keys in priority order: Alt+Space, Ctrl+E and Ctrl+S come first, then E or
      /// Escape shuts down, and KeyCommand handles the rest. The order matters because Ctrl+E and
      /// Ctrl+S would otherwise reach the plain E and S handlers.
      /// </summary>
      protected override void OnKeyDown(KeyEventArgs e)
      {
         //エイリアス起動
         if((ModifierKeys.Alt == Keyboard.Modifiers) && (e.SystemKey == Key.Space)) {
            // Alt+Space is marked handled even in frameless mode, where no menu opens.
            if(!App.NoFrame)
               ShowContextMenu();
            e.Handled = true;
            return;
         }

         //壁紙終了
         if((ModifierKeys.Control == Keyboard.Modifiers) && (e.Key == Key.E)) {
            App.CloseWall();
            e.Handled = true;
            return;
         }

         //スクリーンセーバー 2重起動の警告が出る
         if((ModifierKeys.Control == Keyboard.Modifiers) && (e.Key == Key.S)) {
            using(Process p = new Process()) {
               p.StartInfo.FileName = Assembly.GetEntryAssembly().Location;
               p.StartInfo.Arguments = "/p65552";  //高位はプレビュー窓ハンドル 最下位は 0x10(bit4) で再起動を指示
               p.Start();
            }
            e.Handled = true;
            return;
         }

         // Reached by E with any modifier other than Ctrl alone, and by Escape with any modifier.
         if((Key.E == e.Key) || (Key.Escape == e.Key)) {
            Application.Current?.Shutdown();     //アプリ終了
            e.Handled = true;
            return;
         }

         //PrintScreen は弾かれる
         if(KeyCommand(e)) {
            e.Handled = true;
            return;
         }

         base.OnKeyDown(e);
      }

      /// <summary>
      /// Runs single-key commands and returns true when the key belongs to one of them, so
      /// OnKeyDown marks it handled. ctrl, shift and ctshift each require that exact modifier set,
      /// so Ctrl+Shift makes only ctshift true.
      /// </summary>
      private bool KeyCommand(KeyEventArgs e)
      {
         bool ctrl = (ModifierKeys.Control == Keyboard.Modifiers);
         bool shift = (ModifierKeys.Shift == Keyboard.Modifiers);
         bool ctshift = ((ModifierKeys.Control | ModifierKeys.Shift) == Keyboard.Modifiers);

         string path = string.Empty;
         int type = 0;

         switch(e.Key) {
            case Key.Space:
            case Key.Left:
            case Key.Up:
            case Key.Right:
            case Key.Down:
               // Arrow keys and Space are reported as handled even when marking is off, in which
               // case they do nothing.
               if(Marking)
                  KeyOpe(e.Key);
               break;
            case Key.T:
               StealthChange();  //背景が明るいとき
               break;
            case Key.Y:
               // Ctrl+Y makes the background opaque, Shift+Y raises its alpha by 4 and a plain Y
               // lowers it by 4.
               Transmittance(ctrl, shift);
               break;
            case Key.R: //復帰処理
               {
                  //再生モードなら通常に戻す
                  if(LoadingMode) {
                     Title = Properties.Resources.AppName;
                     LoadingMode = false;
                  }
                  else {
                     //以前のパターンを表示
                     path = App.MazeTextFile;
                     if(File.Exists(path)) {
                        if(_maze.Load(path)) {
                           // The loaded width is 2 * WidthSize + 1 blocks, so a width of 33 gives
                           // WidthSize 16; the height is derived the same way from MazeSize /
                           // Width rows.
                           WidthSize = (_maze.Width - 1) / 2;
                           HeightSize = ((_maze.MazeSize / _maze.Width) - 1) / 2;
                           LoadingMode = true;
                           CreateMaze();
                           // Returns at once because CreateMaze has already rebuilt the cells; the
                           // Mazedraw below would replace the replay.
                           return true;
                        }
                     }
                  }
                  Mazedraw();    //巻き戻し
               }
               break;
            case Key.C: //設定
               ShowConfiguration();
               break;
            case Key.D:
               if(App.ScreenImage.Override()) {
                  MsgBox.Show(this, Properties.Resources.M_BkDel, Properties.Resources.M_Confi,
                     MessageBoxButton.OK, MessageBoxImage.Asterisk);
               }
               else {
                  MsgBox.Show(this, Properties.Resources.E_BkDel, Properties.Resources.M_Warning,
                     MessageBoxButton.OK, MessageBoxImage.Exclamation);
               }
               break;
            case Key.B:
               // Ctrl+B or Shift+B converts the saved image after a Yes/No question whose answer
               // is passed on; only Ctrl passes the current monitor's name.
               if(ctrl || shift) {
                  string msg = ctrl ? Properties.Resources.M_Screen1 : Properties.Resources.M_Screen2;
                  bool f = (MessageBoxResult.Yes == MsgBox.Show(this,
                           $"{msg}\n{Properties.Resources.M_Screen3}", Properties.Resources.M_Confi,
                           MessageBoxButton.YesNo, MessageBoxImage.Asterisk));

                  string mon = string.Empty;
                  if(ctrl) mon = Libs.GetScreenName(Handle);
                  if(App.ScreenImage.ConvertImage(f, mon))
                     MsgBox.Show(this, Properties.Resources.M_BSave, Properties.Resources.M_Confi,
                        MessageBoxButton.OK, MessageBoxImage.Asterisk);
               }
               else {
                  // A plain B hides the window for two seconds so the screen capture does not
                  // include it, then shows the window again and returns focus to it.
                  Visibility = Visibility.Hidden;
                  this.Dispatcher.InvokeAsync(async () =>{
                     await Task.Delay(2000); //遅延
                     if(App.ScreenImage.CaptureAll(true))
                        MsgBox.Show(this, Properties.Resources.M_BSave, Properties.Resources.M_Confi,
                           MessageBoxButton.OK, MessageBoxImage.Asterisk);
                     else
                        MsgBox.Show(this, Properties.Resources.E_BSave, Properties.Resources.M_Warning,
                           MessageBoxButton.OK, MessageBoxImage.Exclamation);
                     Visibility = Visibility.Visible;
                     Focus();
                  });
               }
               break;
            case Key.M:
               if(WindowState == WindowState.Normal)
                  BackgroundUpdate();
               break;
            case Key.N:
               // Shift+N passes false to Mazedraw's move argument.
               Mazedraw(!shift);
               break;
            case Key.S:
            case Key.Z:
            case Key.X:
               {
                  // S only erases the shown route; Z then animates route 1 and X route 2.
                  RootErase(myGrid);
                  if(Key.S == e.Key) break;
                  Animation(Key.Z == e.Key ? 1 : 2);
               }
               break;
            case Key.A:
               ChangeMode();
               break;
            case Key.G:
            case Key.P:
               {
                  // -1 (no modifier) is outside 0 to 2, so GraphicPrint and SimplePrint then
                  // output all three views.
                  type = -1;
                  if(ctrl) type = 0;
                  if(shift) type = 1;
                  if(ctshift) type = 2;
                  if(Key.G == e.Key)
                     GraphicPrint(type);
                  else
                     SimplePrint(type);
               }
               break;
            case Key.F:
               {
                  type = 0;
                  if(shift) type = 1;
                  if(ctshift) type = 2;
                  Notepad(type);
               }
               break;
            case Key.I:
            case Key.W:
               {
                  // If a path is already set, answering Yes clears it and redraws; answering No
                  // goes on to pick a replacement file.
                  if((Key.I == e.Key) && (0 < Settings.Default.ImagePath.Length)) {
                     if(MessageBoxResult.Yes == MsgBox.Show(this, Properties.Resources.M_Route, Properties.Resources.M_Confi,
                        MessageBoxButton.YesNo, MessageBoxImage.Question)) {
                        Settings.Default.ImagePath = string.Empty;
                        Mazedraw();
                        break;
                     }
                  }
                  if((Key.W == e.Key) && (0 < Settings.Default.WallPath.Length)) {
                     if(MessageBoxResult.Yes == MsgBox.Show(this, Properties.Resources.M_Wall, Properties.Resources.M_Confi,
                        MessageBoxButton.YesNo, MessageBoxImage.Question)) {
                        Settings.Default.WallPath = string.Empty;
                        Mazedraw();
                        break;
                     }
                  }
                  try {
                     OpenFileDialog d = new OpenFileDialog() {
                        InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                        Filter = "All Image Files |*.jpg;*.jpeg;*.gif;*.bmp;*.png" +
                        "|JPEG Files ( *.jpg;*.jpeg )|*.jpg;*.jpeg|GIF Files ( *.gif )|*.gif" +
                        "|BMP Files ( *.bmp )|*.bmp|PNG Files ( *.png )|*.png",
                        Title = Properties.Resources.M_ImSel
                     };

                     // A cancelled dialog leaves the setting unchanged and skips the redraw.
                     if(false == d.ShowDialog(this))
                        break;

                     path = d.FileName;
                     //これで画像の読み込みチェックをして上げる
                     ImageBrush imageBrush = new ImageBrush()
                     { ImageSource = new BitmapImage(new Uri(path)) };
                     if(Key.I == e.Key)
                        Settings.Default.ImagePath = path;
                     else
                        Settings.Default.WallPath = path;
                  }
                  catch(Exception) {
                     // The message is shown only when a file was chosen; in any case the setting
                     // is cleared.
                     if(!string.IsNullOrEmpty(path)) {
                        MsgBox.Show(this, Properties.Resources.E_FLoad + $"\n\n{path}",
                           Properties.Resources.M_Warning, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                     }
                     if(Key.I == e.Key)
                        Settings.Default.ImagePath = string.Empty;
                     else
                        Settings.Default.WallPath = string.Empty;
                  }
                  Mazedraw();  //再描画
               }
               break;
            default:
               return false;
         }
         return true;
      }

      /// <summary>
      /// Reapplies the background and rebuilds the maze only when the settings dialog returns true.
      /// </summary>
      private void ShowConfiguration() //設定ダイアログ
      {
         SettingDlg d = new SettingDlg() { Owner = this };
         if(false == d.ShowDialog()) return;
         SetBackground();
         Mazedraw();    //リセット
      }

      //モード切り替え　アニメーション中対応
      public void ChangeMode()
      {
         if(OpacityMode) {
            OpacityMode = false;
            Marking = true;
         }

         // The running storyboard is stopped and dropped so its Completed handler cannot act on
         // the new mode.
         if(_story != null) {
            _story.Stop();
            _story.Children.Clear();
            _story = null;
         }

         Marking = !Marking;
         Animation();
         MarkState();   //-->中でカーソル位置を取るので、描画後
      }

      /// <summary>
      /// In frameless window mode, switches between a fully transparent background and a
      /// half-transparent one: silver when a transparent background is in use, otherwise the
      /// configured colour at alpha 128.
      /// </summary>
      private void StealthChange()
      {
         //+キー押下で背景の透明度を下げていく (原則透明状態から) 隙間クリックで復帰か、T-Key
         if(App.isWinMode && App.NoFrame) {
            if(!isInvisible)
               myGrid.Background = new SolidColorBrush(Colors.Transparent);
            else {
               if(Transparency) {
                  myGrid.Background = new SolidColorBrush(Color.FromArgb(128, 165, 165, 165));    //silver
               }
               else
                  myGrid.Background = new SolidColorBrush(Color.FromArgb(128,
                     Settings.Default.BackColor.R, Settings.Default.BackColor.G, Settings.Default.BackColor.B));
            }
         }
      }

      /// <summary>
      /// In frameless window mode, adjusts the background alpha and saves it to the settings. It
      /// only changes a colour whose alpha is at least 8, so a fully transparent colour is left
      /// alone.
      /// </summary>
      private void Transmittance(bool off, bool down)
      {
         if(App.isWinMode && App.NoFrame) {
            //+キー押下で背景の透明度を下げていく (原則透明状態から) 隙間クリックで復帰か、T-Key
            if(Transparency && !isInvisible)
               myGrid.Background = new SolidColorBrush(Colors.Transparent);
            else {
               Color c = Settings.Default.BackColor;
               int a = c.A;
               if(8 <= a) {
                  if(off)
                     c.A = 255;
                  else {
                     a = down ? a + 4 : a - 4;
                     // Keeps alpha within 8 to 255; for example 252 + 4 becomes 255 and 8 - 4
                     // becomes 8.
                     c.A = (byte)((255 < a) ? 255 : ((a < 8) ? 8 : a));
                  }
                  OpacityMode = true;
                  myGrid.Background = new SolidColorBrush(c);
                  Settings.Default.BackColor = c;
               }
            }
         }
      }
      #endregion

      //透明化に伴う壁紙描画API
      private IntPtr WndProc1(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
      {
         Win32API.SystemMenu(() => ShowContextMenu(), msg, wParam, ref handled);
         if(_Theme.CheckTheme(this, msg, lParam, false))
            handled = true;

         #region 壁紙モード対応
         if(Transparency) {
            // 5 is WM_SIZE, and wParam tells the new state as the case comments show.
            if(5 == msg) {
               switch((int)wParam) {
                  case 2:     //最大化
                     break;
                  case 0:     //通常状態
                     SetTransparent();
                     break;
                  case 1:     //最小化
                     Capture();  //色見が悪い
                     break;
               }
            }

            //移動・サイズ変更終了時の対応
            if(msg == WM_EXITSIZEMOVE) {
               SetTransparent();
            }
         }
         #endregion

         return IntPtr.Zero;
      }

      //透明化に伴うウィンドウ移動API
      private IntPtr WndProc2(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
      {
         if(_Theme.CheckTheme(this, msg, lParam, false))
            handled = true;

         //無効ならシステム処理にする
         if(isInvisible)
            return IntPtr.Zero;

         //末端はWPF非対応なので手動する
         if(WM_NCHITTEST != msg)
            return IntPtr.Zero;

         handled = true;  //WM_NCHITTEST以外はWindowProcが始まる直前に終了する
         // lParam carries screen coordinates as signed 16-bit x (low word) and y (high word); the
         // short casts keep negative values on monitors left of or above the primary one.
         Point lParamPoint = new Point((short)(int)lParam, (short)((long)lParam >> 16));
         Point pt = this.PointFromScreen(lParamPoint);
         double sizingBorder = SystemParameters.ResizeFrameHorizontalBorderHeight;
         double widthborder = SystemParameters.ResizeFrameVerticalBorderWidth;
         double captionHeight = SystemParameters.CaptionHeight;

         // Corners are tested before edges so a point in a corner resizes diagonally rather than
         // along one side.
         if(new Rect(0, 0, widthborder, sizingBorder).Contains(pt))
            return new IntPtr((int)Win32Define.HitTest.HTTOPLEFT);
         if(new Rect(this.Width - widthborder, 0, widthborder, sizingBorder).Contains(pt))
            return new IntPtr((int)Win32Define.HitTest.HTTOPRIGHT);
         if(new Rect(0, this.Height - sizingBorder, widthborder, sizingBorder).Contains(pt))
            return new IntPtr((int)Win32Define.HitTest.HTBOTTOMLEFT);
         if(new Rect(this.Width - widthborder, this.Height - sizingBorder, widthborder, sizingBorder).Contains(pt))
            return new IntPtr((int)Win32Define.HitTest.HTBOTTOMRIGHT);

         if(new Rect(0, 0, this.Width, widthborder).Contains(pt)) return new IntPtr((int)Win32Define.HitTest.HTTOP);
         if(new Rect(0, 0, widthborder, this.Height).Contains(pt)) return new IntPtr((int)Win32Define.HitTest.HTLEFT);
         if(new Rect(this.Width - widthborder, 0, widthborder, this.Height).Contains(pt)) return new IntPtr((int)Win32Define.HitTest.HTRIGHT);
         if(new Rect(0, this.Height - sizingBorder, this.Width, sizingBorder).Contains(pt)) return new IntPtr((int)Win32Define.HitTest.HTBOTTOM);
         // The caption strip is tested after the edges, so the top border still resizes while the
         // area below it moves the window.
         if(new Rect(0, 0, this.Width, captionHeight).Contains(pt)) return new IntPtr((int)Win32Define.HitTest.HTCAPTION);
         return new IntPtr((int)Win32Define.HitTest.HTCLIENT);
      }

      /// <summary>
      /// Requests a rebuild after a resize in window mode, except during replay, where CreateMaze
      /// itself resizes the window and must not trigger a rebuild.
      /// </summary>
      private void OnMainGridSizeChanged(object sender, SizeChangedEventArgs e)
      {
         if(App.isWinMode)
            SizeUpdate = !LoadingMode;
      }

      //必要ブロックサイズ算出
      public void Mazedraw(bool move=true)
      {
         Marking = false;
         BlockSize = Settings.Default.BlockSize;            //ブロックは最初のみ更新
         MaxChange = Settings.Default.MaxChange;      //変更頻度の初期値

         //作成サイズの拡大率を算出 ルートの色と地面色反映
         if(!CheckSize(BlockSize, out int s, out bool over))
            BlockSize = Settings.Default.BlockSize = s;

         if(App.isPreview) {
            // Preview block size scales with the preview; for example Scale 0.1 gives 4, which is
            // raised to the minimum of 10.
            BlockSize = (int)(40 * Scale);
            if(BlockSize < 10)
               BlockSize = 10;
         }

         // Before the first layout the grid's actual size is 0, so the window size is used
         // instead.
         double w = (myGrid.ActualWidth == 0) ? Width : myGrid.ActualWidth;
         double h = (myGrid.ActualHeight == 0) ? Height : myGrid.ActualHeight;
         UpdateBlock(w, h);
         // Ground cells use the configured background colour with alpha forced to 8.
         Color c = Settings.Default.BackColor; c.A = 8;

         minRootColor = new SolidColorBrush(Settings.Default.minRootColor);
         maxRootColor = new SolidColorBrush(Settings.Default.maxRootColor);
         backColor = new SolidColorBrush(c);
         wallColor = new SolidColorBrush(Settings.Default.wallColor);

         //作成区画の不透明度除去をかねて、経路探索をバックスレッドに回す
         this.Dispatcher.InvokeAsync(async () =>
         {
            await Task.Delay(500); //遅延
            CreateMaze(move);
         });
      }

      //アニメーション用
      public void CreateMaze(bool move = true)
      {
         // Both timers are stopped and the cells cleared so no pending tick or cell from the
         // previous maze survives.
         _drawTimer.Stop();
         _eraseTimer.Stop();
         myGrid.Children.Clear();
         MarkPath = (1, 0);

         Pattern = 0;         //再描画はここから
         _doorEdit = TimeSpan.Zero;

         //変更が反映されていないだけかも
         RectControl.UpdateImage();

         string func = string.Empty;
         if(LoadingMode) {
            Libs.BorderSize(out int l, out int t, 2);     //枠サイズ
            // Window size for a replay. Example: WidthSize 16, BlockSize 30 and left border 8 give
            // (int)(16.5 * 60) + 8 = 998, and a window width of 1028 after adding one block.
            int w = (int)((WidthSize + 0.5) * BlockSize * 2) + l;
            int h = (int)((HeightSize + 0.5) * BlockSize * 2) + t;
            this.Width = (w + BlockSize);
            this.Height = (h + BlockSize);

            Offset.X = (myGrid.ActualWidth - (((WidthSize * 2) + 1) * BlockSize)) / 2;
            Offset.Y = (myGrid.ActualHeight - (((HeightSize * 2) + 1) * BlockSize)) / 2;

            func = " (Replay)";
         }
         else
            _maze.Create(WidthSize, HeightSize, move);

         // The title shows the maze's width and row count; the row count is MazeSize / Width.
         Title = $"{Properties.Resources.AppName} {_maze.Width}x{_maze.MazeSize / _maze.Width}{func}";
         _maze.Analysis();
         // Cells are created in row-major order: index i is at column i % Width and row i / Width.
         for(int i=0;i<_maze.MazeSize;i++)
            addRect(myGrid, i % _maze.Width, i / _maze.Width);

         Animation();
      }

      /// <summary>
      /// Builds the cell at (x, y) with a packed type value. Bits 0 to 3 hold the MazeRoot value,
      /// bits 4 to 7 the shortest-route value and bits 8 to 11 the longest-route value; RootCheck
      /// and the drawing code read these fields.
      /// </summary>
      private void addRect(Grid grid, int x, int y)
      {
         uint a = _maze.MazeRoot[x, y];		//ルートフラグ取得
         uint m = _maze.MinRoot(x, y);
         uint d = _maze.MaxRoot(x, y);
         // Cells with value 2 or 3 on the outer border get a value from 4 to 7 in bits 4 to 7, so
         // route 1 includes them.
         if((2 == a) || (3 == a)) {
            int w = _maze.Width - 1;
            int h = (_maze.MazeSize / _maze.Width) - 1;
            if(x == 0) a |= 0x40;   //左端
            if(w == x) a |= 0x50;   //右端
            if(y == 0) a |= 0x60;   //上端
            if(h == y) a |= 0x70;   //下端
         }
         // At a position where isTermPos is true, p replaces the MinRoot and MaxRoot values in
         // both route fields.
         if(_maze.isTermPos(x, y, out uint p)) { //行き止まり判定
            // Route values of 3 or less are not stored.
            if(3 < m) a |= (p << 4);
            if(3 < d) a |= (p << 8);
         }
         else {
            if(3 < m) a |= m << 4;
            if(3 < d) a |= d << 8;
         }

         RectControl r = new RectControl(x, y, BlockSize, a);
         // Cell events feed back into this window: marking moves MarkPath, dragging moves the
         // window, a click switches modes, and a door click may move the entrance or exit.
         r.EventMark += (s, e) => MarkPath = e.MarkPos;
         r.DragMove += (s, e) => DragMove();
         r.ClickEntr += (s, e) => ChangeMode();
         r.ChangeDoor += RectControl_ChangeDoor;
         if((0x0f & a) == 0) r.FillColor = backColor;
         if((0x0f & a) == 1) r.SetWall(wallColor);
         // Cells start hidden; the animation or drawRoot makes them visible.
         r.Visibility = Visibility.Hidden;
         grid.Children.Add(r);
      }

      /// <summary>
      /// Two-click door editing. The first valid click moves the entrance, redraws without
      /// analysing, and starts the exit countdown. The next valid click sets the exit unless it is
      /// within one cell of the entrance in the same row or column, then re-analyses and resets
      /// Pattern.
      /// </summary>
      private void RectControl_ChangeDoor(object sender, MarkEventArgs e)
      {
         //迷路内クリックで出入り口の変更_デフォルトは入り口 時間制限、
         int x = e.MarkPos.Item1;
         int y = e.MarkPos.Item2;
         if(!WalldoorCheck(x, y)) return;

         // Timers and the storyboard are stopped so an earlier round cannot redraw over the edited
         // maze.
         _drawTimer.Stop();
         _eraseTimer.Stop();
         if(_story != null) {
            _story.Stop();
            _story.Children.Clear();
            _story = null;
         }

         if(TimeSpan.Zero == _doorEdit) {
            myGrid.Children.Clear();
            _maze.EntrUpdate((x, y));

            for(int i=0;i<_maze.MazeSize;i++)   //アニメーションなし
               addRect(myGrid, i % _maze.Width, i / _maze.Width);
            Animation();

            // While _doorEdit is non-zero, drawTimer_Tick counts it down and refills it to 15 s
            // each time it drops below 5 s, so the prompt repeats until the exit is chosen or the
            // maze is rebuilt.
            _doorEdit = new TimeSpan(0, 0, 10);
            MsgPopup(Properties.Resources.T_ExitDoor, 5000);
         }
         else {
            if(((x == _maze.EntrPos.Item1) && (Math.Abs(y - _maze.EntrPos.Item2) < 2))
               || ((y == _maze.EntrPos.Item2) && (Math.Abs(x - _maze.EntrPos.Item1) < 2))) {
               MsgPopup(Properties.Resources.E_NearEntr);
               return;
            }

            _doorEdit = TimeSpan.Zero;
            myGrid.Children.Clear();
            Pattern = 0;
            _maze.ExitUpdate((x, y));
            _maze.Analysis();
            for(int i = 0; i < _maze.MazeSize; i++)   //アニメーションなし
               addRect(myGrid, i % _maze.Width, i / _maze.Width);

            Animation();
         }
      }

      public void MsgPopup(string msg, int time = 2000) =>
         MsgBox.PopupTip(this, msg, PlacementMode.Center, time);

      /// <summary>
      /// Accepts only outer-wall cells that are not corners and whose inward neighbour has MazeRoot
      /// value 0. Example: (0, 5) is checked through (1, 5).
      /// </summary>
      private bool WalldoorCheck(int x, int y)
      {
         int w = _maze.Width - 1;
         int h = (_maze.MazeSize / _maze.Width) - 1;

         if((x != 0) && (w != x) && (y != 0) && (h != y)) {
            MsgPopup(Properties.Resources.E_OuterWall);
            return false;
         }
         if(((x == 0) && (y == 0)) || ((w == x) && (y == 0)) || ((x == 0) && (h == y)) || ((w == x) && (h == y))) {
            MsgPopup(Properties.Resources.E_Cannot);
            return false;
         }
         // Moves the position one step inward from whichever border it lies on.
         if(x == 0) x++; if(w == x) x--; if(y == 0) y++; if(h == y) y--;
         if(_maze.MazeRoot[x, y] != 0) {
            MsgPopup(Properties.Resources.E_Cannot);
            return false;
         }
         return true;
      }

      /// <summary>
      /// Maps a type from 1 to 33 to an easing: each group of three selects one of eleven easing
      /// classes, and the position within the group selects EaseIn, EaseOut or EaseInOut. Example:
      /// 14 gives ElasticEase with EaseOut; values outside 1 to 33 give CubicEase with EaseIn.
      /// </summary>
      private EasingFunctionBase EasingType(int type)
      {
         //定義タイプ
         EasingFunctionBase e;
         switch(type) {
            case 1:
            case 2:
            case 3:
               e = new BackEase();
               break;
            case 4:
            case 5:
            case 6:
               e = new CircleEase();
               break;
            case 7:
            case 8:
            case 9:
               e = new CubicEase();
               break;
            case 10:
            case 11:
            case 12:
               e = new BounceEase();
               break;
            case 13:
            case 14:
            case 15:
               e = new ElasticEase();
               break;
            case 16:
            case 17:
            case 18:
               e = new ExponentialEase();
               break;
            case 19:
            case 20:
            case 21:
               e = new PowerEase();
               break;
            case 22:
            case 23:
            case 24:
               e = new QuadraticEase();
               break;
            case 25:
            case 26:
            case 27:
               e = new QuarticEase();
               break;
            case 28:
            case 29:
            case 30:
               e = new QuinticEase();
               break;
            case 31:
            case 32:
            case 33:
               e = new SineEase();
               break;
            default:
               e = new CubicEase();
               break;
         }

         switch(type) {
            case 1:
            case 4:
            case 7:
            case 10:
            case 13:
            case 16:
            case 19:
            case 22:
            case 25:
            case 28:
            case 31:
               e.EasingMode = EasingMode.EaseIn;
               break;
            case 2:
            case 5:
            case 8:
            case 11:
            case 14:
            case 17:
            case 20:
            case 23:
            case 26:
            case 29:
            case 32:
               e.EasingMode = EasingMode.EaseOut;
               break;
            case 3:
            case 6:
            case 9:
            case 12:
            case 15:
            case 18:
            case 21:
            case 24:
            case 27:
            case 30:
            case 33:
               e.EasingMode = EasingMode.EaseInOut;
               break;
            default:
               e.EasingMode = EasingMode.EaseIn;
               break;
         }

         return e;
      }

      //Animation
      public void Animation(int way = 0)
      {
         Random r = new Random(Environment.TickCount);
         int easing = Settings.Default.Easing;
         // An Easing setting of 0 picks a random type from 1 to 33, since the upper bound of Next
         // is exclusive.
         if(0 == easing)
            easing = r.Next(1, 34);
         if(0 < way && Pattern <= 4) {
            AnimationWay(way, easing);
            return;
         }

         Storyboard st = _story = new Storyboard();

         // Target colour for ground cells in the whole-maze animation: white with a transparent
         // background, otherwise the inverse of the ground colour at alpha 128.
         Color backgroundColor = Colors.White;
         if(!Transparency) {
            Color c = (backColor as SolidColorBrush).Color;
            backgroundColor = Color.FromArgb(
               128, (byte)(c.R ^ 255), (byte)(c.G ^ 255), (byte)(c.B ^ 255));
         }

         // Random start points fall within the maze's pixel extent: BlockSize times the column
         // count by BlockSize times the row count.
         int xm = BlockSize * _maze.Width;
         int ym = (BlockSize * _maze.MazeSize) / _maze.Width;
         foreach(object child in myGrid.Children) {
            if(child is RectControl rect && RootCheck(rect.Type, way)) {
               if((0x0f & rect.Type) == 0)
                  rect.FillColor = backColor;
               if(1 == way)
                  rect.FillColor = minRootColor;
               else if(2 == way)
                  rect.FillColor = maxRootColor;

               if(0 < way) {
                  if( Pattern < MaxPattern)
                     rect.SetImage(way, true);
                  else
                     rect.Stroke(true);
               }

               rect.Visibility = Visibility.Visible;
               int x = r.Next(xm);
               int y = r.Next(ym);

               // FillBehavior.Stop returns Margin to its base value when the animation ends, so
               // AnimateTo_Completed calls drawRoot to set the final positions.
               ThicknessAnimation c = new ThicknessAnimation {
                  From = new Thickness(x, y, 0, 0),	//0より自然に出現する?
                  To = new Thickness(Offset.X + (BlockSize * rect.X), Offset.Y + (BlockSize * rect.Y), 0, 0),
                  AccelerationRatio = .2,
                  EasingFunction = EasingType(easing),
                  FillBehavior = FillBehavior.Stop,
                  DecelerationRatio = .8,
                  BeginTime = TimeSpan.FromMilliseconds(400),
                  Duration = new Duration(TimeSpan.FromMilliseconds(1800))
               };

               Storyboard.SetTarget(c, rect);
               Storyboard.SetTargetProperty(c, new PropertyPath(MarginProperty));
               st.Children.Add(c);

               if(0 < way || (0x000f & rect.Type) != 0)
                  rect.AnimateOpacity(2000);
               else
                  rect.AnimateColor(backgroundColor, 1000);
            }
         }

         st.Completed += AnimateTo_Completed;
         // The storyboard is started as controllable so ChangeMode and RectControl_ChangeDoor can
         // stop it through _story.
         st.Begin(this, true);  //-->初期化にて描画
         RootType = way;
      }

      /// <summary>
      /// Finishes an animation round. It drops the storyboard; then, while marking, it erases the
      /// routes, otherwise it places the cells for RootType and starts the four-second erase timer
      /// that continues the cycle.
      /// </summary>
      private void AnimateTo_Completed(object sender, EventArgs e)
      {
         //別タイマーでタイミングをずらすとかできそう
         if(_story != null) {
            _story.Completed -= AnimateTo_Completed;
            _story.Children.Clear();
            _story = null;
         }

         if(Marking)
            RootErase(myGrid);
         else {
            drawRoot(myGrid, RootType);
            _eraseTimer.Start();
         }
      }

      /// <summary>
      /// Swaps in a hand cursor while marking and restores the saved cursor afterwards. It also
      /// starts or stops the rotation of the first cell whose value is 2.
      /// </summary>
      public void MarkState()
      {
         if(Marking) {
            BackCursor = myGrid.Cursor;
            myGrid.Cursor = Cursors.Hand;
         }
         else
            myGrid.Cursor = BackCursor;

         foreach(object child in myGrid.Children) {
            if(child is RectControl control && (0x0002 == (control.Type & 0x000f))) {
               control.AnimateRotate(Marking);
               break;
            }
         }
      }

      //特定ルートのアニメーション
      private void AnimationWay(int way, int easing)
      {
         List<RectControl> tmp = new List<RectControl>();
         foreach(object child in myGrid.Children) {
            if(child is RectControl rect && RootCheck(rect.Type, way)) {
               tmp.Add(rect);
            }
         }
         List<RectControl> root = new List<RectControl>();
         if(!SortPath(tmp, root)) return;

         // Rounds 0 to 2 use the fixed-duration chain; later rounds use the chain whose durations
         // grow.
         if(Pattern <= 2)
            ChainAnimationS(root, way, easing);    //短い区間
         else
            ChainAnimationL(root, way, easing);    //長い区間
      }

      /// <summary>
      /// Each cell flies from the previous cell's position to its own, starting at the entrance.
      /// Start and duration both grow by 100 ms per cell; for example the third cell starts at 600
      /// ms and runs for 600 ms.
      /// </summary>
      private void ChainAnimationL(List<RectControl> root, int way, int easing)
      {
         //最短・最長の経路です。ここから順に繋がっていきます
         (int, int) beginPosition = _maze.EntrPos;

         Storyboard st = _story = new Storyboard();
         int d = 0;
         foreach(RectControl c in root) {
            // Cells are parked off-grid at -BlockSize until their animation begins.
            c.Margin = new Thickness(-BlockSize, -BlockSize, 0, 0);
            c.Visibility = Visibility.Visible;
            c.FillColor = (1 == way) ? minRootColor : maxRootColor;
            c.SetImage(way, true);

            ThicknessAnimation t = new ThicknessAnimation {
               From = new Thickness(Offset.X + (BlockSize * beginPosition.Item1),
                     Offset.Y + (BlockSize * beginPosition.Item2), 0, 0),
               To = new Thickness(Offset.X + (BlockSize * c.X),
                     Offset.Y + (BlockSize * c.Y), 0, 0),
               AccelerationRatio = .2,
               EasingFunction = EasingType(easing),   //easing
               FillBehavior = FillBehavior.Stop,
               DecelerationRatio = .8,
               BeginTime = TimeSpan.FromMilliseconds(400 + d),
               Duration = new Duration(TimeSpan.FromMilliseconds(400 + d))
            };
            Storyboard.SetTarget(t, c);
            Storyboard.SetTargetProperty(t, new PropertyPath(MarginProperty));
            st.Children.Add(t);

            (beginPosition.Item1, beginPosition.Item2) = (c.X, c.Y);
            d += 100;
         }

         st.Completed += AnimateTo_Completed;
         st.Begin();
         RootType = way;
      }

      /// <summary>
      /// Same chain as ChainAnimationL, but each step lasts a fixed 400 ms, so the route unrolls at
      /// a steady pace.
      /// </summary>
      private void ChainAnimationS(List<RectControl> root, int way, int easing)
      {
         (int, int) beginPosition = _maze.EntrPos;

         Storyboard st = _story = new Storyboard();
         int d = 0;
         foreach(RectControl c in root) {
            c.Margin = new Thickness(-BlockSize, -BlockSize, 0, 0);
            c.Visibility = Visibility.Visible;
            c.FillColor = (1 == way) ? minRootColor : maxRootColor;
            c.SetImage(way, true);

            ThicknessAnimation t = new ThicknessAnimation {
               From = new Thickness(Offset.X + (BlockSize * beginPosition.Item1),
                     Offset.Y + (BlockSize * beginPosition.Item2), 0, 0),
               To = new Thickness(Offset.X + (BlockSize * c.X),
                     Offset.Y + (BlockSize * c.Y), 0, 0),
               AccelerationRatio = .2,
               EasingFunction = EasingType(easing),   //easing
               FillBehavior = FillBehavior.Stop,
               DecelerationRatio = .8,
               BeginTime = TimeSpan.FromMilliseconds(400 + d),
               Duration = new Duration(TimeSpan.FromMilliseconds(400))
            };
            Storyboard.SetTarget(t, c);
            Storyboard.SetTargetProperty(t, new PropertyPath(MarginProperty));
            st.Children.Add(t);

            (beginPosition.Item1, beginPosition.Item2) = (c.X, c.Y);
            d += 100;
         }

         st.Completed += AnimateTo_Completed;
         st.Begin();
         RootType = way;
      }

      /// <summary>
      /// Orders the route cells into a walk from the entrance by repeatedly taking the neighbour
      /// below, above, right or left, in that order, that is still in tmp. It clears root and
      /// returns false when no neighbour remains while cells are left over.
      /// </summary>
      private bool SortPath(List<RectControl> tmp, List<RectControl> root)
      {
         //入り口から順に繋がるように並び替え
         (int x, int y) = _maze.EntrPos;
         (int s, int t) next = (0,0);
         while(0 < tmp.Count) {
            next = (x, y + 1);
            if(Search(tmp, next, root)) {
               (x, y) = next;
               continue;
            }
            next = (x, y - 1);
            if(Search(tmp, next, root)) {
               (x, y) = next;
               continue;
            }
            next = (x + 1, y);
            if(Search(tmp, next, root)) {
               (x, y) = next;
               continue;
            }
            next = (x - 1, y);
            if(Search(tmp, next, root)) {
               (x, y) = next;
               continue;
            }
            root.Clear();
            return false;
         }
         return true;
      }

      /// <summary>
      /// Moves the cell at s from tmp to root. Returning right after Remove keeps the foreach from
      /// continuing over the changed list.
      /// </summary>
      private bool Search(List<RectControl> tmp, (int, int) s, List<RectControl> root)
      {
         foreach(RectControl c in tmp) {
            if((s.Item1 == c.X) && (s.Item2 == c.Y)) {
               root.Add(c);
               tmp.Remove(c);
               return true;
            }
         }
         return false;
      }

      //アニメーションの消去 背景色以外
      public void RootErase(Grid grid)
      {
         foreach(object child in grid.Children) {
            if(child is RectControl r) {
               if((0x1000 & r.Type) != 0)
                  r.Reset();

               if((0x0f & r.Type) == 0) {
                  r.Stroke(false);
                  r.FillColor = backColor;     //地面色
                  r.Visibility = Visibility.Visible;
                  r.Margin = new Thickness(Offset.X + (BlockSize * r.X), Offset.Y + (BlockSize * r.Y), 0, 0);
               }
            }
         }
      }

      /// <summary>
      /// One-shot: after the route has been shown for four seconds it erases the route and hands
      /// over to the draw timer, unless marking has started.
      /// </summary>
      private void eraseTimer_Tick(object sender, EventArgs e)
      {
         _eraseTimer.Stop();
         if(!Marking) {
            RootErase(myGrid);
            _drawTimer.Start();
         }
      }

      //drawTimerの通知間隔で描画色を変えていく
      private void drawTimer_Tick(object sender, EventArgs e)
      {
         if(TimeSpan.Zero != _doorEdit) {
            _doorEdit -= new TimeSpan(0, 0, 1);
            if(_doorEdit < new TimeSpan(0, 0, 5)) {
               _doorEdit = new TimeSpan(0, 0, 15);
               MsgPopup(Properties.Resources.T_ExitDoor, time: 2000);
            }
            return;
         }

         Pattern++;
         // The timer is stopped so that only one round runs; AnimateTo_Completed and the erase
         // timer restart it.
         _drawTimer.Stop();

         if((MaxChange < Pattern) || SizeUpdate) {
            Mazedraw();
            return;
         }

         // From the whole maze the next route is 1, then the routes alternate: after 1 comes 2,
         // after 2 comes 1.
         int nextType = (RootType == 0) ? 1 : ((1 == RootType) ? 2 : 1);
         Animation(nextType);
      }

      /// <summary>
      /// Decides whether a cell belongs to route root. For 0, the mask keeps bits 0 to 11 and
      /// accepts only values 0 to 3, so cells carrying any route value are excluded. For 1 or 2,
      /// only bits 4 to 7 or bits 8 to 11 are kept and must hold 4 to 7.
      /// </summary>
      private bool RootCheck(uint type, int root)
      {
         uint val = (uint)((0 == root) ? 0x0fff : ((1 == root) ? 0x00f0 : 0x0f00));
         switch(type & val)
         {
            case 0x0000:
            case 0x0001:
            case 0x0002:
            case 0x0003:
               return (0 == root);
            case 0x0040:
            case 0x0050:
            case 0x0060:
            case 0x0070:
               return (1 == root);   //最短扇形区画
            case 0x0400:
            case 0x0500:
            case 0x0600:
            case 0x0700:
               return (2 == root);   //最長扇形区画
         }
         return false;
      }

      /// <summary>
      /// Places every cell of route way at its final position with its route colour, using the
      /// image before round MaxPattern and the outline from then on, without animation.
      /// </summary>
      private void drawRoot(Grid grid, int way=0)
      {
         foreach(object child in grid.Children) {
            if(child is RectControl r && RootCheck(r.Type, way)) {
               if((0x0f & r.Type) == 0)
                  r.FillColor = backColor;
               if(1 == way)
                  r.FillColor = minRootColor;
               else if(2 == way)
                  r.FillColor = maxRootColor;

               if(0 < way) {
                  if(Pattern < MaxPattern)
                     r.SetImage(way, true);
                  else
                     r.Stroke(true);
               }

               r.Visibility = Visibility.Visible;
               r.Margin = new Thickness(Offset.X + (BlockSize * r.X), Offset.Y + (BlockSize * r.Y), 0, 0);
            }
         }
      }

      //区画の選択 今の位置からさらにマーキング
      public void KeyOpe(Key k)
      {
         bool r = k == Key.Space;

         (int, int) s = MarkPath;
         if(k == Key.Up)     s.Item2--;
         if(k == Key.Down)   s.Item2++;
         if(k == Key.Left)   s.Item1--;
         if(k == Key.Right)  s.Item1++;

         foreach(object child in myGrid.Children) {
            if(child is RectControl r2 && s.Item1 == r2.X && s.Item2 == r2.Y) {
               if((0x000f & r2.Type) == 0)     //壁は除く
                  r2.setMark(!r);
               MarkPath = s;

               // PointToScreen returns device pixels, which SetCursorPos expects, so the cursor
               // lands on the centre of the cell.
               Point p = this.PointToScreen(new Point(
                  Offset.X + (BlockSize * s.Item1) + (BlockSize / 2),
                  Offset.Y + (BlockSize * s.Item2) + (BlockSize / 2)));
               SetCursorPos((int)p.X, (int)p.Y);
               break;
            }
         }
      }

      /// <summary>
      /// Renders printable images by building a copy of the cells in a temporary window at the same
      /// place and size. The window is shown so the copy gets a layout, then each view is captured
      /// and the window closed. Modes 0 to 2 print one view; any other value prints all three.
      /// </summary>
      public void GraphicPrint(int mode)
      {
         if(PrintPreview.isPrint) return;

         Window w = new Window() {
            Left = Left,
            Top = Top,
            Width = Width,
            Height = Height
         };
         Grid rootGrid = new Grid() { Background = Brushes.Transparent };
         w.Content = rootGrid;

         for(int i=0;i<_maze.MazeSize;i++)
            addRect(rootGrid, i % _maze.Width, i / _maze.Width);
         // Pattern is reset so drawRoot uses route images rather than outlines in the printout.
         Pattern = 0;     //再描画はここから
         drawRoot(rootGrid);
         w.Show();

         //ルート描画
         List<(string, Image)> list = new List<(string, Image)>();
         if((0 == mode) || (1 == mode) || (2 == mode)) {
            PrintPreView(rootGrid, mode, list);
         }
         else {
            for(int i = 0; i < 3; i++)
               PrintPreView(rootGrid, i, list);
         }
         w.Close();

         PrintPreview pp = new PrintPreview(list, new Size(myGrid.ActualWidth, myGrid.ActualHeight));
         pp.ShowDialog();
      }

      /// <summary>
      /// Prints the maze as text lists from MazeList, either one view for modes 0 to 2 or all three
      /// views otherwise.
      /// </summary>
      public void SimplePrint(int mode)
      {
         if(PrintPreview.isPrint) return;

         List<List<string>> list = new List<List<string>>();
         if((0 == mode) || (1 == mode) || (2 == mode))
            list.Add(_maze.MazeList(mode));
         else
            for(int i = 0; i < 3; i++)
               list.Add(_maze.MazeList(i));

         PrintPreview pp = new PrintPreview(list, new Size(myGrid.ActualWidth, myGrid.ActualHeight), _maze.Width);
         pp.ShowDialog();
      }

      /// <summary>
      /// Runs a nested dispatcher loop until a Background-priority callback clears the frame, so
      /// pending higher-priority work such as layout and rendering is processed first.
      /// </summary>
      private void DoEvents()
      {
         DispatcherFrame df = new DispatcherFrame();
         DispatcherOperationCallback cb = delegate (object obj)
         {
            ((DispatcherFrame)obj).Continue = false;
            return null;
         };
         Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, cb, df);
         Dispatcher.PushFrame(df);
      }

      /// <summary>
      /// Adds one captioned bitmap of the grid to list. Mode 0 is the bare maze; modes 1 and 2
      /// redraw the matching route first. The caption formats the width and size, plus DisMin or
      /// DisMax for the route views.
      /// </summary>
      private void PrintPreView(Grid grid, int mode, List<(string, Image)> list)
      {
         string item = string.Empty;
         if(mode == 0) item = string.Format(Properties.Resources.A_Total, _maze.Width, _maze.MazeSize);
         if(1 == mode) item = string.Format(Properties.Resources.A_Total2, _maze.Width, _maze.MazeSize, _maze.DisMin);
         if(2 == mode) item = string.Format(Properties.Resources.A_Total3, _maze.Width, _maze.MazeSize, _maze.DisMax);

         if((1 == mode) || (2 == mode)) {
            RootErase(grid);
            drawRoot(grid, mode);
         }
         // Layout of the redrawn cells must be processed before rendering, or the bitmap would
         // miss the changes.
         DoEvents();

         // The bitmap uses 96 dpi so its pixel size matches the grid's size in WPF units.
         RenderTargetBitmap rtb = new RenderTargetBitmap((int)grid.ActualWidth, (int)grid.ActualHeight, 96, 96, PixelFormats.Pbgra32);
         rtb.Render(grid);

         Image image = new Image() { Source = rtb };
         list.Add((item, image));
      }

      public void Notepad(int mode)
      {
         _maze.Notepad(this, mode);
      }
   }
}
