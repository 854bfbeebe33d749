/*
 * Extends the document viewer so its print command either prints at once to the default printer
 * or, with Ctrl held, opens the print dialog. Both paths build a PrintTicket from PageOrient and
 * PageSize and raise EventCreate with it before the FixedDocument is written. The dialog path also
 * stores the chosen orientation and size and persists them through SaveSetting; LoadSetting
 * restores them from the application settings.
 */
using ControlLibrary;
using System;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Xps;

namespace Mazeblock
{
    public class MyDocumentViewer : DocumentViewer
    {
        //  印刷前イベント
        public delegate void EventPrintHandler(object sender, PrintTicket ticket);
        /// <summary>
        /// Raised just before each print, with the ticket that will be used.
        /// </summary>
        public event EventPrintHandler? EventCreate;
        public PageOrientation PageOrient { get; private set; }     //  印刷の向き
        public PageMediaSize PageSize { get; private set; } //  印刷の大きさ
        /// <summary>
        /// Stops a second dialog from opening while one is already shown.
        /// </summary>
        private bool _settingDlg;                   //  プリンタの設定画面の表示中かどうか

        public MyDocumentViewer()
        {
            //  デフォルトは縦のA4サイズを印刷
            PageOrient = PageOrientation.Portrait; 
            PageSize = new PageMediaSize(PageMediaSizeName.ISOA4);
        }
        protected override void OnPrintCommand()
        {

            if (Keyboard.Modifiers == ModifierKeys.Control)
            {   //　プリンタの設定
                if (_settingDlg) { return; }

                _settingDlg = true;
                Window parent = Window.GetWindow(this)!;   //  親のウインドウ
                // Dropping Topmost keeps the dialog from being hidden behind the window. It is
                // then given back its earlier value.
                bool topmost = parent.Topmost;
                parent.Topmost = false;
                PrintDlg();             //  「印刷の設定画面」を開く
                parent.Topmost = topmost;
                _settingDlg = false;
                return;
            }
            else
            {   //  コントロールキーを押さず印刷するとその時点で印刷する
                try
                {
                    // Any failure here, including having no default printer, shows the same error
                    // box.
                    PrintQueue queue = LocalPrintServer.GetDefaultPrintQueue(); //規定のプリンタキューを取得
                    XpsDocumentWriter xw = PrintQueue.CreateXpsDocumentWriter(queue);
                    PrintTicket ticket = queue.DefaultPrintTicket;
                    ticket.PageOrientation = PageOrient;
                    ticket.PageMediaSize = PageSize;
                    EventCreate?.Invoke(this, ticket);  //  印刷前のイベント
                    xw.Write(Document as FixedDocument, ticket);         //  既定のプリンタで印刷
                }
                catch (Exception)
                {
                    _ = MsgBox.Show(Window.GetWindow(this)!, Properties.Resources.E_Print, Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
        }
        //　印刷プレビューブラウザで印刷ボタンを押された時の動作です。「印刷の設定画面」を示します。設定画面で全ページ・指定ページが印刷されます。
        private void PrintDlg()
        {
            PrintDialog pd = new()
            {
                PageRangeSelection = PageRangeSelection.AllPages,
                UserPageRangeEnabled = true
            };
            try
            {
                pd.PrintTicket.PageOrientation = PageOrient;
                pd.PrintTicket.PageMediaSize = PageSize;
                // Cancel or closing the dialog (false or null) returns without saving or printing.
                if (!pd.ShowDialog() ?? true) { return; }
                //  設定した印刷の設定情報
                PrintTicket ticket = pd.PrintTicket;
                // The dialog's choices replace the stored ones and are saved before printing.
                PageOrient = (PageOrientation)ticket.PageOrientation;
                PageSize = ticket.PageMediaSize!;
                SaveSetting();
                EventCreate?.Invoke(this, ticket);  //  印刷前のイベント

                if (PageRangeSelection.UserPages == pd.PageRangeSelection)  //  ページ指定あり？
                {
                    //　コントロール特定できる場合だけページ指定を含めて印刷する
                    int max = (Document as FixedDocument)!.Pages.Count;
                    // Only the upper page bound is checked against the page count; e.g. with 3
                    // pages, a range of 2 to 5 shows the warning and prints nothing.
                    if (max < pd.PageRange.PageTo)
                    {
                        _ = MsgBox.Show(Window.GetWindow(this)!, string.Format(Properties.Resources.E_Page, max), Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // DocPaginator is given the viewer's paginator and the chosen range.
                    pd.PrintDocument(new DocPaginator(this.Document.DocumentPaginator, pd.PageRange), Properties.Resources.AppName);
                }
                else
                {   //　選択したプリンタで全ページを印刷する
                    // All pages go to the queue chosen in the dialog, with its ticket.
                    System.Printing.PrintQueue.CreateXpsDocumentWriter(pd.PrintQueue).Write(Document as FixedDocument, ticket);
                }
            }
            catch (System.Exception)    //  例外処理
            {
                _ = MsgBox.Show(Window.GetWindow(this)!, Properties.Resources.E_Print, Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        //　印刷設定を読み込む
        public void LoadSetting()
        {
            // 1 means landscape; any other stored value, including the 2 that SaveSetting writes,
            // means portrait.
            if (1 == Properties.Settings.Default.PageOrient)
            {
                PageOrient = PageOrientation.Landscape;
            }
            else
            {
                PageOrient = PageOrientation.Portrait;
            }
            // Built from the stored width and height only, so the media size name is not kept.
            PageSize = new PageMediaSize(Properties.Settings.Default.PageSize.Width, Properties.Settings.Default.PageSize.Height);
        }
        //　印刷設定を保存する
        public void SaveSetting()
        {
            if (PageOrient == PageOrientation.Landscape)
            {
                Properties.Settings.Default.PageOrient = 1;
            }
            else
            {
                Properties.Settings.Default.PageOrient = 2;
            }
            // Width and Height must both be set, since .Value throws InvalidOperationException
            // when either is null.
            Properties.Settings.Default.PageSize = new Size(PageSize.Width!.Value, PageSize.Height!.Value);
        }
    }
}
