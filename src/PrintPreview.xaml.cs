/*
 * Shows a print preview for a list of text pages or a list of titled images, building one fixed
 * page per list entry and handing the document to the dview viewer. The area-only constructor runs
 * first for both public constructors; it sets up the window, registers PrintData on dview's
 * EventCreate, and flips the print-dialog registry preference. The chained constructor then stores
 * the page list. On Loaded, a ticket from the default printer is shaped by dview's orientation and
 * size and passed to PrintData. PrintData picks Simple or Graphic from whichever list is non-null.
 */
using ControlLibrary;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Xps;
using Mazeblock.Properties;

namespace Mazeblock
{
    /// <summary>
    /// プリンターのプレビュー
    /// </summary>
    public partial class PrintPreview : Window
    {
        /// <summary>
        /// 印刷プレビュー表示中
        /// </summary>
        public static bool isPrint { get; private set; }

        /// <summary>
        /// レガシー印刷ダイアログに切り替えたか
        /// </summary>
        private bool _Legacy = false;
        /// <summary>
        /// Set by the text-page constructor. Each inner list is one printed page and each string is
        /// one line on it. When non-null, PrintData chooses the text layout over the image layout.
        /// </summary>
        private List<List<String>> TextPages;
        /// <summary>
        /// Set by the image constructor. Each pair is a page title and an Image whose Source is
        /// redrawn on that page.
        /// </summary>
        private List<(string, Image)> ImagePages;
        /// <summary>
        /// Width of the source drawing. Paper narrower than this (minus 80) scales the output down,
        /// and Simple also sizes its font from it.
        /// </summary>
        private Size Drawarea;
        /// <summary>
        /// Number of character cells across a text line. Simple divides by it to get the font size.
        /// </summary>
        private int Xblock;
        private ColorTheme _Theme = new ColorTheme();
        /// <summary>
        /// ウィンドウのハンドル
        /// </summary>
        private nint Handle { get { return new WindowInteropHelper(this).Handle; } }

        public PrintPreview(Size area)
        {
            Drawarea = area;

            //ウィンドウ初期化
            InitializeComponent();
            this.Loaded += PrintPreview_Loaded;
            Title = Properties.Resources.AppName;
            //ドラッグ移動
            MouseLeftButtonDown += (s, e) => DragMove();
            //スタイル初期化
            SourceInitialized += (s, e) =>
            {
                // Reads the window style value, clears the bit the comment names, and writes it
                // back before the window is shown. The saved position is then restored from
                // settings.
                long style = Win32API.GetWindowLongPtr(Handle, -16);
                //最小化ボタン無効
                style &= ~0x00020000u;
                Win32API.SetWindowLongPtr(Handle, -16, (IntPtr)style);
                Win32API.SetWindowPosition(Settings.Default.PrintvwDlg, this, true, false);
            };
            // Saves the window position and clears isPrint. It sets the registry preference back
            // only if this window turned it on.
            Closing += (s, e) =>
            {
                //クローズ位置記録
                Settings.Default.PrintvwDlg = Win32API.GetWindowPosition(this, "");
                isPrint = false;
                if (_Legacy)
                    ChangeLegacy(false);
            };
            // Set before the derived constructor assigns TextPages or ImagePages. It is cleared
            // only in Closing.
            isPrint = true;

            // Lets dview rebuild the pages with a new ticket, after which PrintData replaces
            // dview.Document.
            dview.EventCreate += PrintData;
            dview.LoadSetting();
            // True only when this call changed the value from 0 to 1. Closing uses it to undo only
            // a change this window made.
            _Legacy = ChangeLegacy(true);
        }
        /// <summary>
        /// The pages are built later in Loaded, so the list assigned here after the chained
        /// constructor is already set when PrintData runs.
        /// </summary>
        public PrintPreview(List<List<String>> list, Size area, int block) : this(area)
        {
            TextPages = list;
            Xblock = block;
        }
        public PrintPreview(List<(string, Image)> list, Size area) : this(area)
        {
            ImagePages = list;
        }

