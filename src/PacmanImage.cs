/*
 * Draws a filled circle with a wedge-shaped mouth and an eye on a 256 by 256 canvas in the given
 * colour, and saves it as the image for direction way. The image is rebuilt only when the file is
 * missing or the colour differs from the one stored in settings. The stored colour is then updated
 * according to whether the save worked.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mazeblock
{
    class PacmanImage
    {
        public static bool Create(Brush brs, int way)
        {
            //  現在色は前回と同じか？
            Color oldc = Properties.Settings.Default.ImageColor[way];
            // brs must be a SolidColorBrush; any other brush makes this a null dereference.
            Color newc = (brs as SolidColorBrush).Color;
            string ps = App.PacmanPath(way);
            if (File.Exists(ps) && newc.Equals(oldc)) { return true; }

            // The figure runs from the centre to the point at 36°, then along a clockwise large
            // arc of radius 118 to 336°, then back to the centre. This leaves a 60° mouth around
            // 0° that opens to the right.
            ArcSegment arc = new()
            {
                Size = new Size(118, 118),
                IsLargeArc = true,
                SweepDirection = SweepDirection.Clockwise,
                Point = ComputeAngle(336, 118, 128)
            };
            LineSegment line1 = new() { Point = ComputeAngle(36, 118, 128) };
            LineSegment line2 = new() { Point = new Point(128, 128) };
            PathFigure pathFig = new() { StartPoint = new Point(128, 128) };
            pathFig.Segments.Add(line1);
            pathFig.Segments.Add(arc);
            pathFig.Segments.Add(line2);
            PathGeometry pathGeo = new();
            pathGeo.Figures.Add(pathFig);
            System.Windows.Shapes.Path path1 = new()
            {
                Fill = brs,
                Stroke = brs,
                StrokeThickness = 1,
                Data = pathGeo
            };
            Canvas canvas = new()
            {
                Width = 256,
                Height = 256
            };
            canvas.Children.Add(path1);

            EllipseGeometry ball = new()
            {
                Center = new Point(152, 58),
                RadiusX = 24,
                RadiusY = 24
            };
            // The eye is white on a black body and black on any other colour.
            brs = newc.Equals(Brushes.Black.Color) ? Brushes.White : Brushes.Black;
            System.Windows.Shapes.Path path2 = new()
            {
                Fill = brs,
                Stroke = brs,
                StrokeThickness = 0,
                Data = ball
            };
            canvas.Children.Add(path2);
            if (RectControl.ImageSave(canvas, ps))
            {
                Properties.Settings.Default.ImageColor[way] = newc;
                return true;
            }
            // A transparent colour is stored so the saved value matches no opaque brush, and the
            // next call redraws.
            Properties.Settings.Default.ImageColor[way] = Color.FromArgb(0, 0, 0, 0);
            return false;
        }
        #region  >>> パックマンの顔を描いた
        private static Point ComputeAngle(double angle, double r, double c)
        {
            // Angles are in degrees, and y grows downward, so angles turn clockwise; e.g. 36° with
            // r = 118 and c = 128 gives about (223.5, 197.4).
            Point p = new(c + r * Math.Cos(angle * Math.PI / 180), c + r * Math.Sin(angle * Math.PI / 180));
            return p;
        }
        #endregion
    }
}
