/*
 * Generates a grid maze by growing a wall from each interior pillar, puts an entrance and exit on
 * the outer wall, and runs an exhaustive backtracking search to record the shortest and longest
 * routes. _pMaze holds 0 for passage, 1 for wall, 2 for entrance and 3 for exit. While the search
 * runs, codes 4 to 7 mark each cell on the current path with the direction of the step into it.
 * Create or Load must run first to set the grid, _Width and _MazeSize. Analysis then fills the
 * route maps that MinRoot, MaxRoot and MazeList read. Save and Notepad write MazeList output as
 * Shift_JIS text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Diagnostics;
using ControlLibrary;

namespace Mazeblock
{
    /// <summary>
    /// Instances are reused: Create and Load replace the grid, while the route maps stay until
    /// checkRoute overwrites them.
    /// </summary>
    public class Maze
    {
        public const int LimitSize = 30;       //  設計限界の最長辺セル数
        /// <summary>
        /// Load checks the header's width against MinWidth and its second number, the total block
        /// count, against MinBlocks and MaxBlocks.
        /// </summary>
        public const int MinWidth = 3;         //  最小の横セル数
        public const int MinBlocks = 9;        //  最小のブロック数
        public const int MaxBlocks = 2500;     //  最大のブロック数
        /// <summary>
        /// Indexed [x, y]. Most loops walk it through a linear index n, with x = n % _Width and y =
        /// n / _Width.
        /// </summary>
        private byte[,] _pMaze = null;         //  迷路
        private int _Width = 0;
        private int _MazeSize = 0;             //  迷路のブロック数
        /// <summary>
        /// Running step count for the path search is exploring; it rises on each step into a
        /// passage and falls when a search call returns.
        /// </summary>
        private int _dis = 0;                  //  スタートから最短距離
        /// <summary>
        /// The best route lengths; only checkRoute resets them, when it sees the first route of an
        /// Analysis.
        /// </summary>
        private int _disMin = 0;
        private int _disMax = 0;
        private int _route = 0;                //  ルート（スタートからゴール）数
        private (int X, int Y) _entrPos;       //  入口の位置
        private (int X, int Y) _exitPos;       //  出口の位置
        /// <summary>
        /// The cell just inside the exit, set by getTerminal and tested by isTermPos.
        /// </summary>
        private (int X, int Y) _termPos;       //  終点(出口以外)の位置
        /// <summary>
        /// Keyed by (x, y), with the direction codes 4 to 7 copied from the grid when a better
        /// route is found; cells off the route are absent.
        /// </summary>
        private Dictionary<(int, int), uint> _mapMin = new();   //  最短ルートのマップのコレクション
        private Dictionary<(int, int), uint> _mapMax = new();   //  最長ルートのマップのコレクション
        /// <summary>
        /// Linear-index offsets for right, left, down and up. They depend on the width, so Create
        /// and Analysis rebuild them. Index k plus 4 is the direction code stored on the path.
        /// </summary>
        private int[] _dir = new int[4];                        //　4方向（マップを格納して配列）
        /// <summary>
        /// The index equals the cell code, so MazeList prints _symbols[code] and Load maps a symbol
        /// back to its index.
        /// </summary>
        private string[] _symbols = new string[4];              //　迷路の印刷用記号

        public int DisMin { get { return _disMin; } }
        public int DisMax { get { return _disMax; } }
        public int Width { get { return _Width; } }
        public int MazeSize { get { return _MazeSize; } }
        public byte[,] MazeRoot { get { return _pMaze; } }
        /// <summary>
        /// Returns the code (4 right, 5 left, 6 down, 7 up) of the step by which the recorded
        /// shortest route enters the cell, or 0 if the cell is off that route.
        /// </summary>
        public uint MinRoot(int x, int y)
        {
            return _mapMin.TryGetValue((x, y), out uint val) ? val : 0;
        }
        public uint MaxRoot(int x, int y)
        {
            return _mapMax.TryGetValue((x, y), out uint val) ? val : 0;
        }
        public (int, int) EntrPos { get { return _entrPos; } }
        public (int, int) ExitPos { get { return _exitPos; } }
        public (int, int) TermPos { get { return _termPos; } }

        public Maze()
        {
            _symbols[0] = "　";
            _symbols[1] = "■";
            _symbols[2] = "○";
            _symbols[3] = "☆";
        }
        /// <summary>
        /// A size of 2w+1 by 2h+1 cells keeps pillars on even coordinates with passages between
        /// them; for w = 2, h = 2 the grid is 5 by 5, area 25. Always returns true.
        /// </summary>
        public bool Create(int w, int h, bool move = true)
        {
            //  迷路を作る（作り方はOn-the-fly）
            int width = w * 2 + 1;       //  横は2ブロック分最小単位でコントロールする
            int area = width * (h * 2 + 1);     //  迷路の全面積

            _dir[0] = 1;             //  右
            _dir[1] = -1;            //  左
            _dir[2] = width;         //  下
            _dir[3] = -width;        //  上
            _pMaze = null;
            // The second dimension is the row count, area / width = 2h + 1.
            _pMaze = new byte[width, area / width];

            Random r = new();
            int n, k, m;
            for (k = 0; k < area; k++) { _pMaze[k % width, k / width] = 0; }
            for (k = 0; k < area; k++)
            {
                n = k % width; m = k / width;
                // k < width is the top row and k > area - width the bottom row, whose first cell
                // is caught by n == 0; n at 0 or width - 1 gives the side columns.
                if (k < width || k > area - width || n == 0 || n == width - 1)
                {
                    _pMaze[n, m] = 1;    //  1は壁（迷路の外周部分）
                }
                else if (n % 2 == 0 && m % 2 == 0)
                {
                    _pMaze[n, m] = 1;   //  1は壁
                    // Draws random directions until the neighbour is still open, then walls it, so
                    // each interior pillar grows by one cell. n and m are reused here but are
                    // recomputed from k on the next pass.
                    do
                    {
                        int di = k + _dir[r.Next() % 4];    //  いずれかのひとブロック分方向に
                        m = di / width; n = di % width;
                    } while (_pMaze[n, m] != 0);            //  壁じゃないなら探す
                    _pMaze[n, m] = 1;   //  1は壁
                }
            }
            // Linear index of the bottom-row cell just left of the bottom-right corner; end /
            // width is the last row index.
            int end = area - 2;                 //  ゴール位置
            if (move)   //  ゴールの位置をランダムに設計（入口も同様位置）
            {
                //  外周の通路の座標を列挙してランダムに入口とゴールを決める
                List<(int, int)> outl = new();  //  通路の座標
                //  周囲を回って通路があるかを探す
                for (n = 1; 1 < width - n; n++)
                {
                    //  外周の上側に通路があるか
                    if (_pMaze[n, 1] == 0) { outl.Add((n, 0)); }
                    //  外周の下側に通路があるか
                    if (_pMaze[n, end / width - 1] == 0) { outl.Add((n, end / width)); }
                }
                for (m = 1; m < end / width; m++)
                {
                    //  外周の左に通路があるか
                    if (_pMaze[1, m] == 0) { outl.Add((0, m)); }
                    //  外周の右に通路があるか
                    if (_pMaze[width - 2, m] == 0) { outl.Add((width - 1, m)); }
                }
                // Entrance and exit are drawn from the same candidate list; the retry loop below
                // redraws only the exit.
                int en = r.Next(0, outl.Count);             //  どれか選んで
                int ex = r.Next(0, outl.Count);             //  どれか選んで
                //  一本道の外周になると解析が破たんするので
                while ((en == ex) ||                         //  同じ位置
                    (outl[en].Item1 == outl[ex].Item1 && Math.Abs(outl[en].Item2 - outl[ex].Item2) < 2) ||
                    (outl[en].Item2 == outl[ex].Item2 && Math.Abs(outl[en].Item1 - outl[ex].Item1) < 2))    //  挟まれている
                {
                    // Redrawn while ex equals en or lies on the same border line fewer than two
                    // cells away; e.g. (0, 3) and (0, 4) are rejected, while (0, 3) and (0, 5) are
                    // kept.
                    ex = r.Next(0, outl.Count);
                }
                _pMaze[outl[en].Item1, outl[en].Item2] = 2;       //  2は入口
                _pMaze[outl[ex].Item1, outl[ex].Item2] = 3;       //  3は出口
                _entrPos = (outl[en].Item1, outl[en].Item2);
                _exitPos = (outl[ex].Item1, outl[ex].Item2);
            }
            else    //  ゴールの位置を外周一周左回りに設計（入口は左上角に固定）
            {
                // The entrance is fixed at (1, 0) and the exit at (width - 2, last row); for a 5
                // by 5 grid end = 23, which gives exit (3, 4).
                int gw = end % width;     //  ゴールＸ座標
                int gh = end / width;     //  ゴールＹ座標
                _pMaze[1, 0] = 2;      //  2は入口
                _pMaze[gw, gh] = 3;    //  3はゴール
                _entrPos = (1, 0);
                _exitPos = (gw, gh);
            }
            _Width = width;
            _MazeSize = area;
            // Computed after _Width and _MazeSize are set, because getTerminal reads them.
            _termPos = getTerminal(_exitPos.X, _exitPos.Y);
            return true;
        }
        //  終点(出口の配置が左右・上下外周の場合の端部以外)判定
        public bool isTermPos(int x, int y, out uint type)
        {
            // type is the direction code of the final step from the terminal cell into the exit: 5
            // for a left-edge exit, 4 for right, 7 for top and 6 for bottom, matching the codes
            // search writes. A corner exit takes the value of the later test. The result is false
            // for any other cell.
            type = 0;   //  0は中央
            if (_termPos.X != x || _termPos.Y != y) { return false; }
            x = _exitPos.X;
            y = _exitPos.Y;
            int mw = _Width - 1;
            int mh = _MazeSize / _Width - 1;
            if (x == 0) { type = 5; }       //  左端
            if (x == mw) { type = 4; }      //  右端
            if (y == 0) { type = 7; }      //  上端
            if (y == mh) { type = 6; }      //  下端
            return 0 < type;
        }
        /// <summary>
        /// Steps one cell inward from each edge the point lies on; e.g. exit (3, 4) in a 5 by 5
        /// grid gives (3, 3).
        /// </summary>
        public (int, int) getTerminal(int x, int y)
        {
            int mw = _Width - 1;
            int mh = _MazeSize / _Width - 1;
            if (x == 0) { x++; }
            if (x == mw) { x--; }
            if (y == 0) { y++; }
            if (y == mh) { y--; }
            return (x, y);
        }
        //　入口位置の更新
        public void EntrUpdate((int, int) entr)
        {
            // Walls up both old openings but places only the new entrance. ExitUpdate must follow,
            // since _exitPos still points at a cell that is now wall.
            _pMaze[_entrPos.X, _entrPos.Y] = 1;    //  1は壁
            _pMaze[_exitPos.X, _exitPos.Y] = 1;    //  1は壁
            _pMaze[entr.Item1, entr.Item2] = 2;    //  2は入口
            _entrPos = (entr.Item1, entr.Item2);
            return;
        }
        //　出口位置の更新
        public void ExitUpdate((int, int) exit)
        {
            // Leaves the old exit cell as it is; clearing it relies on EntrUpdate having run
            // first.
            _pMaze[exit.Item1, exit.Item2] = 3;    //  3は出口
            _exitPos = (exit.Item1, exit.Item2);
            _termPos = getTerminal(_exitPos.X, _exitPos.Y);
            return;
        }
        //  解析する
        public bool Analysis()
        {
            // Returns false before any Create or successful Load.
            if (_pMaze == null || _MazeSize == 0) { return false; }

            _route = 0;              //  ルート数のクリア
            _dis = 0;                //  通路距離のクリア
            // Rebuilt from _Width because Load changes the width without touching _dir.
            _dir[0] = 1;             //  右
            _dir[1] = -1;            //  左
            _dir[2] = _Width;        //  下
            _dir[3] = -_Width;       //  上

            int pos = (_entrPos.X + _entrPos.Y * _Width);    //  入口の位置
            // Searches the live grid. search resets every cell it marks, so the grid is unchanged
            // when it returns. Every simple path from the entrance is tried, so the time grows
            // quickly with the amount of open space.
            search(_pMaze, pos);            //  探索

            return true;
        }
        /// <summary>
        /// Mode 0 lists the plain grid; modes 1 and 2 overlay the shortest or longest route as
        /// arrows, but only after Analysis has found a route. Any other mode gives an empty list.
        /// Each grid row becomes one string, and a blank line closes the block.
        /// </summary>
        public List<string> MazeList(int mode)
        {
            List<string> slist = new();
            if (0 == mode)   //  0は迷路のブロック全体
            {
                // Load reads the first two numbers after ':' in this header as width and total
                // block count. The resource format must keep that order, with a space after the
                // width.
                slist.Add(string.Format(Properties.Resources.A_Total, _Width, _MazeSize));
                StringBuilder sb = new();
                for (int n = 0; n < _MazeSize; n++)
                {
                    int x = n % _Width;
                    int y = n / _Width;
                    sb.Append(_symbols[_pMaze[x, y]]);
                    if (x == _Width - 1)
                    {
                        slist.Add(sb.ToString());
                        sb.Clear();
                    }
                }
                slist.Add("");
            }
            if (1 == mode && 0 < _disMin) //  1は最短ルートの通路を表示
            {
                slist.Add(string.Format(Properties.Resources.A_Total2, _Width, _MazeSize, _disMin));
                makeFile(slist, _mapMin);
                slist.Add("");
            }
            if (2 == mode && 0 < _disMax) //  2は最長ルートの通路を表示
            {
                slist.Add(string.Format(Properties.Resources.A_Total3, _Width, _MazeSize, _disMax));
                makeFile(slist, _mapMax);
                slist.Add("");
            }
            return slist;
        }
        //　迷路をファイルに保存する
        public bool Save(string fname, int mode)
        {
            //ファイルの保存先を指定して開く
            try
            {
                // Any failure, including one inside MazeList, returns false with no detail; an
                // existing file is overwritten.
                List<string> slist = MazeList(mode);
                using (StreamWriter sw = new(fname, false, Encoding.GetEncoding("Shift_JIS")))
                {
                    foreach (var s in slist) { sw.WriteLine(s); }
                }
            }
            catch
            {
                return false;
            }
            return true;
        }
        //　ファイルの迷路を読み込んで迷路にする
        public bool Load(string fname)
        {
            string line = String.Empty;
            int width = 0, height = 0;
            (int X, int Y) entr, exit;
            byte[,] grid = _pMaze;      //  読み込みに失敗したら元の迷路に戻す
            try
            {
                // The first line is always taken as the header. Each later line is read as one row
                // of symbols, and blank lines pass the row-length test because i stays 0.
                using (StreamReader sr = new(fname, Encoding.GetEncoding("Shift_JIS")))
                {
                    //　ファイルを開いて
                    bool isMaze = true;
                    int count = 0;              //  読み込んだブロック数

                    while ((line = sr.ReadLine()) != null)
                    {
                        if (isMaze)
                        {
                            //  最初の文字（左から探してタイル数を取り出す）
                            int index = line.IndexOf(':');
                            if (0 < index)
                            {
                                index++;
                                int len = line.IndexOf(' ', index);
                                // The width runs from just after the first ':' to the next space;
                                // with no space, Substring throws and the catch reports it.
                                width = int.TryParse(line.Substring(index, len - index), out int num) ? num : 0;
                                index = line.IndexOf(':', len + 1);
                                if (0 < index)
                                {
                                    index++;
                                    len = line.IndexOf(' ', index);
                                    if (0 < len) { height = int.TryParse(line.Substring(index, len - index), out num) ? num : 0; }
                                    else { height = int.TryParse(line.Substring(index), out num) ? num : 0; }
                                }
                            }
                            //  迷路のサイズが範囲外の場合
                            if (width < MinWidth || height < MinBlocks || MaxBlocks < height)
                            {
                                throw new Exception(Properties.Resources.E_MazeSize);
                            }
                            isMaze = false;
                            _pMaze = null;
                            // The header's second number is the total block count, so the row
                            // count is height / width; e.g. a header of 5 and 25 gives a 5 by 5
                            // grid.
                            _pMaze = new byte[width, height / width];
                        }
                        else
                        {
                            //  1行分の記号をブロックに変換する
                            int i = 0;
                            for (; i < line.Length; i++)
                            {
                                int n = count % width;
                                int m = count / width;
                                string buff = line.Substring(i, 1);
                                // 9 marks a symbol with no match. The arrows written in modes 1
                                // and 2 are not in _symbols, so such files are rejected.
                                _pMaze[n, m] = 9;
                                for (int j = 0; j < _symbols.Length; j++)
                                {
                                    if (buff == _symbols[j])
                                    {
                                        _pMaze[n, m] = (byte)j;
                                        break;
                                    }
                                }
                                count++;
                                if (9 == _pMaze[n, m])      //  絵記号が一致しない？
                                {
                                    throw new Exception(Properties.Resources.E_MazeData);
                                }
                            }
                            //  行の記号数が異なる場合
                            if (0 < i && width != i)
                            {
                                // A row of any length other than width is rejected. Extra rows
                                // make the array index throw, which also lands in the catch.
                                throw new Exception(Properties.Resources.E_MazeData);
                            }
                        }
                    }
                    //  総ブロック数が迷路サイズと異なる場合
                    if (height != count) { throw new Exception(Properties.Resources.E_MazeData); }
                }
                int mw = width, mh = height / width;    //  横幅と縦長を迷路サイズに合わせて計算する
                // (0, 0) serves as "not found" because that corner is never scanned. If several
                // cells carry the same code, the last one scanned wins.
                entr = (0, 0);                          //  入口の座標探し
                exit = (0, 0);                          //  出口の座標探し
                for (int x = 1; x < mw; x++)      //　上下を横に探す
                {
                    if (2 == _pMaze[x, 0]) { entr = (x, 0); }
                    if (2 == _pMaze[x, mh - 1]) { entr = (x, mh - 1); }
                    if (3 == _pMaze[x, 0]) { exit = (x, 0); }
                    if (3 == _pMaze[x, mh - 1]) { exit = (x, mh - 1); }
                }
                for (int y = 1; y < mh; y++)     //　左右を縦に探す
                {
                    if (2 == _pMaze[0, y]) { entr = (0, y); }
                    if (2 == _pMaze[mw - 1, y]) { entr = (mw - 1, y); }
                    if (3 == _pMaze[0, y]) { exit = (0, y); }
                    if (3 == _pMaze[mw - 1, y]) { exit = (mw - 1, y); }
                }
                if (entr == (0, 0) || exit == (0, 0)) //  入口と出口が見つからない場合
                {
                    throw new Exception(Properties.Resources.E_MazeData);
                }
                _entrPos = entr;
                _exitPos = exit;
            }
            catch (Exception e)
            {
                _pMaze = grid;
                (Application.Current.MainWindow as MainWindow)!.MsgPopup(e.Message, 2000);
                // Every validation failure and I/O error reaches the popup above with its message,
                // and the grid that was there before stays.
                return false;
            }
            //  迷路のサイズを更新する
            _Width = width; _MazeSize = height;
            // Set only once the file is accepted; getTerminal needs the new size.
            _termPos = getTerminal(_exitPos.X, _exitPos.Y);
            return true;
        }
        /// <summary>
        /// Appends each line plus "\n" to whatever data already holds. On a read error it returns
        /// false, possibly after appending part of the file.
        /// </summary>
        public bool FileToString(string fname, ref string data)
        {
            string line = String.Empty;
            try
            {
                using (StreamReader sr = new(fname, Encoding.GetEncoding("Shift_JIS")))
                {   //　読み込んでヘルプウインドウにテキストを見せる
                    while ((line = sr.ReadLine()) != null)
                    {
                        data += line + "\n";
                    }
                }
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Saves the chosen MazeList mode to App.MazeTextFile, ignoring a failed save, then opens
        /// that file in Notepad. Start errors 2 and 5 get a warning box; other Win32 error codes
        /// are dropped silently.
        /// </summary>
        public void Notepad(Window owner, int mode)
        {
            string fname = App.MazeTextFile;
            _ = Save(fname, mode);
            ProcessStartInfo myPsi = new();     //プロセス起動情報をセットする
            try
            {
                // With UseShellExecute false, the program is started by name and Verb has no
                // effect.
                myPsi.FileName = "Notepad";                             //コマンド
                myPsi.Arguments = fname;                            //引数
                myPsi.CreateNoWindow = true;                            //DOS窓を表示するか？
                myPsi.UseShellExecute = false;                          //シェルを使って実行するか
                myPsi.ErrorDialog = true;                               //エラー、警告にダイアログを出すか
                WindowInteropHelper w = new(owner);
                myPsi.ErrorDialogParentHandle = w.Handle;                 //ダイアログの親ウィンドウのハンドル
                myPsi.Verb = "Open";                                    //アプリケーションの操作
                myPsi.WorkingDirectory = App.WorkPath;                  //（コマンドに引数で与える）ファイルのディレクトリ指定
                myPsi.WindowStyle = ProcessWindowStyle.Normal;          //アプリ開始時のウィンドウの状態ここでは通常
                System.Diagnostics.Process.Start(myPsi);
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                if (e.NativeErrorCode == 2) //  アプリケーションが見つからなかった
                {
                    _ = MsgBox.Show(owner, e.Message + "\n" + fname, Properties.Resources.M_Warning, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if (e.NativeErrorCode == 5)    //  管理者権限が必要
                {
                    _ = MsgBox.Show(owner, e.Message + "\n" + Properties.Resources.E_Parm, Properties.Resources.M_Warning, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            return;
        }
        //　迷路の最短道・最長道を探す（左から右を優先して探す）
        private void checkRoute(byte[,] maze)
        {
            // search calls this each time the exit is next to the current path. On the first
            // route, _disMax is set just below _dis and _disMin just above it, so both tests pass
            // and that route becomes both shortest and longest.
            _route++;
            _dis++;
            if (1 == _route) { _disMax = _dis - 1; _disMin = _dis + 1; }

            // Because the comparison is strict, the first-found route wins among equal lengths;
            // the search order right, left, down, up decides which is first.
            if (_dis < _disMin)         //　最短のマップを記録
            {
                _disMin = _dis;
                _mapMin.Clear();
                // Copies every cell holding a code above 3, which is exactly the current path,
                // since search writes those codes only on cells it has marked.
                for (int n = 0; n < maze.Length; n++)
                {
                    int x = n % _Width;
                    int y = n / _Width;
                    if (3 < maze[x, y])
                    {
                        _mapMin[(x, y)] = maze[x, y];
                    }
                }
            }
            if (_dis > _disMax)     //　最長のマップを記録
            {
                _disMax = _dis;
                _mapMax.Clear();
                for (int n = 0; n < maze.Length; n++)
                {
                    int x = n % _Width;
                    int y = n / _Width;
                    if (3 < maze[x, y])
                    {
                        _mapMax[(x, y)] = maze[x, y];
                    }
                }
            }
            _dis--;     //  出口への一歩を戻す
        }
        //  ファイルにして出力する
        private void makeFile(List<string> list, Dictionary<(int, int), uint> maze)
        {
            // Overlays the route map on the grid: a cell in the map prints its arrow, and any
            // other cell prints its plain symbol. Code 7 reaches the default branch.
            StringBuilder sb = new();
            for (int n = 0; n < _MazeSize; n++)
            {
                int x = n % _Width;
                int y = n / _Width;
                if (!maze.TryGetValue((x, y), out uint val)) { val = _pMaze[x, y]; }
                switch (val)
                {
                    case 0: sb.Append(_symbols[0]); break;
                    case 1: sb.Append(_symbols[1]); break;
                    case 2: sb.Append(_symbols[2]); break;
                    case 3: sb.Append(_symbols[3]); break;
                    case 4: sb.Append('→'); break;
                    case 5: sb.Append('←'); break;
                    case 6: sb.Append('↓'); break;
                    default: sb.Append('↑'); break;
                }
                if (x == _Width - 1)
                {
                    list.Add(sb.ToString());
                    sb.Clear();
                }
            }
        }
        //  探索する
        private void search(byte[,] maze, int pos)
        {
            // Depth-first backtracking: each open neighbour is marked with k + 4, explored
            // recursively, then reset to 0. A cell is on the path at most once, and walls, the
            // entrance and marked cells are never entered.
            for (int k = 0; k < 4; k++)         //  前後左右４方向を順に探す
            {
                int di = pos + _dir[k];
                if (0 <= di && di < _MazeSize && (1 < k || di / _Width == pos / _Width))    //  東西はみ出ていない
                {
                    int x = di % _Width;
                    int y = di / _Width;
                    if (0 == maze[x, y])        //  道が空いているか
                    {
                        _dis++;                                         //  道の長さをカウントアップ
                        maze[x, y] = (byte)(k + 4);                //  ここに道を繋げる
                        search(maze, di);                               //  再帰的に探査
                        maze[x, y] = 0;                                 //  道を戻す
                    }
                    else if (3 == maze[x, y])           //  ゴール
                    {
                        // The exit itself is not entered; reaching it only records the route
                        // through checkRoute.
                        checkRoute(maze);
                    }
                }
            }
            // Pairs with the _dis++ the caller made before this call.
            _dis--;                                 //  行き止まりの長さをカウントダウン
        }
    }
}
