/*
 * Calls user32's GetWindowRect into a private edge struct, then converts those edges to a
 * System.Drawing rectangle.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

// Returns the window's screen rectangle, or Rectangle.Empty when the call fails
// or the rectangle has no width or height.
static public class OwnWindowRect {

    [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
    private static extern bool GetWindowRect (nint h, out Rect r);

    public static Rectangle Get (nint h) {
        Rect r;
        // The edge checks run only after a successful call; for example, Left=10 and Right=10 give
        // zero width, so the result is Empty.
        if (!GetWindowRect (h, out r) || r.Right <= r.Left || r.Bottom <= r.Top) {
            return Rectangle.Empty;
        }
        return Rectangle.FromLTRB (r.Left, r.Top, r.Right, r.Bottom);
    }

    /// <summary>
    /// Field order must stay left, top, right, bottom to match the native RECT layout filled
    /// through the out parameter.
    /// </summary>
    private struct Rect {
        public int Left, Top, Right, Bottom;
    }
}