        private void PrintPreview_Loaded(object sender, RoutedEventArgs e)
        {
            //タイトルバーテーマ
            _Theme.Setup(this, false, true, true);

            //右クリック
            HwndSource source = HwndSource.FromHwnd(Handle);
            source.AddHook(WndProc);

            // Any failure here, for example when no default print queue can be obtained, closes
            // the preview without showing pages.
            try
            {
                //デフォルトプリンタのプリントチケット取得
                PrintQueue printQueue = LocalPrintServer.GetDefaultPrintQueue();
                XpsDocumentWriter writer = PrintQueue.CreateXpsDocumentWriter(printQueue);
                PrintTicket ticket = printQueue.DefaultPrintTicket;
                ticket.PageOrientation = dview.PageOrient;
                ticket.PageMediaSize = dview.PageSize;
                // Builds the initial pages using the printer's default ticket, overridden by the
                // orientation and media size dview holds.
                PrintData(this, ticket);
            }
            catch
            {
                this.Close();
                return;
            }
        }

        /// <summary>
        /// 印刷ページの生成
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="ticket"></param>
        private void PrintData(object sender, PrintTicket ticket)
        {
            // Media size is given portrait-style. For landscape, the ticket is given a swapped
            // size and width and height are exchanged, so an 800 by 1100 sheet is laid out as 1100
            // wide and 800 high.
            double width = ticket.PageMediaSize.Width.Value;
            double height = ticket.PageMediaSize.Height.Value;
            if (PageOrientation.Landscape == ticket.PageOrientation.GetValueOrDefault())
            {
                ticket.PageMediaSize = new PageMediaSize(height, width);
                (width, height) = (height, width);
            }
            // Text pages take priority. If neither list is set, dview keeps its current document.
            if (TextPages != null)
            {
                Simple(new Size(width, height));
            }
            else if (ImagePages != null)
            {
                Graphic(new Size(width, height));
            }
        }
        /// <summary>
        /// 簡易データ表示
        /// </summary>
        /// <param name="paper">表示サイズ</param>
        private void Simple(Size paper)
        {
            //ベースページの作成
            FixedDocument doc = new FixedDocument();
            double scale;
            {
                double area = paper.Width - 80;
                // The usable width is the paper width minus 80. For example, 816 wide paper gives
                // 736; against a 920 wide drawing, scale is 736 / 920 = 0.8. A drawing narrower
                // than 736 keeps a scale of 1.0.
                scale = area < Drawarea.Width ? area / Drawarea.Width : 1.0;
            }
            FontFamily fontfamily = new FontFamily("ＭＳ ゴシック");
            // Fits Xblock cells across the drawing width with 1.2 width per cell, then applies the
            // scale. With a width of 920, Xblock 20 and scale 0.8, this gives 920 / 24 × 0.8 ≈
            // 30.7.
            double fsize = Drawarea.Width / (Xblock * 1.2) * scale;
            //ページごとのデータ
            foreach (List<String> textPage in TextPages)
            {
                //データのページを作る
                FixedPage page = new FixedPage();
                Size size = new Size(paper.Width - 80, paper.Height - 30);
                page.Measure(Drawarea);                                 //マージン
                page.Arrange(new Rect(15, 15, size.Width, size.Height)); //サイズ
                page.UpdateLayout();
                page.Width = paper.Width;
                page.Height = paper.Height;
                Canvas canvas = new Canvas();
                // Every page starts its lines at (80, 80), and each line moves down by exactly one
                // font size.
                double x = 80;
                double y = 80;
                //データを並べてレイアウト
                foreach (String part in textPage)
                {
                    TextBlock text = new TextBlock();
                    text.FontFamily = fontfamily;
                    text.FontSize = fsize;
                    // Splits the line into coloured runs by character rather than setting Text.
                    lineConvert(text.Inlines, part);
                    Canvas.SetTop(text, y);
                    Canvas.SetLeft(text, x);
                    canvas.Children.Add(text);
                    y += fsize;
                }
                page.Children.Add(canvas);
                PageContent pc = new PageContent();
                pc.Child = page;

                //印刷用のページに差し込む
                doc.Pages.Add(pc);
            }

            this.dview.Document = doc;
        }
        /// <summary>
        /// 画像データ表示
        /// </summary>
        /// <param name="paper">表示サイズ</param>
        private void Graphic(Size paper)
        {
            FixedDocument doc = new FixedDocument();
            foreach (var imagePage in ImagePages)
            {
                double scale;
                {
                    double area = paper.Width - 80;
                    // Same scale rule as Simple, recomputed for each page from the same paper and
                    // Drawarea.
                    scale = area < Drawarea.Width ? area / Drawarea.Width : 1.0;
                }
                Canvas canvas = new Canvas();
                // Title is drawn at (30, 20) at 24 points. The image sits below it at y = 60.
                TextBlock text = new TextBlock
                {
                    Name = "Title",
                    FontFamily = new FontFamily("ＭＳ ゴシック"),
                    FontSize = 24,
                    Text = imagePage.Item1,
                };
                Canvas.SetTop(text, 20);
                Canvas.SetLeft(text, 30);
                // A new Image sharing the Source is created rather than adding the passed Image,
                // since a WPF element can have only one parent.
                Image image = new Image
                {
                    Source = imagePage.Item2.Source,
                };
                // Scale is applied first and the translation second, so the image is shrunk about
                // its top-left corner and then moved by an unscaled (30, 60).
                TransformGroup transform = new TransformGroup();
                transform.Children.Add(new ScaleTransform(scale, scale));
                transform.Children.Add(new TranslateTransform(30, 60));
                image.RenderTransform = transform;
                canvas.Children.Add(text);
                canvas.Children.Add(image);

                //印刷用のページを作る
                FixedPage page = new FixedPage();
                Size size = new Size(paper.Width - 80, paper.Height - 30);
                page.Measure(Drawarea);                                 //マージン
                page.Arrange(new Rect(15, 15, size.Width, size.Height)); //サイズ
                page.UpdateLayout();
                page.Width = paper.Width;
                page.Height = paper.Height;
                page.Children.Add(canvas);
                PageContent pc = new PageContent();
                pc.Child = page;

                //印刷用のページに差し込む
                doc.Pages.Add(pc);
            }

            this.dview.Document = doc;
        }

