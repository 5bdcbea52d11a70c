/*
 * Imports GetCursorPos from user32, which fills a POINT with the cursor's screen coordinates.
 */
using System.Runtime.InteropServices;

namespace MindNetForWPF.View.Other
{
    public static class  Win32
    {
        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(ref POINT point);

        public struct POINT
        {
            public int X;
            public int Y;
        }
    }
}
