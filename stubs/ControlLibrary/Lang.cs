/*
 * Stand-in for ControlLibrary.dll, the library that ships beside the program (see README).
 * Display language of the program and of this library.
 */
using System.Globalization;
using System.Threading;

namespace ControlLibrary
{
    public static class Lang
    {
        /// <summary>
        /// "ja-JP" / "en-US" (empty: the user's UI language); the library's own texts follow it too
        /// </summary>
        public static CultureInfo SetCultureInfo(string code)
        {
            CultureInfo culture = string.IsNullOrEmpty(code) ? CultureInfo.CurrentUICulture : new CultureInfo(code);
            Thread.CurrentThread.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            return culture;
        }
    }
}
