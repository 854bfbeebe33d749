using System;
using System.Windows;

namespace Mazeblock
{
    /// <summary>
    /// Slide.xaml の相互作用ロジック
    /// </summary>
    public partial class Slide : Window
    {
        /// <summary>
        /// ウィンドウのハンドル
        /// </summary>
        private nint Handle { get { return new System.Windows.Interop.WindowInteropHelper(this).Handle; } }
    }
}
