/*
 * Detects whether each new subtitle bitmap repeats the previous one, tests whether a bitmap is a
 * single colour, and disposes workers off the calling thread. SameFrame copies each frame into a
 * packed 32bpp byte array, compares it with the stored previous frame, then keeps the new array
 * and recycles the old one as the next buffer. IsUniform samples a coarse grid before scanning
 * every pixel.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;

public sealed class SubtitlePixels13 {
    /// <summary>
    /// Previous frame as packed rows of Width * 4 bytes, with no stride padding; null until the
    /// first SameFrame call.
    /// </summary>
    private byte[] lastPixels;
    /// <summary>
    /// Former lastPixels array, reused as the copy target when its length matches the next frame's
    /// byte count, so same-sized frames alternate between two arrays.
    /// </summary>
    private byte[] scratch;
    private int lastWidth;
    private int lastHeight;

    // Disposes the worker on a thread-pool thread, ignoring any exception.
    public static void DisposeWorkerAsync(IDisposable worker) {
        ThreadPool.QueueUserWorkItem(new WaitCallback((object state) => {
            try { ((IDisposable)state).Dispose(); } catch {}
        }), worker);
    }

    // Subtitle refreshes arrive at the display rate but the text only
    // changes on caption boundaries. Comparing against the previous
    // frame's bytes tells the caller whether the frame changed.
    public bool SameFrame(Bitmap input) {
        Rectangle r = new Rectangle(0, 0, input.Width, input.Height);
        BitmapData d = input.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try {
            int c = input.Width * 4;
            int total = c * input.Height;
            byte[] b = scratch != null && scratch.Length == total ? scratch : new byte[total];
            // Rows are padded when Stride exceeds Width * 4, so they are copied one by one into
            // packed positions. For width 10, c is 40, and row y lands at offset y * 40.
            if (d.Stride == c) {
                Marshal.Copy(d.Scan0, b, 0, b.Length);
            } else {
                for (int y = 0; y < input.Height; y++) {
                    Marshal.Copy(IntPtr.Add(d.Scan0, y * d.Stride), b, y * c, c);
                }
            }
            // The first call, or any change in size, reports a change without comparing bytes.
            bool same = lastPixels != null && lastWidth == input.Width && lastHeight == input.Height;
            if (same) {
                for (int i = 0; i < b.Length; i++) {
                    if (b[i] != lastPixels[i]) { same = false; break; }
                }
            }
            // Swaps the buffers whether or not the frames matched.
            scratch = lastPixels;
            lastPixels = b;
            lastWidth = input.Width;
            lastHeight = input.Height;
            return same;
        } finally {
            input.UnlockBits(d);
        }
    }

    public static bool IsUniform(Bitmap input) {
        Rectangle r = new Rectangle(0, 0, input.Width, input.Height);
        BitmapData d = input.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try {
            byte[] row = new byte[input.Width * 4];
            Marshal.Copy(d.Scan0, row, 0, row.Length);
            // Only the first three bytes of each pixel are compared, so the fourth byte never
            // affects the result.
            int r0 = row[0], g0 = row[1], b0 = row[2];
            // Grid samples reject a mostly-uniform frame with a
            // clear subject before a full scan.
            for (int y = 1; y < 16; y++) {
                for (int x = 1; x < 8; x++) {
                    // Samples 15 × 7 interior grid points. For height 100 and y = 8, the row is
                    // 50; for width 64 and x = 4, the byte offset within the row is 128.
                    int p = Marshal.ReadInt32(IntPtr.Add(d.Scan0, input.Height * y / 16 * d.Stride + input.Width * x / 8 * 4));
                    if ((p & 255) != r0 || ((p >> 8) & 255) != g0 || ((p >> 16) & 255) != b0) return false;
                }
            }
            // A full scan runs only when every grid sample matched.
            for (int y = 0; y < input.Height; y++) {
                Marshal.Copy(IntPtr.Add(d.Scan0, y * d.Stride), row, 0, row.Length);
                for (int x = 0; x < input.Width; x++) {
                    int o = x * 4;
                    if (row[o] != r0 || row[o + 1] != g0 || row[o + 2] != b0) return false;
                }
            }
            return true;
        } finally {
            input.UnlockBits(d);
        }
    }
}
