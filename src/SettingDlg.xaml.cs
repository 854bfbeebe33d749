using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ControlLibrary;
using Mazeblock.Properties;

namespace Mazeblock
{
    /// <summary>
    /// 設定ダイアログ
    /// </summary>
    public partial class SettingDlg : Window
    {
        public SettingDlg()
        {
            InitializeComponent();

            var s = Settings.Default;
            blockBox.Text = s.BlockSize.ToString();
            loopBox.Text = s.MaxChange.ToString();

            //0 はランダム、1..33 は MainWindow.EasingType の並び (関数 x In/Out/InOut)
            easingBox.Items.Add(nameof(Random));
            foreach (Type type in new[] { typeof(BackEase), typeof(CircleEase), typeof(CubicEase),
                typeof(BounceEase), typeof(ElasticEase), typeof(ExponentialEase), typeof(PowerEase),
                typeof(QuadraticEase), typeof(QuarticEase), typeof(QuinticEase), typeof(SineEase) })
            {
                foreach (EasingMode mode in new[] { EasingMode.EaseIn, EasingMode.EaseOut, EasingMode.EaseInOut })
                {
                    easingBox.Items.Add($"{type.Name} {mode.ToString().Substring(4)}");
                }
            }
            easingBox.SelectedIndex = s.Easing;

            //一覧にない色 (Y キーで透明度を変えた背景色など) は選ばれないまま残す
            backBox.SelectedItem = FindColor(s.BackColor);
            wallBox.SelectedItem = FindColor(s.wallColor);
            shortBox.SelectedItem = FindColor(s.minRootColor);
            longBox.SelectedItem = FindColor(s.maxRootColor);
            frameBox.IsChecked = s.FrameBox;
        }

        private static ColorData FindColor(Color color)
        {
            return App.ColorList.Find(c => c.Color == color);
        }
        private static Color GetColor(ComboBox box, Color color)
        {
            return (box.SelectedItem is ColorData data) ? data.Color : color;
        }

        private void Warning(string text)
        {
            MsgBox.Show(this, text, Properties.Resources.M_Warning, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        //枠なしは次回起動から
        private void Frame_Click(object sender, RoutedEventArgs e)
        {
            if (frameBox.IsChecked != Settings.Default.FrameBox)
            {
                MsgBox.Show(this, Properties.Resources.M_Frame, Properties.Resources.M_Confi,
                    MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(blockBox.Text, out int size))
            {
                Warning(Properties.Resources.M_BSize);
                return;
            }
            if (!int.TryParse(loopBox.Text, out int loop))
            {
                Warning(Properties.Resources.M_Loop);
                return;
            }
            //ブロックサイズはメインウィンドウの大きさで確かめる (/c では持ち主がない)
            if (Owner is MainWindow main && !main.CheckSize(size, out int limit, out bool over))
            {
                Warning(string.Format(over ? Properties.Resources.E_Many : Properties.Resources.E_Block, limit));
                return;
            }

            var s = Settings.Default;
            s.BlockSize = size;
            s.MaxChange = loop;
            if (0 <= easingBox.SelectedIndex)
            {
                s.Easing = easingBox.SelectedIndex;
            }
            s.BackColor = GetColor(backBox, s.BackColor);
            s.wallColor = GetColor(wallBox, s.wallColor);
            s.minRootColor = GetColor(shortBox, s.minRootColor);
            s.maxRootColor = GetColor(longBox, s.maxRootColor);
            s.FrameBox = (true == frameBox.IsChecked);
            s.SaveSetting();
            DialogResult = true;
        }
    }
}
