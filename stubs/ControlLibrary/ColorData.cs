/*
 * Stand-in for ControlLibrary.dll, the library that ships beside the program (see README).
 * One named colour, as App.ColorList offers them to the settings dialog.
 */
using System.Windows.Media;

namespace ControlLibrary
{
    public class ColorData
    {
        public Color Color { get; }
        public string Name { get; }
        public SolidColorBrush Brush { get; }

        public ColorData(Color color, string name)
        {
            Color = color;
            Name = name;
            Brush = new SolidColorBrush(color);
        }
    }
}
