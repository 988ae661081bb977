/*
 * Checks picture-processing helpers against synthetic bitmaps. Caption draws a known bold line of
 * text. The filter tests expect each dialogue filter to turn that text into a pure black-and-white
 * mask, or to refuse a blank or too-small picture and leave it unchanged. Other tests check
 * LensMask grids built from text placed at the left or right, SubtitlePixels13 on repeated and
 * changed frames, and a SubtitleTrace session recorded into a temporary folder that is deleted
 * afterwards.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using Xunit;

public class PartsTests {
    /// <summary>
    /// A 240x60 picture with "Hello there" drawn in fill, optionally edged by outline, at (10,10).
    /// </summary>
    internal static Bitmap Caption(Color back, Color fill, Color? outline, int x = 10) {
        Bitmap bmp = new Bitmap(240, 60);
        using (Graphics g = Graphics.FromImage(bmp))
        using (GraphicsPath path = new GraphicsPath()) {
            g.Clear(back);
            g.SmoothingMode = SmoothingMode.None;
            path.AddString("Hello there", FontFamily.GenericSansSerif, (int)FontStyle.Bold, 30, new Point(x, 10), StringFormat.GenericDefault);
            // The 4-pixel pen is centred on the glyph edges and drawn before the fill, so the fill
            // covers its inner half and only a border shows around each letter.
            if (outline != null) using (Pen pen = new Pen(outline.Value, 4)) g.DrawPath(pen, path);
            using (Brush brush = new SolidBrush(fill)) g.FillPath(brush, path);
        }
        return bmp;
    }

    /// <summary>
    /// Passes only if every pixel is pure black or white, the text colour covers at least 100
    /// pixels and at most a third of the picture (4800 of a 240x60 caption's 14400), and pixel
    /// (2,2) has the ground colour, since it lies outside text drawn from (10,10).
    /// </summary>
    static void AssertMask(Bitmap bmp, Color text, Color ground) {
        int hits = 0;
        for (int y = 0; y < bmp.Height; y++) for (int x = 0; x < bmp.Width; x++) {
            Color c = bmp.GetPixel(x, y);
            Assert.True(c.ToArgb() == Color.Black.ToArgb() || c.ToArgb() == Color.White.ToArgb());
            if (c.ToArgb() == text.ToArgb()) hits++;
        }
        Assert.InRange(hits, 100, bmp.Width * bmp.Height / 3);
        Assert.Equal(ground.ToArgb(), bmp.GetPixel(2, 2).ToArgb());
    }

    [Fact]
    public void EachDialogueFilterTurnsItsCaptionIntoAMask() {
        // ApplyInk gets light unedged text on dark blue, and ApplyOutline gets white text edged in
        // black on grey; both are expected to give white text on black, while Apply on yellow text
        // is expected to give the reverse.
        using (Bitmap ink = Caption(Color.FromArgb(20, 30, 60), Color.FromArgb(230, 225, 210), null)) {
            Assert.True(FastDialogueFilter.ApplyInk(ink));
            AssertMask(ink, Color.White, Color.Black);
        }
        using (Bitmap outlined = Caption(Color.FromArgb(120, 120, 120), Color.White, Color.Black)) {
            Assert.True(FastDialogueFilter.ApplyOutline(outlined));
            AssertMask(outlined, Color.White, Color.Black);
        }
        using (Bitmap bright = Caption(Color.FromArgb(40, 40, 90), Color.FromArgb(250, 230, 80), null)) {
            Assert.True(FastDialogueFilter.Apply(bright));
            AssertMask(bright, Color.Black, Color.White);
        }
    }

    [Fact]
    public void DialogueFiltersRefuseOutOfRangePicturesAndLeaveThem() {
        // Rules and grounds pair by index: each filter must return false for a blank picture and
        // leave its centre pixel at the cleared colour.
        Func<Bitmap, bool>[] rules = { FastDialogueFilter.ApplyInk, FastDialogueFilter.ApplyOutline, FastDialogueFilter.Apply };
        Color[] grounds = { Color.Black, Color.White, Color.White };
        for (int i = 0; i < rules.Length; i++) using (Bitmap plain = new Bitmap(64, 32)) {
            using (Graphics g = Graphics.FromImage(plain)) g.Clear(grounds[i]);
            Assert.False(rules[i](plain));
            Assert.Equal(grounds[i].ToArgb(), plain.GetPixel(30, 15).ToArgb());
        }
        // A 12x12 crop taken at (10,10) holds only a fragment of a letter, and ApplyOutline is
        // expected to refuse it without touching its pixels.
        using (Bitmap small = Caption(Color.Gray, Color.White, Color.Black))
        using (Bitmap tiny = small.Clone(new Rectangle(10, 10, 12, 12), small.PixelFormat)) {
            Color before = tiny.GetPixel(5, 5);
            Assert.False(FastDialogueFilter.ApplyOutline(tiny));
            Assert.Equal(before, tiny.GetPixel(5, 5));
        }
    }

    [Fact]
    public void LensMaskMarksThinBrightStrokesAndDiffsGrids() {
        // Right gets the caption's first 90 columns copied to x 150..239, and left is then blacked
        // out from x 120, so the same text sits at the left of one picture and at the right of the
        // other.
        using (Bitmap left = Caption(Color.Black, Color.White, null, 0))
        using (Bitmap right = new Bitmap(240, 60)) {
            using (Graphics g = Graphics.FromImage(right)) { g.Clear(Color.Black); g.DrawImage(left, new Rectangle(150, 0, 90, 60), new Rectangle(0, 0, 90, 60), GraphicsUnit.Pixel); }
            using (Graphics g = Graphics.FromImage(left)) g.FillRectangle(Brushes.Black, 120, 0, 120, 60);
            // The assertions read each grid row by row, 8 cells per row, so a[8 + 1] is the second
            // cell of the second row.
            bool[] a = LensMask.Make(left, 8, 2), b = LensMask.Make(right, 8, 2);
            Assert.True(a[1] && a[8 + 1]);
            Assert.False(a[6] || a[7] || a[8 + 7]);
            Assert.True(b[6] || b[7]);
            Assert.InRange(LensMask.Density(a), 0.1, 0.6);
            Assert.Equal(0, LensMask.Diff(a, a));
            Assert.Equal(1, LensMask.Diff(a, b));
            Assert.Equal(1, LensMask.Diff(a, LensMask.Make(left, 4, 2)));
        }
    }

    [Fact]
    public void SameFrameSeesRepeatsAndIsUniformSeesMarks() {
        // SameFrame is expected to return false for a new bitmap, true for the same unchanged
        // pixels seen again, and false after a changed pixel or a different size.
        SubtitlePixels13 pixels = new SubtitlePixels13();
        using (Bitmap one = new Bitmap(50, 20))
        using (Bitmap wider = new Bitmap(60, 20)) {
            Assert.True(SubtitlePixels13.IsUniform(one));
            Assert.False(pixels.SameFrame(one));
            Assert.True(pixels.SameFrame(one));
            one.SetPixel(49, 19, Color.Red);
            Assert.False(SubtitlePixels13.IsUniform(one));
            Assert.False(pixels.SameFrame(one));
            Assert.False(pixels.SameFrame(wider));
        }
    }

    [Fact]
    public void TraceRecordsASessionAndDropsLateEvents() {
        string root = Path.Combine(Path.GetTempPath(), "trace-" + Guid.NewGuid().ToString("N"));
        SubtitleTrace.TestCapture = rect => new Bitmap(rect.Width, rect.Height);
        try {
            // The second Start opens a new session, and the first session's id, kept in old, posts
            // an event that must not reach the new events.jsonl.
            SubtitleTrace.Start(root, new Rectangle(0, 0, 40, 20), new Rectangle(0, 30, 40, 20));
            string old = SubtitleTrace.SessionId;
            string folder = SubtitleTrace.Start(root, new Rectangle(0, 0, 40, 20), Rectangle.Empty);
            SubtitleTrace.EventFor(old, "late", "", "");
            using (Bitmap picture = new Bitmap(30, 10)) Assert.Equal("ocr/0000001.png", SubtitleTrace.OcrImage(SubtitleTrace.SessionId, picture, "area", "text"));
            Thread.Sleep(400);
            SubtitleTrace.Stop();
            string events = File.ReadAllText(Path.Combine(folder, "events.jsonl"));
            foreach (string kind in new[] { "start", "sample", "ocr_image", "stop" }) Assert.Contains("\"kind\":\"" + kind + "\"", events);
            Assert.DoesNotContain("late", events);
            Assert.True(File.Exists(Path.Combine(folder, "ocr", "0000001.png")));
            Assert.Contains("\"state\":\"stopped\"", File.ReadAllText(Path.Combine(folder, "status.json")));
        } finally { SubtitleTrace.TestCapture = null; Directory.Delete(root, true); }
    }
}
