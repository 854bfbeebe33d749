/*
 * Stand-in for ControlLibrary.dll, the library that ships beside the program (see README).
 * What the about dialog shows of a program.
 */
using System.Reflection;
using System.Windows.Media;

namespace ControlLibrary
{
    public class VersionInfo
    {
        public string VersionStr { get; }
        public string Title { get; set; } = string.Empty;
        public string VectorUrl { get; set; } = string.Empty;
        public string Copyright { get; set; } = string.Empty;
        public ImageSource IconImage { get; set; }

        public VersionInfo(Assembly assembly)
        {
            VersionStr = assembly.GetName().Version.ToString();
        }
    }
}
