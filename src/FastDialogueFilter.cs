/*
 * Converts a bitmap in place into a pure black-and-white mask using one of three pixel rules, and
 * reports through its return value whether the capture passed a density check. Each method locks
 * the bitmap as 32bpp ARGB and copies its bytes into a managed array. It then counts the
 * qualifying pixels and returns false without writing anything back if their share is out of
 * range. Otherwise it rewrites every pixel to black or white with full alpha and copies the array
 * back. UnlockBits in each finally block runs on every path after locking, including early
 * rejection, and the methods share no state.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

public static class FastDialogueFilter {
    /// <summary>
    /// White marks near-grey bright pixels: the brightest channel must be at least 150, the darkest
    /// at least 120, and their spread at most 65. For example (200,180,150) qualifies, while
    /// (255,255,100) fails on its darkest channel.
    /// </summary>
    public static bool ApplyInk(Bitmap bitmap) {
        Rectangle rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        BitmapData data = bitmap.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try {
            // The buffer spans whole rows including stride padding, so each row starts at y *
            // Stride and pixels advance four bytes at a time.
            byte[] p = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, p, 0, p.Length);
            int brightPixels = 0;
            for (int y = 0; y < bitmap.Height; y++) {
                int xpos = 0;
                int i = y * data.Stride;
                while (xpos < bitmap.Width) {
                    int max = Math.Max(p[i], Math.Max(p[i + 1], p[i + 2]));
                    int min = Math.Min(p[i], Math.Min(p[i + 1], p[i + 2]));
                    // This test must match the one in the writing pass, or the accepted density
                    // would not describe the mask produced.
                    if (max >= 150 && min >= 120 && (max - min) <= 65) {
                        brightPixels++;
                    }
                    xpos++;
                    i += 4;
                }
            }
            // Math.Max(1, ...) avoids dividing by zero on an empty bitmap. With 10000 pixels at
            // least 5 must qualify, since 5/10000 equals 0.0005 and is not below it; this method
            // has no upper bound.
            double density = (double)brightPixels / Math.Max(1, bitmap.Width * bitmap.Height);
            if (density < 0.0005) {
                return false;
            }

            for (int y = 0; y < bitmap.Height; y++) {
                int xpos = 0;
                int i = y * data.Stride;
                while (xpos < bitmap.Width) {
                    int max = Math.Max(p[i], Math.Max(p[i + 1], p[i + 2]));
                    int min = Math.Min(p[i], Math.Min(p[i + 1], p[i + 2]));
                    byte value = (byte)((max >= 150 && min >= 120 && (max - min) <= 65) ? 255 : 0);
                    p[i] = p[i + 1] = p[i + 2] = value;
                    p[i + 3] = 255;
                    xpos++;
                    i += 4;
                }
            }
            // Only this success path writes back; a rejected capture keeps its original pixels.
            Marshal.Copy(p, 0, data.Scan0, p.Length);
            return true;
        }
        finally {
            bitmap.UnlockBits(data);
        }
    }

    /// <summary>
    /// Keeps bright pixels with luminance of at least 190 that lie within two pixels, in both
    /// directions, of a dark pixel with luminance of at most 70. This suits light glyphs with a
    /// dark outline. Bitmaps under 16 by 8 are rejected before locking.
    /// </summary>
    public static bool ApplyOutline(Bitmap bitmap) {
        int w = bitmap.Width;
        int h = bitmap.Height;
        if (w < 16 || h < 8) {
            return false;
        }

        Rectangle rect = new Rectangle(0, 0, w, h);
        BitmapData data = bitmap.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try {
            byte[] p = new byte[data.Stride * h];
            Marshal.Copy(data.Scan0, p, 0, p.Length);

            // Luminance image (0..255) and a "dark" mask (luminance <= threshold).
            byte[] lum = new byte[w * h];
            bool[] dark = new bool[w * h];
            for (int y = 0; y < h; y++) {
                int xpos = 0;
                int i = y * data.Stride;
                while (xpos < w) {
                    // In memory the format stores blue, green, red, alpha, so p[i + 2] is red; the
                    // weights sum to 1000, keeping Y within 0..255.
                    int Y = (p[i + 2] * 299 + p[i + 1] * 587 + p[i] * 114) / 1000;
                    lum[y * w + xpos] = (byte)Y;
                    dark[y * w + xpos] = (Y <= 70);
                    xpos++;
                    i += 4;
                }
            }

            // The two passes form a 5 by 5 box dilation of the dark mask. nearX marks pixels with
            // a dark pixel within two columns, and keep marks pixels with a nearX pixel within two
            // rows.
            bool[] nearX = new bool[w * h];
            bool[] keep = new bool[w * h];
            for (int y = 0; y < h; y++) {
                for (int xpos = 0; xpos < w; xpos++) {
                    bool any = false;
                    // The !any condition ends the scan at the first hit.
                    for (int d = -2; d <= 2 && !any; d++) {
                        int sx = xpos + d;
                        if (sx >= 0 && sx < w && dark[y * w + sx]) {
                            any = true;
                        }
                    }
                    nearX[y * w + xpos] = any;
                }
            }
            for (int y = 0; y < h; y++) {
                for (int xpos = 0; xpos < w; xpos++) {
                    bool any = false;
                    for (int d = -2; d <= 2 && !any; d++) {
                        int sy = y + d;
                        if (sy >= 0 && sy < h && nearX[sy * w + xpos]) {
                            any = true;
                        }
                    }
                    keep[y * w + xpos] = any;
                }
            }

            int forecolor = 0;
            for (int i = 0; i < w * h; i++) {
                if (lum[i] >= 190 && keep[i]) {
                    forecolor++;
                }
            }

            // The size check guarantees at least 128 pixels, so no zero guard is needed; the 0.25
            // ceiling rejects frames that are mostly bright-near-dark.
            double density = (double)forecolor / (w * h);
            if (density < 0.0005 || density > 0.25) {
                return false;
            }

            for (int y = 0; y < h; y++) {
                int xpos = 0;
                int i = y * data.Stride;
                while (xpos < w) {
                    byte value = (byte)((lum[y * w + xpos] >= 190 && keep[y * w + xpos]) ? 255 : 0);
                    p[i] = p[i + 1] = p[i + 2] = value;
                    p[i + 3] = 255;
                    xpos++;
                    i += 4;
                }
            }
            Marshal.Copy(p, 0, data.Scan0, p.Length);
            return true;
        }
        finally {
            bitmap.UnlockBits(data);
        }
    }

    /// <summary>
    /// Inverted rule: pixels whose brightest channel reaches 170 become black and all others white,
    /// giving dark text on white. Accepted shares run from 0.0005 through 0.35.
    /// </summary>
    public static bool Apply(Bitmap bitmap) {
        Rectangle rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        BitmapData data = bitmap.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try {
            byte[] p = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, p, 0, p.Length);
            int brightPixels = 0;
            for (int y = 0; y < bitmap.Height; y++) {
                int xpos = 0;
                int i = y * data.Stride;
                while (xpos < bitmap.Width) {
                    int max = Math.Max(p[i], Math.Max(p[i + 1], p[i + 2]));
                    if (max >= 170) {
                        brightPixels++;
                    }
                    xpos++;
                    i += 4;
                }
            }
            double density = (double)brightPixels / Math.Max(1, bitmap.Width * bitmap.Height);
            if (density < 0.0005 || density > 0.35) {
                return false;
            }

            for (int y = 0; y < bitmap.Height; y++) {
                int xpos = 0;
                int i = y * data.Stride;
                while (xpos < bitmap.Width) {
                    int max = Math.Max(p[i], Math.Max(p[i + 1], p[i + 2]));
                    // Unlike the other two methods, qualifying pixels become 0 here.
                    byte value = (byte)(max >= 170 ? 0 : 255);
                    p[i] = p[i + 1] = p[i + 2] = value;
                    p[i + 3] = 255;
                    xpos++;
                    i += 4;
                }
            }
            Marshal.Copy(p, 0, data.Scan0, p.Length);
            return true;
        }
        finally {
            bitmap.UnlockBits(data);
        }
    }
}
