using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Mazeblock
{
    /// <summary>
    /// 迷路の1区画
    /// </summary>
    public class RectControl : UserControl
    {
        //  壁の画像と、[1] 最短・[2] 最長ルートの画像 (UpdateImage で読み込む)
        private static ImageBrush _wallBrush;
        private static ImageSource[] _routeImage = new ImageSource[3];

        private Rectangle _rect = new();
        private Brush _fill = Brushes.Transparent;
        private Brush _image;
        private bool _stroke;

        public static bool Marking { get; set; }     //  マーキングモード

        public int X { get; private set; }
        public int Y { get; private set; }
        //  bit 0-3 区画 (0 地面, 1 壁, 2 入口, 3 出口), 4-7 最短・8-11 最長ルートの向き, 0x1000 マーク中
        public uint Type { get; private set; }

        public event EventHandler<MarkEventArgs> EventMark;
        public event EventHandler ClickEntr;
        public event EventHandler<MarkEventArgs> ChangeDoor;
        public event EventHandler DragMove;

        public RectControl(int x, int y, int size, uint type)
        {
            X = x;
            Y = y;
            Type = type;
            Width = Height = size;
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Top;
            RenderTransformOrigin = new Point(0.5, 0.5);
            RenderTransform = new RotateTransform();
            _rect.StrokeThickness = Math.Max(1, size / 10);
            Content = _rect;
            Update();

            if (App.isWinMode)
            {
                if ((0x0f & type) == 2) { ToolTip = Properties.Resources.M_Entr; }
                if ((0x0f & type) == 3) { ToolTip = Properties.Resources.M_Exit; }
            }
        }

        public Brush FillColor
        {
            get => _fill;
            set
            {
                _fill = value;
                _image = null;      //  色の指定で画像は消える
                Update();
            }
        }

        public void SetWall(Brush brs)
        {
            FillColor = _wallBrush ?? brs;
        }

        public void SetImage(int way, bool show)
        {
            _image = null;
            if (show && _routeImage[way] != null)
            {
                //  way 1 は bit 4-7、way 2 は bit 8-11
                double angle = ((Type >> (way * 4)) & 0x0f) switch
                {
                    5 => 180,   //  左
                    6 => 90,    //  下
                    7 => -90,   //  上
                    _ => 0      //  右 (描いた向き)
                };
                _image = new ImageBrush(_routeImage[way])
                {
                    RelativeTransform = new RotateTransform(angle, 0.5, 0.5)
                };
            }
            Update();
        }

        public void Stroke(bool on)
        {
            _stroke = on;
            Update();
        }

        public void setMark(bool on)
        {
            Type = on ? (Type | 0x1000) : (Type & ~0x1000u);
            Update();
        }

        public void Reset()
        {
            setMark(false);
        }

        //  表示の優先: マーク > 画像 > 枠線 > 塗り
        private void Update()
        {
            _rect.Stroke = _stroke ? _fill : null;
            if ((Type & 0x1000) != 0)
            {
                _rect.Fill = new SolidColorBrush(Properties.Settings.Default.minRootColor);
            }
            else if (_image != null)
            {
                _rect.Fill = _image;
            }
            else if (_stroke)
            {
                _rect.Fill = Brushes.Transparent;
            }
            else
            {
                _rect.Fill = _fill;
            }
        }

        public void AnimateOpacity(int ms)
        {
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(ms)));
        }

        public void AnimateColor(Color from, int ms)
        {
            //  共有・凍結されたブラシは動かせないので、自分用のブラシにする
            Color to = ((SolidColorBrush)FillColor).Color;
            SolidColorBrush brs = new(from);
            FillColor = brs;
            brs.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(from, to, TimeSpan.FromMilliseconds(ms)));
        }

        public void AnimateRotate(bool on)
        {
            DoubleAnimation rotate = null;
            if (on)
            {
                rotate = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(2))
                {
                    RepeatBehavior = RepeatBehavior.Forever
                };
            }
            RenderTransform.BeginAnimation(RotateTransform.AngleProperty, rotate);
        }

        //  マウスはウィンドウモードのみ (スクリーンセーバーではウィンドウが終了する)
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (!App.isWinMode)
            {
                return;
            }
            if ((0x0f & Type) == 2)
            {
                e.Handled = true;
                ClickEntr?.Invoke(this, EventArgs.Empty);
                return;
            }
            //  マーキング中以外はウィンドウ自身が移動する
            if (!Marking)
            {
                return;
            }
            e.Handled = true;
            if ((0x0f & Type) == 0)
            {
                setMark((Type & 0x1000) == 0);
                EventMark?.Invoke(this, new MarkEventArgs(X, Y));
            }
            else
            {
                DragMove?.Invoke(this, EventArgs.Empty);
            }
        }

        //  右クリックで出入り口の変更
        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonDown(e);
            if (!App.isWinMode)
            {
                return;
            }
            e.Handled = true;
            ChangeDoor?.Invoke(this, new MarkEventArgs(X, Y));
        }

        public static bool ImageSave(Canvas canvas, string path)
        {
            try
            {
                Size size = new(canvas.Width, canvas.Height);
                canvas.Measure(size);
                canvas.Arrange(new Rect(size));
                RenderTargetBitmap rtb = new((int)size.Width, (int)size.Height, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(canvas);

                PngBitmapEncoder png = new();
                png.Frames.Add(BitmapFrame.Create(rtb));
                using (FileStream f = File.Create(path))
                {
                    png.Save(f);
                }
                return true;
            }
            catch
            {
            }
            return false;
        }

        public static void UpdateImage()
        {
            Properties.Settings s = Properties.Settings.Default;
            PacmanImage.Create(new SolidColorBrush(s.minRootColor), 1);
            PacmanImage.Create(new SolidColorBrush(s.maxRootColor), 2);
            Rockwall.Create(new SolidColorBrush(s.wallColor));

            //  指定画像が読めなければ描いた画像
            ImageSource wall = LoadImage(s.WallPath) ?? LoadImage(App.RockwallPath);
            _wallBrush = null;
            if (wall != null)
            {
                _wallBrush = new ImageBrush(wall);
                _wallBrush.Freeze();
            }
            ImageSource image = LoadImage(s.ImagePath);
            _routeImage[1] = image ?? LoadImage(App.PacmanPath(1));
            _routeImage[2] = image ?? LoadImage(App.PacmanPath(2));
        }

        //  ファイルをロックしない読み込み
        private static ImageSource LoadImage(string path)
        {
            try
            {
                BitmapImage b = new();
                using (FileStream f = File.OpenRead(path))
                {
                    b.BeginInit();
                    b.CacheOption = BitmapCacheOption.OnLoad;
                    b.StreamSource = f;
                    b.EndInit();
                }
                b.Freeze();
                return b;
            }
            catch
            {
            }
            return null;
        }
    }
}
