/*
 * Tests the maze through its public members, building grids with Create and checking them cell by
 * cell against MazeRoot, whose codes are 0 passage, 1 wall, 2 entrance and 3 exit. The route
 * tables returned by MinRoot and MaxRoot hold 4 to 7, the direction of the step into each cell,
 * which Steps turns back into offsets. Analysis must run after Create, or after moving the doors,
 * before DisMin, DisMax, TermPos or the routes are read. Shortest is an independent breadth-first
 * search used to check DisMin.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Mazeblock;
using Mazeblock.Properties;
using Xunit;

namespace Mazeblock.Tests
{
    /// <summary>
    /// The maze as MainWindow drives it: Create, Analysis, MinRoot/MaxRoot, MazeList, Save and the
    /// door moves. Maze.Load and Maze.Notepad name WPF types and can't run here.
    /// </summary>
    public class MazeTests
    {
        //  Steps of the direction codes 4 right, 5 left, 6 down, 7 up.
        private static readonly (int X, int Y)[] Steps = [(1, 0), (-1, 0), (0, 1), (0, -1)];

        [Fact]
        public void CreateBuildsAClosedGridWithTwoDoors()
        {
            Maze maze = new();
            // With false the doors sit at fixed places. 5 by 4 gives a grid of 2*5+1 = 11 by 2*4+1
            // = 9, so 99 cells, with the entrance at (1,0) on the top border and the exit at (9,8)
            // on the bottom one.
            Assert.True(maze.Create(5, 4, false));
            Assert.Equal(11, maze.Width);
            Assert.Equal(11 * 9, maze.MazeSize);
            Assert.Equal((1, 0), maze.EntrPos);
            Assert.Equal((9, 8), maze.ExitPos);
            AssertClosedWithDoors(maze);

            // Each call without the flag places the doors anew, so many rounds cover many
            // placements.
            for (int i = 0; i < 100; i++)
            {
                maze.Create(5, 4);
                AssertClosedWithDoors(maze);
                //  Doors on the same border line stay two cells apart or more.
                (int X, int Y) en = maze.EntrPos, ex = maze.ExitPos;
                Assert.False(en.X == ex.X && Math.Abs(en.Y - ex.Y) < 2);
                Assert.False(en.Y == ex.Y && Math.Abs(en.X - ex.X) < 2);
            }
        }

        [Fact]
        public void AnalysisRecordsTheShortestAndLongestRoutes()
        {
            // A maze that was never created has nothing to analyse.
            Assert.False(new Maze().Analysis());
            for (int i = 0; i < 200; i++)
            {
                Maze maze = new();
                maze.Create(5, 5);
                Assert.True(maze.Analysis());
                //  A pillar's walls close pockets, but none reaches the outer wall: the doors meet.
                Assert.Equal(Shortest(maze), maze.DisMin);
                Assert.True(0 < maze.DisMin);
                AssertRoute(maze, maze.MinRoot, maze.DisMin);
                Assert.True(maze.DisMin <= maze.DisMax);
                AssertRoute(maze, maze.MaxRoot, maze.DisMax);
            }
        }

        [Fact]
        public void MazeListAndSaveWriteTheGridAndItsRoutes()
        {
            Maze maze = new();
            // Repeats until the doors are connected, so modes 1 and 2 have a route to draw.
            do
            {
                maze.Create(4, 3);
                maze.Analysis();
            } while (0 == maze.DisMin);
            string[] symbols = ["　", "■", "○", "☆"];
            string arrows = "→←↓↑";
            string file = Path.GetTempFileName();
            for (int mode = 0; mode < 3; mode++)
            {
                List<string> list = maze.MazeList(mode);
                // The format gets DisMin for mode 1 and DisMax for modes 0 and 2.
                Assert.Equal(string.Format(new[] { Resources.A_Total, Resources.A_Total2, Resources.A_Total3 }[mode],
                    maze.Width, maze.MazeSize, 1 == mode ? maze.DisMin : maze.DisMax), list[0]);
                // A 4 by 3 maze is 9 by 7 cells: one header line, seven rows and a closing empty
                // line.
                Assert.Equal(7 + 2, list.Count);
                Assert.Equal("", list[list.Count - 1]);
                for (int y = 0; y < 7; y++)
                {
                    for (int x = 0; x < 9; x++)
                    {
                        uint code = (1 == mode) ? maze.MinRoot(x, y) : ((2 == mode) ? maze.MaxRoot(x, y) : 0);
                        // Route cells show an arrow picked by code - 4, in the same order as
                        // Steps. Other cells show the symbol for their MazeRoot value.
                        char symbol = (0 < code) ? arrows[(int)code - 4] : symbols[maze.MazeRoot[x, y]][0];
                        Assert.Equal(symbol, list[y + 1][x]);
                    }
                }
                Assert.True(maze.Save(file, mode));
                Assert.Equal(list, File.ReadAllLines(file, Encoding.GetEncoding("Shift_JIS")));
            }
            File.Delete(file);
            // Modes run from 0 to 2; mode 3 gives no lines.
            Assert.Empty(maze.MazeList(3));
            // The temporary file is used as a folder here, so the path cannot be written and Save
            // reports false.
            Assert.False(maze.Save(Path.Combine(file, "maze.txt"), 0));

            //  Each language's header reads back the way Maze.Load parses it.
            HashSet<string> headers = [];
            foreach (string culture in new[] { "en-US", "ja-JP" })
            {
                Resources.Culture = new CultureInfo(culture);
                string header = maze.MazeList(0)[0];
                Assert.Equal((9, 63), LoadHeader(header));
                headers.Add(header);
            }
            Resources.Culture = null;
            // Two distinct headers show that the cultures really gave different texts, both of
            // which still parse.
            Assert.Equal(2, headers.Count);
        }

        [Fact]
        public void MovedDoorsGiveRoutesBetweenTheNewDoors()
        {
            //  The entrance on the left border and the exit on the right one a row up, and the
            //  mirror of it: no step may run over one border onto the other.
            foreach (bool left in new[] { true, false })
            {
                Maze maze = new();
                bool Open((int X, int Y) door)
                {
                    (int x, int y) = maze.getTerminal(door.X, door.Y);
                    return 0 == maze.MazeRoot[x, y];
                }
                (int X, int Y) entr, exit;
                bool placed;
                do
                {
                    maze.Create(5, 5);
                    // Width - 1 is 10, the right border column. Next(2, 9) gives y from 2 to 8, so
                    // y - 1 stays between 1 and 7 and neither door lands on a corner.
                    int w = maze.Width - 1, y = new Random().Next(2, 9);
                    entr = left ? (0, y) : (w, y - 1);
                    exit = left ? (w, y - 1) : (0, y);
                    // A door is only usable when the cell inside it is a passage. Otherwise a
                    // fresh maze is tried.
                    placed = Open(entr) && Open(exit);
                    if (placed)
                    {
                        maze.EntrUpdate(entr);
                        maze.ExitUpdate(exit);
                        Assert.True(maze.Analysis());
                    }
                } while (!placed || 0 == Shortest(maze));

                Assert.Equal(entr, maze.EntrPos);
                Assert.Equal(exit, maze.ExitPos);
                AssertClosedWithDoors(maze);
                Assert.Equal(Shortest(maze), maze.DisMin);
                AssertRoute(maze, maze.MinRoot, maze.DisMin);
                AssertRoute(maze, maze.MaxRoot, maze.DisMax);
            }
        }

        //  Every outer cell is wall but the entrance (2) and the exit (3), which lie off the
        //  corners with a passage inside.
        private static void AssertClosedWithDoors(Maze maze)
        {
            byte[,] m = maze.MazeRoot;
            int w = maze.Width, h = maze.MazeSize / maze.Width;
            Assert.Equal((w, h), (m.GetLength(0), m.GetLength(1)));
            for (int x = 0; x < w; x++)
            {
                for (int y = 0; y < h; y++)
                {
                    // Cells on the border must be wall unless they are one of the two doors.
                    byte expected = (x, y) == maze.EntrPos ? (byte)2 : ((x, y) == maze.ExitPos ? (byte)3 : (byte)1);
                    if (x == 0 || y == 0 || x == w - 1 || y == h - 1)
                    {
                        Assert.Equal(expected, m[x, y]);
                    }
                }
            }
            foreach ((int X, int Y) door in new[] { maze.EntrPos, maze.ExitPos })
            {
                (int x, int y) = maze.getTerminal(door.X, door.Y);
                Assert.Equal(0, m[x, y]);
                // getTerminal must give a cell right next to the door, one step along x or y.
                Assert.True(Math.Abs(x - door.X) + Math.Abs(y - door.Y) == 1);
            }
        }

        //  The recorded route runs from the cell inside the entrance to TermPos through distance
        //  - 1 passages, each holding the step into it, and its last step leads into the exit.
        private static void AssertRoute(Maze maze, Func<int, int, uint> root, int distance)
        {
            (int x, int y) = maze.TermPos;
            // TermPos must be the last route cell, and its out code is the step from it into the
            // exit.
            Assert.True(maze.isTermPos(x, y, out uint last));
            Assert.Equal(maze.ExitPos, (x + Steps[last - 4].X, y + Steps[last - 4].Y));
            int cells = 0;
            // Walks back from TermPos by undoing each cell's step until it reaches the entrance.
            // With distance 3, where the entrance leads to A, then B, then the exit, the walk goes
            // B to A to the entrance and counts 2 cells.
            while ((x, y) != maze.EntrPos)
            {
                uint code = root(x, y);
                Assert.InRange(code, 4u, 7u);
                Assert.Equal(0, maze.MazeRoot[x, y]);
                (x, y) = (x - Steps[code - 4].X, y - Steps[code - 4].Y);
                Assert.InRange(++cells, 1, distance - 1);
            }
            Assert.Equal(distance - 1, cells);
            // Counting every marked cell in the table shows that no marks lie off the walked
            // route.
            int marked = 0;
            for (int n = 0; n < maze.MazeSize; n++)
            {
                // Turns the flat index into a cell. With width 11, n = 25 gives (3,2).
                marked += (0 < root(n % maze.Width, n / maze.Width)) ? 1 : 0;
            }
            Assert.Equal(cells, marked);
        }

        //  Steps from the entrance to the exit through passages, 0 when they don't meet.
        private static int Shortest(Maze maze)
        {
            byte[,] m = maze.MazeRoot;
            // The entrance starts at 0 and, once in dist, is never entered again.
            Dictionary<(int, int), int> dist = new() { [maze.EntrPos] = 0 };
            Queue<(int X, int Y)> queue = new([maze.EntrPos]);
            while (0 < queue.Count)
            {
                (int X, int Y) p = queue.Dequeue();
                foreach ((int X, int Y) s in Steps)
                {
                    (int x, int y) = (p.X + s.X, p.Y + s.Y);
                    if (x < 0 || y < 0 || m.GetLength(0) <= x || m.GetLength(1) <= y || dist.ContainsKey((x, y)))
                    {
                        continue;
                    }
                    // In breadth-first order the first time the exit is seen gives the fewest
                    // steps. In the example above, A is 1, B is 2 and the exit is 3.
                    if (3 == m[x, y])
                    {
                        return dist[p] + 1;
                    }
                    if (0 == m[x, y])
                    {
                        dist[(x, y)] = dist[p] + 1;
                        queue.Enqueue((x, y));
                    }
                }
            }
            return 0;
        }

        //  The header's width and block count as Maze.Load reads them.
        private static (int, int) LoadHeader(string line)
        {
            // Width is the text between the first ':' and the next space. For a line shaped "a:9
            // b:63" that gives 9, and the count after the second ':' runs to a space or to the
            // end, giving 63.
            int index = line.IndexOf(':') + 1;
            int len = line.IndexOf(' ', index);
            int width = int.Parse(line.Substring(index, len - index));
            index = line.IndexOf(':', len + 1) + 1;
            len = line.IndexOf(' ', index);
            return (width, int.Parse(0 < len ? line.Substring(index, len - index) : line.Substring(index)));
        }
    }
}
