namespace Mazeblock
{
    /// <summary>
    /// イベント引数クラス
    /// </summary>
    public class MarkEventArgs
    {
        private (int x, int y) _mark = (0, 0);

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="x">設定値X</param>
        /// <param name="y">設定値Y</param>
        public MarkEventArgs(int x, int y)
        {
            _mark = (x, y);
        }
        public (int x, int y) MarkPos
        {
            get
            {
                return _mark;
            }
        }
    }
}