        /// <summary>
        /// システムメッセージの横取り
        /// </summary>
        /// <param name="hwnd"></param>
        /// <param name="msg"></param>
        /// <param name="wParam"></param>
        /// <param name="lParam"></param>
        /// <param name="handled"></param>
        /// <returns></returns>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            //右クリック
            Win32API.SystemMenu(ShowContextMenu, msg, wParam, ref handled);
            //タイトルバーテーマ
            if (_Theme.CheckTheme(this, msg, lParam, true))
                handled = true;
            // Returning zero here. Handled is set to true only by the system-menu helper or when
            // the theme check reports the message as consumed.
            return IntPtr.Zero;
        }

        //ウィンドウ操作 (WM_SYSCOMMAND)
        private void Restores_Click(object sender, RoutedEventArgs e) { Win32API.SendMessage(Handle, Win32API.WM_SYSCOMMAND, (IntPtr)0xF120, IntPtr.Zero); }
        private void Move_Click(object sender, RoutedEventArgs e) { Win32API.SendMessage(Handle, Win32API.WM_SYSCOMMAND, (IntPtr)Win32API.SC_MOVE, IntPtr.Zero); }
        private void Size_Click(object sender, RoutedEventArgs e) { Win32API.SendMessage(Handle, Win32API.WM_SYSCOMMAND, (IntPtr)Win32API.SC_SIZE, IntPtr.Zero); }
        private void Maximum_Click(object sender, RoutedEventArgs e) { Win32API.SendMessage(Handle, Win32API.WM_SYSCOMMAND, (IntPtr)0xF030, IntPtr.Zero); }
        private void Version_Click(object sender, RoutedEventArgs e) { App.AboutDlg(Handle); }
        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }

        //コンテキストメニューを表示する位置
        public CustomPopupPlacement[] placePopup(Size popupSize, Size targetSize, Point offset)
        {
            // Opens the popup at the target's top-left corner with a vertical primary axis,
            // whatever sizes are passed.
            CustomPopupPlacement placement = new CustomPopupPlacement(new Point(0, 0), PopupPrimaryAxis.Vertical);
            return new CustomPopupPlacement[] { placement };
        }
        /// <summary>
        /// 右クリックメニュー表示
        /// </summary>
        private void ShowContextMenu()
        {
            // Resolves the "systemMenu" resource on each call, so a missing resource just skips
            // showing the menu.
            if (this.SystemMenu is null)
                return;    // prevent crash if the menu is empty, like with WindowStyle=None

            this.SystemMenu.PlacementTarget = this;
            // Assumes the first four items are MenuItems. Item 0 is enabled only when maximized,
            // and items 1 to 3 only when not maximized.
            bool Allow = (WindowState.Maximized == WindowState);
            (SystemMenu.Items[0] as MenuItem).IsEnabled = Allow;
            (SystemMenu.Items[1] as MenuItem).IsEnabled = !Allow;
            (SystemMenu.Items[2] as MenuItem).IsEnabled = !Allow;
            (SystemMenu.Items[3] as MenuItem).IsEnabled = !Allow;
            SystemMenu.IsOpen = true;
        }
        /// <summary>
        /// 右クリックメニュー登録
        /// </summary>
        private ContextMenu SystemMenu { get { return this.Resources["systemMenu"] as ContextMenu; } }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Modifiers are compared for equality, so Alt+Space and the Control shortcuts fire
            // only with no other modifier held.
            if (Keyboard.Modifiers == ModifierKeys.Alt && e.SystemKey == Key.Space)
            {
                ShowContextMenu();
                e.Handled = true;
                return;
            }
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                switch (e.Key)
                {
                    case Key.P:
                        dview.Print();
                        break;

                    case Key.Add:
                        dview.IncreaseZoom();
                        break;

                    case Key.Subtract:
                        dview.DecreaseZoom();
                        break;

                    case Key.D1:
                    case Key.NumPad1:
                        dview.Zoom = 100.0;
                        break;

                    case Key.D2:
                    case Key.NumPad2:
                        dview.FitToWidth();
                        break;

                    case Key.D3:
                    case Key.NumPad3:
                        dview.FitToHeight();
                        break;

                    case Key.D4:
                    case Key.NumPad4:
                        dview.FitToMaxPagesAcross();
                        break;

                    default:
                        break;
                }
                // Every Control key press is marked handled here, including unlisted keys, so none
                // of them reaches the base handler.
                e.Handled = true;
                return;
            }

            base.OnKeyDown(e);
        }

        /// <summary>
        /// Walks the line one UTF-16 unit at a time and adds one Run per unit. Arrows are drawn
        /// red, ○ becomes a green ●, ☆ becomes a gold ★, and any other character is added
        /// unchanged.
        /// </summary>
        private void lineConvert(InlineCollection inline, string line)
        {
            for (int i = 0; i < line.Length; i++)
            {
                string unitMark = line.Substring(i, 1);
                switch (unitMark)
                {
                    case "→":
                    case "←":
                    case "↓":
                    case "↑":
                        {
                            Run run = new Run(unitMark);
                            run.Foreground = Brushes.Red;
                            inline.Add(run);
                            break;
                        }

                    case "○":
                        {
                            Run run = new Run("●");
                            run.Foreground = Brushes.Green;
                            inline.Add(run);
                            break;
                        }

                    case "☆":
                        {
                            Run run = new Run("★");
                            run.Foreground = Brushes.Gold;
                            inline.Add(run);
                            break;
                        }

                    default:
                        {
                            inline.Add(new Run(unitMark));
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// 印刷ダイアログのレガシー設定を一時変更する
        /// </summary>
        public bool ChangeLegacy(bool legacy = true)
        {
            try
            {
                // On builds below this number the preference is left alone and false is returned.
                if (Environment.OSVersion.Version.Build < 22621)
                    return false;
                // CreateSubKey opens the per-user key, or creates it if it is absent.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Print\UnifiedPrintDialog"))
                {
                    if (key == null)
                    {
                        return false;
                    }

                    // A missing value is read as 0. A value that isn't an int throws, which the
                    // catch turns into false.
                    int currentValue = (int)key.GetValue("PreferLegacyPrintDialog", 0);

                    if (legacy)
                    {
                        if (currentValue == 0)
                        {
                            key.SetValue("PreferLegacyPrintDialog", 1, RegistryValueKind.DWord);
                            return true;
                        }
                    }
                    else
                    {
                        // Restoring writes 0 only when the value is still 1, and it still returns
                        // false.
                        if (currentValue == 1)
                            key.SetValue("PreferLegacyPrintDialog", 0, RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception)
            {
            }
            // Reached for every path except a successful 0 to 1 change, including exceptions,
            // which are swallowed.
            return false;
        }
    }
}
