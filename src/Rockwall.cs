/*
 * Draws a 256-pixel rounded square filled with a tiled pattern over the given solid color and
 * saves it as an image at App.RockwallPath through RectControl.ImageSave. The first ImageColor
 * setting remembers the color of the last successful save, so a repeat call with that color and an
 * existing file returns without redrawing.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;

namespace Mazeblock {
internal class Rockwall {
    public static bool Create(Brush brs) {
        // Only a SolidColorBrush works here; any other brush makes the cast yield null and this
        // line throw.
        var color = (brs as SolidColorBrush)!.Color;
        var path = App.RockwallPath;
        if (File.Exists(path)) {
            if (color.Equals(Mazeblock.Properties.Settings.Default.ImageColor[0])) {
                return true;
            }
        }
        Rectangle rect = new() {
            Width   = 256,
            Height  = 256,
            RadiusX = 40,
            RadiusY = 40,
        };

        DrawingBrush dbrush = new();
        GeometryDrawing back = new(brs,
            null, new RectangleGeometry(new Rect(0, 0, 256, 256))
        );

        GeometryGroup geo = new();
        geo.Children.Add(new RectangleGeometry(new Rect(  0,  0, 64, 64)));
        geo.Children.Add(new RectangleGeometry(new Rect( 64, 64, 64, 64)));
        GeometryDrawing wall = new(new LinearGradientBrush() {
                GradientStops = {
                    new GradientStop(Colors.Black, 0.0),
                    new GradientStop(Colors.Gray, 1.0)
                }
            }, null, geo
        );

        DrawingGroup dg = new();
        dg.Children.Add(back);
        dg.Children.Add(wall);
        dbrush.Drawing = dg;

        // With the default relative viewport units, each tile covers 0.2 of the rectangle: 256 ×
        // 0.2 = 51.2 pixels, five tiles across, each 64-unit square shrinking to 12.8 pixels.
        dbrush.Viewport   = new Rect(0, 0, 0.2, 0.2);
        dbrush.TileMode   = TileMode.Tile;
        rect.Fill         = dbrush;

        Canvas canvas = new();
        canvas.Width = canvas.Height = 256;
        canvas.Children.Add(rect);

        if (RectControl.ImageSave(canvas, path)) {
            Mazeblock.Properties.Settings.Default.ImageColor[0] = color;
            return true;
        } else {
            // Storing transparent stops a later call from taking the early return for this color.
            Mazeblock.Properties.Settings.Default.ImageColor[0] = Color.FromArgb(0, 0, 0, 0);
        }
        return false;
    }
}
}
