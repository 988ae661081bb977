/*
 * Integration tests that run the built program's self-test to get its bundled OCR files, then
 * check CyvetiaOcr's text reading, row detection, row cache and refusals on bitmaps the tests draw
 * themselves. OcrFiles is an xUnit class fixture, so its constructor runs once and every test in
 * OcrTests relies on Configure and Warm having already run against the extracted folder. Lines
 * renders text as antialiased paths, and each test compares the recognised text or row boxes with
 * what it drew. The tests share CyvetiaOcr's static state, such as its cache and Trace, and reset
 * that state themselves where a test depends on it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using Xunit;

/// <summary>
/// Runs the built program's self-test once, which extracts the bundled OCR files before it stops
/// at the script, then points CyvetiaOcr at them as the UI script does.
/// </summary>
public class OcrFiles {
    /// <summary>
    /// A new GUID in "N" form (32 hex digits, no dashes) gives each fixture its own empty temp
    /// folder, so files from an earlier run are never read.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "ocr-" + Guid.NewGuid().ToString("N"));
    public OcrFiles() {
        // The root is quoted so a temp path with spaces stays one argument; the wait is capped at
        // 120000 ms, two minutes.
        using (Process p = Process.Start(new ProcessStartInfo(typeof(CyvetiaOcr).Assembly.Location, "--self-test \"" + Root + "\"") { UseShellExecute = false })) p.WaitForExit(120000);
        CyvetiaOcr.Configure(Path.Combine(Root, "thai-ocr"));
        CyvetiaOcr.Warm("en");
    }
}

public class OcrTests : IClassFixture<OcrFiles> {
    readonly OcrFiles files;
    public OcrTests(OcrFiles files) { this.files = files; }

    /// <summary>
    /// Line i is placed at x 20 and y 20 + i * (int)(size * 1.8), so size 40 puts lines at 20, 92
    /// and 164. The outline pen, size / 6 wide, is drawn before the fill, so the fill covers the
    /// inner half of the stroke and leaves a dark rim. The caller owns the returned bitmap.
    /// </summary>
    static Bitmap Lines(int width, int height, Color back, Color ink, Color? outline, string font, float size, params string[] lines) {
        Bitmap bmp = new Bitmap(width, height);
        using (Graphics g = Graphics.FromImage(bmp))
        using (FontFamily family = new FontFamily(font)) {
            g.Clear(back);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            for (int i = 0; i < lines.Length; i++) using (GraphicsPath path = new GraphicsPath()) {
                path.AddString(lines[i], family, 0, size, new Point(20, 20 + i * (int)(size * 1.8)), StringFormat.GenericDefault);
                if (outline != null) using (Pen pen = new Pen(outline.Value, size / 6)) g.DrawPath(pen, path);
                using (Brush brush = new SolidBrush(ink)) g.FillPath(brush, path);
            }
        }
        return bmp;
    }

    [Fact]
    public void TheSelfTestRunsTheStartUpToTheScriptEngine() {
        Assert.Contains("Theme", File.ReadAllText(Path.Combine(files.Root, "config.json")));
        Assert.StartsWith("#", File.ReadAllText(Path.Combine(files.Root, "glossary.txt")).TrimStart('\uFEFF'));
        string outcome = File.ReadAllText(Path.Combine(files.Root, "self-test.txt"));
        Assert.StartsWith("System.Exception: Application pipeline failed ---> System.NotSupportedException", outcome);
    }

    /// <summary>
    /// Each line's text is followed by "\n", so lines "a" and "b" give "a\nb\n", and a result with
    /// no lines gives "".
    /// </summary>
    static string Joined(CyvetiaResult result) {
        string text = "";
        foreach (var line in result.Lines) text += line.Text + "\n";
        return text;
    }

    [Fact]
    public void ReadStoryReadsOutlinedDialogueOverABusyBackground() {
        // The frame's background is transparent, so drawing it over the busy bitmap adds only the
        // outlined glyphs.
        using (Bitmap frame = Lines(900, 200, Color.Transparent, Color.White, Color.Black, "DejaVu Sans", 40, "Where are you going?", "The village is that way."))
        using (Bitmap busy = new Bitmap(900, 200)) {
            // Seed 1 draws the same 300 rectangles on every run, which keeps the test repeatable.
            // Each channel lies between 40 and 199, so no rectangle is as white or as black as the
            // text.
            Random random = new Random(1);
            using (Graphics g = Graphics.FromImage(busy)) {
                g.Clear(Color.SteelBlue);
                for (int i = 0; i < 300; i++) using (Brush brush = new SolidBrush(Color.FromArgb(random.Next(40, 200), random.Next(40, 200), random.Next(40, 200))))
                    g.FillRectangle(brush, random.Next(900), random.Next(200), random.Next(10, 80), random.Next(10, 60));
                g.DrawImage(frame, 0, 0);
            }
            // Live reading sees a frame again: a row that got no time in the first read's budget
            // is read in the next, with the pass that won first.
            CyvetiaOcr.ReadStory(busy, "en");
            var result = CyvetiaOcr.ReadStory(busy, "en");
            Assert.Equal(2, result.Lines.Length);
            Assert.Equal("Where are you going?", result.Lines[0].Text);
            Assert.Equal("The village is that way.", result.Lines[1].Text);
        }
    }

    [Fact]
    public void ReadTakesALineProfileAndTheThaiModel() {
        // The third argument selects the "line" profile.
        using (Bitmap line = Lines(700, 100, Color.White, Color.Black, null, "DejaVu Sans", 32, "Hello, welcome to the village."))
            Assert.Equal("Hello, welcome to the village.", CyvetiaOcr.Read(line, "en", "line").Lines[0].Text);
        // Only part of the Thai word is checked, because the test needs the model to find that
        // part and not necessarily the whole string.
        using (Bitmap thai = Lines(600, 110, Color.White, Color.Black, null, "Loma", 40, "สวัสดีครับ"))
            Assert.Contains("สวัสดี", Joined(CyvetiaOcr.Read(thai, "th")));
    }

    [Fact]
    public void ReadVerticalReadsAJapaneseColumn() {
        using (Bitmap column = new Bitmap(160, 420))
        using (Font font = new Font("IPAGothic", 40, GraphicsUnit.Pixel)) {
            using (Graphics g = Graphics.FromImage(column)) {
                g.Clear(Color.White);
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                string text = "日本語の文章";
                // Each character sits 62 pixels below the last at x 55, so the sixth starts at y
                // 330 and ends near 370, inside the 420-pixel column.
                for (int i = 0; i < text.Length; i++) g.DrawString(text[i].ToString(), font, Brushes.Black, 55, 20 + i * 62);
            }
            Assert.Contains("日本", Joined(CyvetiaOcr.ReadVertical(column)));
        }
    }

    [Fact]
    public void DetectRowsGivesOneBoxALineTopToBottom() {
        using (Bitmap frame = Lines(900, 260, Color.Black, Color.White, Color.Black, "DejaVu Sans", 40, "First line of text", "Second line here", "And the third one")) {
            Rectangle[] rows = CyvetiaOcr.DetectRows(frame);
            Assert.Equal(3, rows.Length);
            // With size 40, line i starts at y 20 + i * 72, and about 30 pixels lower runs through
            // its glyphs. Each box must span that y, which also checks that the boxes come in
            // top-to-bottom order.
            for (int i = 0; i < 3; i++) Assert.True(rows[i].Top <= 20 + i * 72 + 30 && rows[i].Bottom >= 20 + i * 72 + 30, rows[i].ToString());
        }
    }

    [Fact]
    public void AFrameReadAgainComesFromTheRowCache() {
        using (Bitmap frame = Lines(900, 120, Color.Black, Color.White, Color.Black, "DejaVu Sans", 40, "Keep this one cached")) {
            // Clearing first means cache hits left over from other tests cannot make this test
            // pass.
            CyvetiaOcr.ClearCache();
            string first = Joined(CyvetiaOcr.ReadStory(frame, "en"));
            long hits = CyvetiaOcr.CacheHits;
            // A row's reading is served once two reads have agreed on it.
            Assert.Equal(first, Joined(CyvetiaOcr.ReadStory(frame, "en")));
            Assert.Equal(first, Joined(CyvetiaOcr.ReadStory(frame, "en")));
            Assert.True(CyvetiaOcr.CacheHits > hits);
            CyvetiaOcr.ClearCache();
            hits = CyvetiaOcr.CacheHits;
            Assert.Equal(first, Joined(CyvetiaOcr.ReadStory(frame, "en")));
            // After ClearCache, a read gives the same text but adds no hit.
            Assert.Equal(hits, CyvetiaOcr.CacheHits);
        }
    }

    [Fact]
    public void MissingModelsOtherFoldersAndHugeImagesAreRefused() {
        using (Bitmap line = Lines(400, 80, Color.White, Color.Black, null, "DejaVu Sans", 30, "Again"))
        using (Bitmap huge = new Bitmap(CyvetiaOcr.MaxImageDimension + 1, 4)) {
            Assert.Throws<FileNotFoundException>(() => CyvetiaOcr.Read(line, "fr"));
            // The temp root holds no OCR files, so Configure must refuse it.
            Assert.Throws<InvalidOperationException>(() => CyvetiaOcr.Configure(Path.GetTempPath()));
            Assert.Throws<ArgumentException>(() => CyvetiaOcr.Read(huge, "en"));
            CyvetiaOcr.Read(line, "en");
            CyvetiaOcr.Shutdown();
            // A read after Shutdown still works, so engines are set up again when needed.
            Assert.Equal("Again", CyvetiaOcr.Read(line, "en", "line").Lines[0].Text);
        }
        // Shutdown between a read's Get and its gate: the read goes on with new engines.
        using (Bitmap frame = Lines(900, 120, Color.Black, Color.White, Color.Black, "DejaVu Sans", 40, "Read after shutdown")) {
            CyvetiaOcr.ClearCache();
            // The hook clears Trace before it calls Shutdown, so it fires only once, even if
            // Shutdown itself reports further steps.
            CyvetiaOcr.Trace = delegate(string step) { if (step.StartsWith("scan")) { CyvetiaOcr.Trace = null; CyvetiaOcr.Shutdown(); } };
            // The finally block resets Trace, so a failed assertion does not leave the hook active
            // for other tests.
            try { Assert.Equal("Read after shutdown\n", Joined(CyvetiaOcr.ReadStory(frame, "en"))); } finally { CyvetiaOcr.Trace = null; }
        }
    }
}
