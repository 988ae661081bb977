/*
 * Make turns a bitmap into a w×h grid of marked cells. Density and Diff then score such grids, so
 * two images compare only when both grids share one size. Make copies the pixels out, computes
 * luminance and a neutrality flag per pixel, tests each bright neutral pixel with Thin along rows
 * and columns, and counts hits per cell.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

/// <summary>
/// Reduces an image to a coarse grid of cells that hold thin, bright, colour-neutral strokes:
/// a pixel counts when it is at least 170 bright, nearly achromatic, and has a neighbour darker
/// than ~55 % of it within 10 px on both sides along either axis. A cell is set once at least
/// two such pixels fall in it.
/// </summary>
public static class LensMask
{
    public static bool[] Make(Bitmap src, int w, int h)    // row-major, true = core ink
    {
        int W = src.Width, H = src.Height;
        bool[] m = new bool[w * h];
        // The grid keeps its full w*h length even here, so Diff can still compare it with grids
        // from larger images.
        if (W < 8 || H < 8) return m;                      // below reading threshold: empty grid

        var bd = src.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        byte[] b;
        // Pixels are copied out before unlocking, so every later read works on the array rather
        // than the locked memory.
        try { b = new byte[bd.Stride * H]; Marshal.Copy(bd.Scan0, b, 0, b.Length); }
        finally { src.UnlockBits(bd); }
        int st = bd.Stride;

        byte[] lum = new byte[W * H];
        bool[] neutral = new bool[W * H];
        for (int y = 0; y < H; y++) for (int x = 0; x < W; x++)
        {
            // Format32bppArgb stores each pixel as the bytes B, G, R, A, so those offsets come
            // first.
            int o = y * st + x * 4, B = b[o], G = b[o + 1], R = b[o + 2];
            // The weights add up to 1000, so the result stays within 0–255; R=G=B=200 gives 200.
            lum[y * W + x] = (byte)((299 * R + 587 * G + 114 * B) / 1000);
            // For example, (200,180,160) spans 40 and counts as neutral.
            neutral[y * W + x] = Math.Max(R, Math.Max(G, B)) - Math.Min(R, Math.Min(G, B)) <= 45;
        }

        int[] cnt = new int[w * h];
        // Pixels within 2 px of the border are never tested.
        for (int y = 2; y < H - 2; y++) for (int x = 2; x < W - 2; x++)
        {
            int i = y * W + x, L = lum[i];
            if (L < 170 || !neutral[i]) continue;         // bright AND colour-neutral
            // For example, L=200 gives 110.
            byte dk = (byte)(L * 55 / 100);               // neighbour as dark as ~55 % of this one
            if (Thin(lum, i, 1, x, W, dk) || Thin(lum, i, W, y, H, dk))   // stroke thin along either axis
                cnt[y * h / H * w + x * w / W]++;         // grid cell the stroke fell in
        }
        // A single qualifying pixel never sets a cell.
        for (int i = 0; i < m.Length; i++) m[i] = cnt[i] >= 2;
        return m;
    }

    // Walks out from the pixel both ways along the axis; true when a pixel dimmer than `dark`
    // turns up within 10 px in each direction.
    private static bool Thin(byte[] lum, int p, int step, int at, int size, int dark)
    {
        bool lo = false, hi = false;
        for (int s = 1; s <= 10 && !lo; s++)
        {
            // An image edge stops the search on that side, so a stroke touching the border fails
            // the test.
            if (at - s < 0) break;
            if (lum[p - s * step] < dark) lo = true;
        }
        if (!lo) return false;
        for (int s = 1; s <= 10 && !hi; s++)
        {
            if (at + s >= size) break;
            if (lum[p + s * step] < dark) hi = true;
        }
        return hi;
    }

    public static double Density(bool[] m)
    {
        int n = 0;
        for (int i = 0; i < m.Length; i++) if (m[i]) n++;
        // An empty grid scores 0 instead of dividing by zero.
        return m.Length > 0 ? (double)n / m.Length : 0;
    }

    // 1 − IoU: 0.0 identical grids, 1.0 disjoint. Two all-clear grids count as identical.
    public static double Diff(bool[] a, bool[] b)
    {
        // Missing or mismatched grids count as completely different.
        if (a == null || b == null || a.Length != b.Length) return 1;
        int both = 0, union = 0;
        for (int i = 0; i < a.Length; i++) { if (a[i] || b[i]) union++; if (a[i] && b[i]) both++; }
        // Three set cells each, two shared: union 4, both 2, result 0.5.
        return union > 0 ? 1 - (double)both / union : 0;
    }
}
