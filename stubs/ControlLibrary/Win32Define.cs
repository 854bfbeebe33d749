/*
 * Stand-in for ControlLibrary.dll, the library that ships beside the program (see README).
 * Win32 values used by the program.
 */
namespace ControlLibrary
{
    public static class Win32Define
    {
        /// <summary>
        /// WM_NCHITTEST の戻り値
        /// </summary>
        public enum HitTest
        {
            HTCLIENT = 1,
            HTCAPTION = 2,
            HTLEFT = 10,
            HTRIGHT = 11,
            HTTOP = 12,
            HTTOPLEFT = 13,
            HTTOPRIGHT = 14,
            HTBOTTOM = 15,
            HTBOTTOMLEFT = 16,
            HTBOTTOMRIGHT = 17,
        }
    }
}
