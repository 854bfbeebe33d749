/*
 * Stand-in for ControlLibrary.dll, the library that ships beside the program (see README).
 * The library's own texts, from Properties/Resources.resx (English) and Resources.ja.resx.
 */
using System.Resources;

namespace ControlLibrary.Properties
{
    internal static class Strings
    {
        private static readonly ResourceManager _resources =
            new("ControlLibrary.Properties.Resources", typeof(Strings).Assembly);

        public static string Get(string name)
        {
            return _resources.GetString(name);
        }
    }
}
