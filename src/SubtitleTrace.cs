/*
 * Records a trace of one live session at a time into a new folder under a given root. A background
 * thread captures the source and output rectangles about every 100 ms as JPEGs under screen, saves
 * queued recognised-text images as PNGs under ocr, and appends one JSON object per line to
 * events.jsonl. The public static calls read the active session under a shared lock and forward to
 * it, so callers on any thread only enqueue work while the worker does all screen and disk I/O.
 * Start replaces any running session, and calls that carry a session id are ignored once that
 * session is no longer active.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

public static class SubtitleTrace
{
    /// <summary>
    /// Guards only the active reference; each session's own state has a separate lock.
    /// </summary>
    private static readonly object gate = new object();
    private static Session active;
    /// <summary>
    /// When set, Capture calls this instead of grabbing the screen, so a caller can supply the
    /// bitmap for a rectangle.
    /// </summary>
    public static Func<Rectangle, Bitmap> TestCapture;
    public static string SessionId { get { lock (gate) return active == null ? "" : active.Id; } }
    public static string Folder { get { lock (gate) return active == null ? "" : active.Directory; } }
    public static bool Running { get { lock (gate) return active != null; } }
    /// <summary>
    /// Returns -1 when nothing is recording, so 0 means a session that has only just started.
    /// </summary>
    public static long Milliseconds { get { lock (gate) return active == null ? -1 : active.Elapsed; } }

    /// <summary>
    /// Stops the previous session first, waiting on its worker, so at most one session writes at a
    /// time. If the constructor throws, active stays null. The session is published before its
    /// worker starts, and the new folder path is returned.
    /// </summary>
    public static string Start(string root, Rectangle source, Rectangle output)
    {
        Stop();
        var session = new Session(root, source, output);
        lock (gate) active = session;
        session.Start();
        return session.Directory;
    }

    public static void Areas(Rectangle source, Rectangle output)
    {
        Session current; lock (gate) current = active; if (current != null) current.Areas(source, output);
    }
    public static void Event(string kind, string text, string detail)
    {
        Session current; lock (gate) current = active; if (current != null) current.Event(kind, text, detail);
    }
    /// <summary>
    /// The id check drops late events from a stopped or replaced session, for example a result that
    /// finishes after Start was called again.
    /// </summary>
    public static void EventFor(string id, string kind, string text, string detail)
    {
        Session current; lock (gate) current = active;
        if (current != null && current.Id == id) current.Event(kind, text, detail);
    }
    public static string OcrImage(string id, Bitmap picture, string area)
    {
        return OcrImage(id, picture, area, null);
    }
    public static string OcrImage(string id, Bitmap picture, string area, string text)
    {
        return OcrImage(id, picture, area, text, -1);
    }
    /// <summary>
    /// Returns the queued relative path, such as "ocr/0000001.png". It returns "" when the id does
    /// not match, the session is stopping, the image repeats, or the queue is full. A capturedAt
    /// below 0 means the session clock at enqueue time is used.
    /// </summary>
    public static string OcrImage(string id, Bitmap picture, string area, string text, long capturedAt)
    {
        Session current; lock (gate) current = active;
        return current != null && current.Id == id ? current.Image(picture, area, text, capturedAt) : "";
    }
    public static void Stop()
    {
        // Clearing active inside the lock and stopping outside it keeps gate from being held
        // during the worker join, which can take up to 2.5 seconds.
        Session current; lock (gate) { current = active; active = null; }
        if (current != null) current.Stop();
    }

    /// <summary>
    /// One pending PNG; Picture is a clone owned by the worker, which disposes it after saving.
    /// </summary>
    private sealed class ImageJob { public Bitmap Picture; public string Path; public string Area; public long At; }

    private sealed class Session
    {
        public readonly string Id = Guid.NewGuid().ToString("N");
        public readonly string Directory;
        private readonly object sync = new object();
        private readonly Queue<string> events = new Queue<string>();
        private readonly Queue<ImageJob> images = new Queue<ImageJob>();
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private readonly Thread worker;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly StreamWriter log;
        private readonly ImageCodecInfo jpeg;
        private readonly DateTime startedUtc = DateTime.UtcNow;
        private Rectangle source;
        private Rectangle output;
        private bool running = true;
        private int imageId;
        private int sampleId;
        private int droppedImages;
        private int droppedEvents;
        private long nextSample;
        private string lastOcrText;
        private long lastOcrImage = -1000;

        public long Elapsed { get { return clock.ElapsedMilliseconds; } }

        public Session(string root, Rectangle src, Rectangle dst)
        {
            // The folder name is the local time as year-month-day_hour-minute-second, an
            // underscore, then the first six of the 32 hex characters of Id.
            Directory = Path.Combine(root, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + "_" + Id.Substring(0, 6));
            System.IO.Directory.CreateDirectory(Path.Combine(Directory, "screen"));
            System.IO.Directory.CreateDirectory(Path.Combine(Directory, "ocr"));
            source = src; output = dst;
            // FileShare.ReadWrite lets other processes read events.jsonl while it grows. AutoFlush
            // pushes each line out at once. UTF-8 without a BOM keeps the first line plain JSON.
            log = new StreamWriter(new FileStream(Path.Combine(Directory, "events.jsonl"), FileMode.Create, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false));
            log.AutoFlush = true;
            // If no JPEG encoder is found, jpeg stays null and Save falls back to the default JPEG
            // save.
            foreach (var encoder in ImageCodecInfo.GetImageEncoders()) if (encoder.MimeType == "image/jpeg") jpeg = encoder;
            // Overwrites root\latest.txt with the newest session folder path; when that fails, the
            // events log is closed before the exception goes on.
            try { File.WriteAllText(Path.Combine(root, "latest.txt"), Directory, new UTF8Encoding(true)); } catch { log.Dispose(); throw; }
            Status("recording");
            // A background thread does not keep the process alive. It is started only by Start,
            // after the session is published.
            worker = new Thread(Loop); worker.IsBackground = true; worker.Name = "Cyvetia local subtitle evidence";
        }

        /// <summary>
        /// Queuing the start event before starting the worker makes it the first row.
        /// </summary>
        public void Start() { Event("start", "", "sample_interval_ms=100; local_only=true"); worker.Start(); }

        private string Row(string kind, string text, string detail, long at)
        {
            // utc is the session start plus the stopwatch offset, so rows stay ordered even if the
            // wall clock changes.
            return "{\"utc\":" + Q(startedUtc.AddMilliseconds(at).ToString("o")) + ",\"ms\":" + at + ",\"kind\":" + Q(kind) +
                   ",\"text\":" + Q(text) + ",\"detail\":" + Q(detail) + "}";
        }

        public void Event(string kind, string text, string detail)
        {
            lock (sync)
            {
                if (!running) return;
                // At most 8192 rows wait at once; extra ones are counted and reported in the final
                // stop row.
                if (events.Count >= 8192) { droppedEvents++; return; }
                events.Enqueue(Row(kind, text, detail, clock.ElapsedMilliseconds));
            }
            wake.Set();
        }
        public void Areas(Rectangle src, Rectangle dst) { lock (sync) { source = src; output = dst; } }
        public string Image(Bitmap picture, string area, string text, long capturedAt)
        {
            lock (sync)
            {
                if (!running) return "";
                // Suppresses a repeat of the same non-null text within 500 ms without counting it
                // as dropped. For example, "A" accepted at 1000 ms is skipped again at 1300 but
                // accepted at 1500. The -1000 start lets the first image through.
                if (text != null && text == lastOcrText && clock.ElapsedMilliseconds - lastOcrImage < 500) return "";
                // Caps pending bitmaps at 8 to bound memory.
                if (images.Count >= 8) { droppedImages++; return ""; }
                lastOcrText = text;
                lastOcrImage = clock.ElapsedMilliseconds;
                // imageId only advances for accepted images, so the files are numbered without
                // gaps from 0000001.
                string path = "ocr/" + (++imageId).ToString("D7") + ".png";
                // Cloned so the caller can keep or dispose its own bitmap.
                images.Enqueue(new ImageJob { Picture = (Bitmap)picture.Clone(), Path = path, Area = area, At = capturedAt >= 0 ? capturedAt : clock.ElapsedMilliseconds });
                wake.Set();
                return path;
            }
        }
        private void Save(Bitmap picture, string path)
        {
            // The extension picks the format: ocr paths are lossless PNG, and screen samples are
            // JPEG at quality 65.
            if (path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) picture.Save(path, ImageFormat.Png);
            else using (EncoderParameters parameters = new EncoderParameters(1))
            {
                parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 65L);
                if (jpeg == null) picture.Save(path, ImageFormat.Jpeg); else picture.Save(path, jpeg, parameters);
            }
        }
        /// <summary>
        /// Disposes the new bitmap if the copy throws, so the caller only ever owns a returned
        /// bitmap.
        /// </summary>
        private Bitmap Capture(Rectangle rect)
        {
            Func<Rectangle, Bitmap> fake = TestCapture;
            if (fake != null) return fake(rect);
            var result = new Bitmap(rect.Width, rect.Height, PixelFormat.Format32bppArgb);
            try
            {
                using (Graphics graphics = Graphics.FromImage(result)) graphics.CopyFromScreen(rect.Location, Point.Empty, rect.Size);
                return result;
            }
            catch { result.Dispose(); throw; }
        }
        private void Sample(Rectangle rect, string suffix, int id, long at)
        {
            // An empty rectangle skips that half of the sample without any log row.
            if (rect.Width <= 0 || rect.Height <= 0) return;
            Bitmap picture;
            // Checking running and capturing under the same lock means no capture begins after
            // Stop has cleared running.
            lock (sync) { if (!running) return; picture = Capture(rect); }
            using (picture)
            {
                // Both captures of one tick share an id, for example screen/0000012_source.jpg and
                // screen/0000012_thai.jpg.
                string name = "screen/" + id.ToString("D7") + "_" + suffix + ".jpg";
                Save(picture, Path.Combine(Directory, name));
                // The worker writes sample rows directly, so they bypass the event queue and its
                // cap.
                log.WriteLine(Row("sample", name, "area=" + rect.ToString(), at));
            }
        }
        /// <summary>
        /// Each pass drains every queued event, takes a sample if one is due, saves at most one OCR
        /// image, then waits.
        /// </summary>
        private void Loop()
        {
            try
            {
                while (true)
                {
                    string[] pending; ImageJob job; Rectangle src, dst; bool keep;
                    lock (sync)
                    {
                        // Takes a snapshot under the lock so the slow file and screen work below
                        // runs without blocking callers.
                        keep = running; src = source; dst = output;
                        pending = events.ToArray(); events.Clear();
                        job = images.Count > 0 ? images.Dequeue() : null;
                    }
                    foreach (string row in pending) log.WriteLine(row);
                    // Sampling ends once Stop clears running, but queued events and images still
                    // drain.
                    if (keep && clock.ElapsedMilliseconds >= nextSample)
                    {
                        // The next tick is scheduled 100 ms after the actual capture time, so a
                        // slow capture delays later samples rather than causing a burst.
                        long at = clock.ElapsedMilliseconds; nextSample = at + 100;
                        int id = ++sampleId;
                        // Any failure is logged as capture_error and the loop continues. If the
                        // source capture throws, the output capture is skipped for that tick.
                        try { Sample(src, "source", id, at); Sample(dst, "thai", id, at); }
                        catch (Exception ex) { log.WriteLine(Row("capture_error", "", ex.Message, at)); }
                    }
                    if (job != null) using (job.Picture)
                    {
                        try { Save(job.Picture, Path.Combine(Directory, job.Path)); log.WriteLine(Row("ocr_image", job.Path, job.Area, job.At)); }
                        catch (Exception ex) { log.WriteLine(Row("save_error", job.Path, ex.Message, job.At)); }
                    }
                    // Exits only after a stop request with both queues empty. New items are
                    // already refused once running is false, so the queues can only shrink.
                    lock (sync) { if (!keep && images.Count == 0 && events.Count == 0) break; }
                    // Skips the wait after saving an image, so a backlog is written back to back.
                    // Otherwise it waits until the next sample, clamped to 1..100 ms, or until
                    // wake is set.
                    if (job == null) wake.WaitOne((int)Math.Max(1, Math.Min(100, nextSample - clock.ElapsedMilliseconds)));
                }
                log.WriteLine(Row("stop", "", "dropped_images=" + droppedImages + "; dropped_events=" + droppedEvents, clock.ElapsedMilliseconds));
            }
            catch (Exception ex) { try { log.WriteLine(Row("recorder_error", "", ex.ToString(), clock.ElapsedMilliseconds)); } catch {} }
            finally { log.Dispose(); Status("stopped"); }
        }
        /// <summary>
        /// Overwrites status.json with the current counters and ignores any failure. It is written
        /// as "recording" in the constructor and "stopped" when the loop ends.
        /// </summary>
        private void Status(string state)
        {
            try
            {
                string file = Path.Combine(Directory, "status.json");
                File.WriteAllText(file, "{\"state\":" + Q(state) + ",\"session\":" + Q(Id) + ",\"pid\":" + Process.GetCurrentProcess().Id +
                    ",\"elapsed_ms\":" + clock.ElapsedMilliseconds + ",\"samples\":" + sampleId + ",\"ocr_images\":" + imageId +
                    ",\"dropped_images\":" + droppedImages + ",\"dropped_events\":" + droppedEvents + "}", new UTF8Encoding(false));
            }
            catch {}
        }
        /// <summary>
        /// Waits at most 2.5 s for the worker and returns even if draining is still under way.
        /// </summary>
        public void Stop() { lock (sync) running = false; wake.Set(); worker.Join(2500); }
    }

    private static string Q(string value)
    {
        string text = value ?? ""; StringBuilder result = new StringBuilder("\"");
        foreach (char c in text)
        {
            if (c == '\\') result.Append("\\\\"); else if (c == '"') result.Append("\\\"");
            else if (c == '\n') result.Append("\\n"); else if (c == '\r') result.Append("\\r");
            else if (c == '\t') result.Append("\\t"); else if (c < 32) result.Append("\\u" + ((int)c).ToString("x4"));
            else result.Append(c);
        }
        return result.Append('"').ToString();
    }
}

/// <summary>
/// A small captionless topmost tool window with one centred white label on a dark red background.
/// ShowWithoutActivation keeps it from taking focus, and the manual start position leaves placement
/// to whoever sets Location.
/// </summary>
public sealed class SubtitleTraceBadge : Form
{
    protected override bool ShowWithoutActivation { get { return true; } }
    protected override CreateParams CreateParams
    {
        get { CreateParams r = base.CreateParams; r.ExStyle |= 0x00000080 | 0x08000000; return r; }
    }
    public SubtitleTraceBadge()
    {
        FormBorderStyle = FormBorderStyle.FixedToolWindow; ControlBox = false; ShowInTaskbar = false;
        TopMost = true; StartPosition = FormStartPosition.Manual; ClientSize = new Size(370, 28);
        BackColor = Color.FromArgb(100, 25, 35);
        Label label = new Label { Dock = DockStyle.Fill, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleCenter,
            Text = "กำลังเก็บภาพทดสอบซับ • กดหยุดแปลเพื่อหยุดเก็บ" };
        label.Font = new Font("Segoe UI", 9F); Controls.Add(label);
    }
}
