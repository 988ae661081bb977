/*
 * Turns captured frames into recognised text lines by driving Tesseract through its C API, loaded
 * at run time from the model folder given to Configure. ReadStory is the main path. FindRows
 * labels bright glyph parts edged by dark ink and groups them into at most eight candidate rows;
 * ReadStoryCore then sends each row either to the row cache or to ReadRow, which prepares the crop
 * several ways, scores each reading and keeps the lines that pass its filters. Engines are kept
 * per language in a Context: the main engine is used only under the context's Gate, and extra
 * engines are built in the background and lent out from an idle stack. Read and ReadVertical are
 * simpler entry points for whole images and Japanese vertical columns, and the Features bits
 * switch single heuristics on or off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// All state is static, so every caller in the process shares the engines, the row cache, the
/// feature bits and the tuning fields.
/// </summary>
public static class CyvetiaOcr {
    /// <summary>
    /// Read and ReadVertical reject any input wider or taller than this before touching an engine.
    /// </summary>
    public const int MaxImageDimension = 8192;
    // Drop unaligned rows and rank the rest by their aligned glyphs.
    public const int FeatureRank = 1;
    // Stop trying passes once the outcome is clear; try the last winning pass early.
    public const int FeatureEarlyStop = 2;
    /// <summary>
    /// Makes ReadRow try the "glyphs" pass first, which reads an image CleanRow rebuilds from the
    /// row's kept parts, ahead of the profiles that recolour the camera crop.
    /// </summary>
    public const int FeatureCleanGlyphs = 4;
    // Reuse an earlier reading of an unchanged row.
    public const int FeatureRowCache = 8;
    // Do not fall back to a whole-image read when no row produced text.
    public const int FeatureNoBlankFallback = 16;
    /// <summary>
    /// Consulted only when FeatureNoBlankFallback is off: the whole-image fallback then also needs
    /// at least one detected row. This bit is not in the default Features.
    /// </summary>
    public const int FeatureFallbackOnlyWithRows = 32;
    // Join row pieces on one baseline and fit the row boxes to their glyphs.
    public const int FeatureTightRows = 64;
    // Keep tall parts crossing the core band in the cleaned glyph crop.
    public const int FeatureBandClip = 128;
    /// <summary>
    /// In FindRows, lets a bright pixel away from dark ink still count as text when a much darker
    /// pixel lies close by.
    /// </summary>
    public const int FeatureContrastInk = 256;
    /// <summary>
    /// When set, ReadRow accepts rows with eight or more aligned glyphs at a score of 55 instead of
    /// 75, but filters their lines with UsableStrong.
    /// </summary>
    public const int FeatureAdaptiveAccept = 512;
    /// <summary>
    /// Makes CleanRow paint mask pixels and their neighbours in inverted, stretched brightness
    /// instead of plain black on white.
    /// </summary>
    public const int FeatureGrayGlyphs = 1024;
    // Keep an earlier frame's reading of a row when it scored higher.
    public const int FeatureBestOfFrames = 2048;
    // Per word, adopt another pass's reading where it is clearly more confident.
    public const int FeatureWordVote = 4096;
    // Read rows in parallel on extra warm engines.
    public const int FeatureParallelRows = 8192;
    // Drop lines of sparse rows that hold no three-letter run.
    public const int FeatureStrictJunk = 16384;
    // Match cached rows by their letter masks and require repeated agreement
    // on the read text before a cached reading is used.
    public const int FeatureTolerantCache = 32768;
    // Allow wider, sparser parts and bridge letters split in the middle.
    public const int FeatureWordParts = 65_536;
    /// <summary>
    /// Enables the outlined-frame test in FindRows, which keeps short or flat runs lying in a light
    /// frame around dark ink and marks them as short or rescued rows.
    /// </summary>
    public const int FeatureShortRows = 131072;
    /// <summary>
    /// For rescued rows read with the fill profile, lets WordConfidence raise a weak word's
    /// confidence to that of its least confident letter.
    /// </summary>
    public const int FeatureLetterConf = 262144;
    /// <summary>
    /// Drops lines from rows with fewer than eight aligned glyphs when their confidence is under 90
    /// and HasVowelWord finds no plausible word.
    /// </summary>
    public const int FeatureVowelWord = 524288;
    /// <summary>
    /// Absolute model folder, set once by Configure; the tessdata folder and the native libraries
    /// are looked up under it.
    /// </summary>
    public static string Root;
    /// <summary>
    /// Message of the last failure while building extra engines in the background; nothing else
    /// writes it.
    /// </summary>
    public static string LastError = "";
    /// <summary>
    /// Counts completed Read and ReadVertical calls, incremented atomically.
    /// </summary>
    public static long Reads;
    /// <summary>
    /// Guards the contexts dictionary, Root and the one-time library load.
    /// </summary>
    static readonly object loadGate = new object();
    // Tesseract's API instance is not documented as re-entrant; every call for
    // a language holds this language's gate.
    static readonly Dictionary<string, Context> contexts = new Dictionary<string, Context>();
    /// <summary>
    /// Engines per language, the main one included: half the processor count held between one and
    /// two, so at most one extra engine is ever built. Eight cores give 2; one or two cores give 1,
    /// and parallel rows then never get an extra engine.
    /// </summary>
    public static int PoolSize = Math.Max(1, Math.Min(2, Environment.ProcessorCount / 2));
    /// <summary>
    /// Every feature except FeatureFallbackOnlyWithRows and FeatureBandClip is on by default. On
    /// tests bits against this value at each use, so changing it affects reads already running.
    /// </summary>
    public static int Features = FeatureRank | FeatureEarlyStop | FeatureCleanGlyphs | FeatureRowCache | FeatureNoBlankFallback | FeatureTightRows | FeatureContrastInk | FeatureAdaptiveAccept | FeatureGrayGlyphs | FeatureBestOfFrames | FeatureWordVote | FeatureParallelRows | FeatureStrictJunk | FeatureTolerantCache | FeatureWordParts | FeatureShortRows | FeatureLetterConf | FeatureVowelWord;
    /// <summary>
    /// One language's engines. Api is the main engine, used only under Gate and zeroed under Gate
    /// and Idle once Shutdown deleted it; Idle holds extra engines lent out by TakeExtra, Extra
    /// counts how many were built and Growing marks a background build in progress, the last three
    /// read and written under the Idle lock.
    /// </summary>
    private sealed class Context
    {
        public IntPtr Api;
        public string Code;
        public int Extra;
        public bool Growing;
        public readonly object Gate = new object();
        public readonly Stack<IntPtr> Idle = new Stack<IntPtr>();
    }
    /// <summary>
    /// A dark connected mark found by ReadVertical, with inclusive bounds and pixel count. Size is
    /// the longer side: a mark spanning L=10..19 and T=5..34 has Size 30.
    /// </summary>
    private sealed class Mark
    {
        public int Id;
        public int L;
        public int T;
        public int R;
        public int B;
        public int Pixels;
        public int Size { get { return Math.Max(R - L, B - T) + 1; } }
    }
    /// <summary>
    /// A bright component found by FindRows. Id is its index in Scan.Parts and its value in
    /// Scan.Label; Cells holds its pixel counts over a 3×3 grid of the box, filled only for parts
    /// that pass the size filters, and SameGlyph compares them.
    /// </summary>
    private sealed class Glyph
    {
        public Rectangle Bounds;
        public int Pixels;
        public int Id;
        public int[] Cells;
    }
    /// <summary>
    /// Glyphs of similar height gathered around a running mean centre line; Height is the tallest
    /// member seen.
    /// </summary>
    private sealed class TextBand
    {
        public double Center;
        public double Height;
        public List<Glyph> Glyphs = new List<Glyph>();
    }
    /// <summary>
    /// A candidate text row. Box is the crop rectangle, Core the glyphs Measure found on a shared
    /// size and baseline, Aligned their count and Order the row's final position; Rescue and Short
    /// record that the outlined-frame test alone kept the row.
    /// </summary>
    private sealed class Row
    {
        public Rectangle Box;
        public int Aligned;
        public double GlyphHeight;
        public int Order;
        public bool Rescue;
        public bool Short;
        public List<Glyph> Glyphs = new List<Glyph>();
        public List<Glyph> Core = new List<Glyph>();
    }
    /// <summary>
    /// FindRows output for one frame: Label maps each pixel to its part index or -1, Lum holds
    /// luminance, Parts lists every component found, including those too small for glyphs, and Rows
    /// the ranked candidate rows.
    /// </summary>
    private sealed class Scan
    {
        public int W;
        public int H;
        public int[] Label;
        public byte[] Lum;
        public List<Glyph> Parts = new List<Glyph>();
        public List<Row> Rows = new List<Row>();
    }
    /// <summary>
    /// A remembered row reading. W and H are the frame size it came from; Lines are deep copies in
    /// frame coordinates, empty for a row remembered as scenery. Agree counts consecutive reads
    /// that gave the same Key, and Masks with Boxes keep the letter masks of up to TolerantFrames
    /// of those reads.
    /// </summary>
    private sealed class CachedRow
    {
        public int W;
        public int H;
        public Rectangle Box;
        public double GlyphHeight;
        public List<Glyph> Core;
        public CyvetiaLine[] Lines;
        public double Score;
        public long Stamp;
        public int Agree;
        public string Key;
        public List<bool[]> Masks = new List<bool[]>();
        public List<Rectangle> Boxes = new List<Rectangle>();
    }
    /// <summary>
    /// One row's work item for ReadStoryCore: its own crop, the cached reading it may fall back to,
    /// the pass count and the accepted lines keyed by their top Y. Log is created only when Trace
    /// is set.
    /// </summary>
    private sealed class RowJob
    {
        public Row Row;
        public Bitmap Crop;
        public CachedRow Prior;
        public int Passes;
        public List<string> Log;
        public List<KeyValuePair<double, CyvetiaLine>> Lines = new List<KeyValuePair<double, CyvetiaLine>>();
    }
    /// <summary>
    /// Serialises engine construction, whether it comes from Get or from the background builder in
    /// Grow.
    /// </summary>
    static readonly object initGate = new object();
    /// <summary>
    /// Also seeds the dark-ink map in FindRows that bright text must lie near.
    /// </summary>
    public static int InkDark = 85;    // grayscale below this counts as ink
    /// <summary>
    /// ColMax and ColMin apply to grey pixels in FindRows outside loose mode; ReadStory compares
    /// them with the loose values 145 and 80 to decide whether a busy frame can be scanned a second
    /// way.
    /// </summary>
    public static int ColMax = 200;    // coloured ink: highest channel at least
    public static int ColMin = 160;    // lowest channel at least
    public static int PastelSat = 45;
    public static int PastelMin = 110;
    public static int GreyBand = 40;   // channel spread below this counts as grey
    /// <summary>
    /// Highest share of differing mask pixels for SameLetters to call a row unchanged; also the
    /// tolerance of its up-front ink count check.
    /// </summary>
    public static double CacheRowLimit = 0.12;
    /// <summary>
    /// Highest share of changed pixels allowed in any letter-wide window of that comparison.
    /// </summary>
    public static double CacheWindowLimit = 0.3;
    /// <summary>
    /// Set by ReadStory around a scan to lower FindRows' grey thresholds to 145 and 80; being
    /// thread-static, it affects only scans on the calling thread.
    /// </summary>
    [ThreadStatic] static bool loose;
    /// <summary>
    /// Part count and pixel area of the last scan on this thread, written by ReadStoryCore for its
    /// busy test.
    /// </summary>
    [ThreadStatic] static int lastParts;
    [ThreadStatic] static int lastArea;
    /// <summary>
    /// True only while ReadRow runs the fill pass of a rescued row, so WordConfidence may use
    /// letter confidence; reset in a finally block.
    /// </summary>
    [ThreadStatic] static bool letterConfNow;
    /// <summary>
    /// Readings shared by all reads and threads; every access holds a lock on this list.
    /// </summary>
    static readonly List<CachedRow> rowCache = new List<CachedRow>();
    /// <summary>
    /// Punctuation trimmed from word ends before Quality judges a word.
    /// </summary>
    static readonly char[] TrimMarks = ".,!?:;\"'-()‘’“”…".ToCharArray();
    /// <summary>
    /// Native entry points: the two libraries are loaded by full path under Root, and each
    /// Tesseract function is bound by name through GetProcAddress.
    /// </summary>
    [DllImport("kernel32", EntryPoint = "LoadLibraryEx", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
    [DllImport("kernel32", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi)]
    static extern IntPtr GetProcAddress(IntPtr module, string name);
    [DllImport("kernel32", EntryPoint = "GetShortPathName", CharSet = CharSet.Unicode)]
    static extern uint GetShortPathName(string path, StringBuilder output, uint size);
    /// <summary>
    /// Delegate types for the Tesseract C functions, all cdecl; each is bound once in Get through
    /// Fn.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr Create();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Init(IntPtr api, IntPtr path, IntPtr language);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void VoidApi(IntPtr api);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void IntApi(IntPtr api, int value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Variable(IntPtr api, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.LPStr)] string value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void Image(IntPtr api, IntPtr bytes, int w, int h, int channels, int stride);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Recognize(IntPtr api, IntPtr monitor);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr Iterator(IntPtr api);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr Page(IntPtr iterator);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr Text(IntPtr iterator, int level);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate float Confidence(IntPtr iterator, int level);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Next(IntPtr iterator, int level);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Final(IntPtr iterator, int level, int element);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Box(IntPtr iterator, int level, out int l, out int t, out int r, out int b);
    /// <summary>
    /// Module handles and bound functions, set once inside Get under loadGate and shared by every
    /// context.
    /// </summary>
    static IntPtr dll;
    static IntPtr lept;
    static Create create;
    static Init init;
    static VoidApi clear, delete, end, deleteText, deleteIterator;
    static IntApi mode;
    static IntApi resolution;
    static Variable variable;
    static Image image;
    static Recognize recognize;
    static Iterator iterator;
    static Page page;
    static Text text;
    static Confidence confidence;
    static Next next;
    static Final final;
    static Box box;
    /// <summary>
    /// Looks up an export of the recognizer library and wraps it in the delegate type T; a missing
    /// export throws, so Get fails before any engine is created.
    /// </summary>
    private static T Fn<T>(string name) where T : class {
        IntPtr ptr = GetProcAddress(dll, name);
        if (ptr == IntPtr.Zero) throw new InvalidOperationException("Missing recognizer function: " + name);
        return (T)(object)Marshal.GetDelegateForFunctionPointer(ptr, typeof(T));
    }
    /// <summary>
    /// Maps a culture or model code to a model name: "en-US" gives "eng", "ja" or "jpn" gives
    /// "jpn", and null or empty gives "eng". Other codes, such as "jpn_vert" or "fr", come back
    /// lowercased and otherwise unchanged, so they must name a model file themselves.
    /// </summary>
    public static string Language(string code) {
        if (string.IsNullOrEmpty(code)) return "eng";
        code = code.ToLowerInvariant();
        if (code.StartsWith("en")) return "eng";
        if (code.StartsWith("ja") || code == "jpn") return "jpn";
        if (code.StartsWith("zh") || code == "chi_sim") return "chi_sim";
        if (code.StartsWith("ko") || code == "kor") return "kor";
        if (code.StartsWith("th")) return "tha";
        return code;
    }
    /// <summary>
    /// Sets the model root once. A later call with the same folder, in any letter case, is
    /// accepted, while a different folder throws.
    /// </summary>
    public static void Configure(string root) {
        if (string.IsNullOrEmpty(root)) throw new ArgumentException("OCR model folder is required");
        lock (loadGate) {
            if (Root != null && !string.Equals(Path.GetFullPath(root), Root, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidOperationException("OCR root cannot change while engines are active");
            }
            Root = Path.GetFullPath(root);
        }
    }
    /// <summary>
    /// True when the model file for the mapped code exists under the tessdata folder of Root; false
    /// before Configure.
    /// </summary>
    public static bool Available(string code) {
        return Root != null && File.Exists(Path.Combine(Path.Combine(Root, "tessdata"), Language(code) + ".traineddata"));
    }
    /// <summary>
    /// Copies a string as NUL-terminated UTF-8 into unmanaged memory; the caller owns the block and
    /// must free it with FreeHGlobal.
    /// </summary>
    private static IntPtr Utf8(string s) {
        byte[] b = Encoding.UTF8.GetBytes(s + "\0");
        IntPtr p = Marshal.AllocHGlobal(b.Length);
        Marshal.Copy(b, 0, p, b.Length);
        return p;
    }
    /// <summary>
    /// Reads a NUL-terminated UTF-8 string from native memory without taking ownership, since
    /// callers free it with deleteText. A zero pointer gives an empty string.
    /// </summary>
    private static string Decode(IntPtr ptr) {
        if (ptr == IntPtr.Zero) return "";
        int len = 0;
        while (Marshal.ReadByte(ptr, len) != 0) len++;
        byte[] b = new byte[len];
        Marshal.Copy(ptr, b, 0, len);
        return Encoding.UTF8.GetString(b);
    }
    /// <summary>
    /// Returns the Context for a language, creating it on first use; the native libraries load and
    /// all functions bind only on the first call that gets this far. Because loadGate is held
    /// through NewApi, the first read of a new language waits for its model to initialise, and so
    /// do lookups of other languages meanwhile.
    /// </summary>
    private static Context Get(string code) {
        code = Language(code);
        lock (loadGate) {
            Context context;
            if (contexts.TryGetValue(code, out context)) return context;
            if (!Available(code)) throw new FileNotFoundException("Cyvetia OCR model is missing: " + code + ".traineddata");
            if (dll == IntPtr.Zero) {
                lept = LoadLibraryEx(Path.Combine(Root, @"x64\leptonica-1.82.0.dll"), IntPtr.Zero, 0x8);
                if (lept == IntPtr.Zero) throw new InvalidOperationException("Cannot load OCR image library: " + Marshal.GetLastWin32Error());
                dll = LoadLibraryEx(Path.Combine(Root, @"x64\tesseract50.dll"), IntPtr.Zero, 0x8);
                if (dll == IntPtr.Zero) throw new InvalidOperationException("Cannot load recognizer: " + Marshal.GetLastWin32Error());
                create = Fn<Create>("TessBaseAPICreate");
                init = Fn<Init>("TessBaseAPIInit3");
                clear = Fn<VoidApi>("TessBaseAPIClear");
                end = Fn<VoidApi>("TessBaseAPIEnd");
                delete = Fn<VoidApi>("TessBaseAPIDelete");
                mode = Fn<IntApi>("TessBaseAPISetPageSegMode");
                resolution = Fn<IntApi>("TessBaseAPISetSourceResolution");
                variable = Fn<Variable>("TessBaseAPISetVariable");
                image = Fn<Image>("TessBaseAPISetImage");
                recognize = Fn<Recognize>("TessBaseAPIRecognize");
                iterator = Fn<Iterator>("TessBaseAPIGetIterator");
                page = Fn<Page>("TessResultIteratorGetPageIterator");
                text = Fn<Text>("TessResultIteratorGetUTF8Text");
                confidence = Fn<Confidence>("TessResultIteratorConfidence");
                next = Fn<Next>("TessPageIteratorNext");
                final = Fn<Final>("TessPageIteratorIsAtFinalElement");
                box = Fn<Box>("TessPageIteratorBoundingBox");
                deleteText = Fn<VoidApi>("TessDeleteText");
                deleteIterator = Fn<VoidApi>("TessResultIteratorDelete");
            }
            // The context is stored only after its main engine initialised, so a failed init
            // leaves no entry and the next call tries again.
            context = new Context { Api = NewApi(code), Code = code };
            contexts.Add(code, context);
            return context;
        }
    }
    /// <summary>
    /// Runs NewApiCore under initGate, so at most one engine initialises at a time across all
    /// languages.
    /// </summary>
    private static IntPtr NewApi(string code) {
        lock (initGate) return NewApiCore(code);
    }
    /// <summary>
    /// Creates and initialises one engine for a language. The model directory is turned into its
    /// short form when GetShortPathName returns one and kept as is when it returns 0; a failed init
    /// deletes the half-built engine before throwing.
    /// </summary>
    private static IntPtr NewApiCore(string code) {
        string modelPath=ModelDirectory(code);
        StringBuilder builder=new StringBuilder(32768); // GetShortPathName 8.3 paths
        if (GetShortPathName(modelPath, builder, (uint)builder.Capacity)>0) modelPath=builder.ToString();
        IntPtr api = create();
        IntPtr dataPath = Utf8(modelPath);
        IntPtr language = Utf8(code);
        int status;
        // The UTF-8 strings are freed in finally, whether init returns or throws.
        try { status = init(api, dataPath, language); } finally { Marshal.FreeHGlobal(dataPath); Marshal.FreeHGlobal(language); }
        if (status != 0) { delete(api); throw new InvalidOperationException("Cyvetia OCR init failed for " + code + ": " + status); }
        // Engine variables: debug output goes to the NUL device, a default resolution is set and
        // inter-word spaces are not preserved.
        variable(api, "debug_file", "NUL");
        variable(api, "user_defined_dpi", "150");
        variable(api, "preserve_interword_spaces", "0");
        return api;
    }
    /// <summary>
    /// Pops up to want idle extra engines for one read and starts Grow when fewer were free; the
    /// caller must hand every engine back through ReturnExtra.
    /// </summary>
    private static List<IntPtr> TakeExtra(Context c, int want) {
        // Creating the remaining engines can take tens of seconds.  Reading
        // must not wait for that; when no warm instance is idle, work returns
        // for the caller, and construction continues in the background.
        var taken = new List<IntPtr>();
        lock (c.Idle) { while (taken.Count < want && c.Idle.Count > 0) taken.Add(c.Idle.Pop()); if (taken.Count < want) Grow(c); }
        return taken;
    }
    /// <summary>
    /// Starts at most one background builder per context, which adds engines to Idle until Extra
    /// reaches PoolSize - 1. Growing is cleared in finally, so after a failed build the next
    /// TakeExtra or Warm call can try again; the failure message goes to LastError.
    /// </summary>
    private static void Grow(Context c) {
        lock (c.Idle) { if (c.Growing || c.Extra >= PoolSize - 1) return; c.Growing = true; }
        ThreadPool.QueueUserWorkItem(delegate {
            try {
                for (;;) {
                    lock (c.Idle) { if (c.Extra >= PoolSize - 1) break; }
                    var a = NewApi(c.Code);
                    lock (c.Idle) { if (c.Api == IntPtr.Zero) { end(a); delete(a); break; } c.Idle.Push(a); c.Extra++; }
                }
            } catch (Exception ex) { LastError = ex.Message; }
            finally { lock (c.Idle) { c.Growing = false; } }
        });
    }
    /// <summary>
    /// Pushes lent engines back on the idle stack, or deletes them once Shutdown closed the context,
    /// and empties the list, so a second call with the same list returns nothing twice.
    /// </summary>
    private static void ReturnExtra(Context c, List<IntPtr> apis) {
        lock (c.Idle) { foreach (var a in apis) if (c.Api == IntPtr.Zero) { end(a); delete(a); } else c.Idle.Push(a); }
        apis.Clear();
    }
    // tesseract uses fopen/ifstream on this; non-ASCII paths fail there even in
    // cp932, so the data directory must be 8.3- or plain-ASCII
    private static string ModelDirectory(string code) {
        string ascii = Path.Combine(Root, "tessdata");
        if (!Regex.IsMatch(ascii, @"[^\u0000-\u007f]")) return ascii;
        string tmp = Path.GetTempPath();
        if (Regex.IsMatch(tmp, @"[^\u0000-\u007f]")) tmp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyvetiaOCR14-cache");
        if (Regex.IsMatch(tmp, @"[^\u0000-\u007f]")) throw new IOException("No ASCII model cache path is available");
        string source = Path.Combine(ascii, code + ".traineddata");
        string hash;
        using (var sha = SHA256.Create()) using (var read = File.OpenRead(source)) hash = BitConverter.ToString(sha.ComputeHash(read)).Replace("-", "");
        string user = WindowsIdentity.GetCurrent().User.Value;
        // The folder is per user by security identifier and per model content by hash, so a
        // changed model lands in a new folder.
        string path = Path.Combine(Path.Combine(tmp, "CyvetiaOCR14-" + user), hash);
        Directory.CreateDirectory(path); string target = Path.Combine(path, code + ".traineddata");
        // The copy is written under a unique temporary name and then moved into place, so a
        // concurrent process never sees a half-written model; when the move fails because another
        // copy arrived first, this one is deleted.
        if (!File.Exists(target)) { string copy = target + "." + Guid.NewGuid().ToString("N") + ".tmp"; File.Copy(source, copy); try { File.Move(copy, target); } catch (IOException) { if (!File.Exists(target)) throw; File.Delete(copy); } }
        // The target is hashed again, so a damaged or partial file is refused with an IOException.
        using (var sha = SHA256.Create()) using (var read = File.OpenRead(target)) if (BitConverter.ToString(sha.ComputeHash(read)).Replace("-", "") != hash) throw new IOException("OCR model cache hash mismatch");
        return path;
    }
    /// <summary>
    /// Creates the language's main engine ahead of the first read and, with parallel rows on,
    /// starts building extra engines in the background.
    /// </summary>
    public static void Warm(string code) {
        var c = Get(code);
        if (On(FeatureParallelRows)) Grow(c);
    }
    /// <summary>
    /// Ends and deletes every idle and main engine of every language. Taking each Gate first waits
    /// for a read that holds the main engine; Api is then zeroed, so a read that got the context
    /// before takes a new one and engines lent or built meanwhile are deleted when they come back.
    /// The native libraries stay loaded, so a later Get builds new engines.
    /// </summary>
    public static void Shutdown() {
        lock (loadGate) {
            foreach (var c in contexts.Values) lock (c.Gate) { end(c.Api); delete(c.Api); lock (c.Idle) { c.Api = IntPtr.Zero; while (c.Idle.Count > 0) { var api = c.Idle.Pop(); end(api); delete(api); } c.Extra = 0; } }
            contexts.Clear();
        }
    }
    public static CyvetiaResult Read(Bitmap input, string language)
    {
        return Read(input, language, "auto");
    }
    /// <summary>
    /// Reads the whole image in one pass on the main engine. The "line" profile uses mode 7 and
    /// "vertical" mode 5; otherwise non-English images up to 600 pixels tall use mode 6 and all
    /// others mode 11. The ratios passed to Run scale boxes back: a 300×100 input is prepared at
    /// 600×200, so every coordinate is multiplied by 0.5.
    /// </summary>
    public static CyvetiaResult Read(Bitmap input, string language, string profile)
    {
        if (input == null) throw new ArgumentNullException("input");
        if (input.Width > MaxImageDimension || input.Height > MaxImageDimension) throw new ArgumentException("OCR image exceeds supported dimensions");
        var w = Stopwatch.StartNew();
        var context = Get(language);
        lock (context.Gate) {
            if (context.Api == IntPtr.Zero) return Read(input, language, profile);
            using (var prepared = Prepare(input, profile)) {
                int psm = profile == "line" ? 7 : profile == "vertical" ? 5 : Language(language) != "eng" && input.Height <= 600 ? 6 : 11;
                var result = Run(context.Api, prepared, (double)input.Width / prepared.Width, (double)input.Height / prepared.Height, psm, Language(language));
                result.Passes = 1;
                result.ElapsedMs = w.ElapsedMilliseconds;
                Interlocked.Increment(ref Reads);
                return result;
            }
        }
    }
    /// <summary>
    /// Reads Japanese vertical columns. It labels dark marks, keeps those that look like letter
    /// bodies on a light ground, joins them into column groups, rebuilds each column as a grey
    /// sheet and reads it with the "jpn_vert" model, giving one CyvetiaLine of a single word per
    /// column. At most 24 columns are read, largest first, and none starts after 2.5 seconds.
    /// </summary>
    public static CyvetiaResult ReadVertical(Bitmap input) {
        if (input == null) throw new ArgumentNullException("input");
        if (input.Width > MaxImageDimension || input.Height > MaxImageDimension) throw new ArgumentException("OCR image exceeds supported dimensions");
        var watch = Stopwatch.StartNew();
        int W = input.Width, H = input.Height;
        var px = new byte[W*H];
        using (var bmp = input.Clone(new Rectangle(0,0,W,H), System.Drawing.Imaging.PixelFormat.Format32bppArgb)) {
            var d = bmp.LockBits(new Rectangle(0,0,W,H), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var b = new byte[d.Stride*H]; int st = d.Stride;
            try { System.Runtime.InteropServices.Marshal.Copy(d.Scan0,b,0,b.Length); } finally { bmp.UnlockBits(d); }
            // Luminance from the blue, green, red byte order of a 32-bit bitmap, weighted 114, 587
            // and 299 per thousand.
            for (int y=0; y<H; y++) for (int x=0; x<W; x++) { int o=y*st+x*4; px[y*W+x]=(byte)((b[o]*114+b[o+1]*587+b[o+2]*299)/1000); }
        }
        var label = new int[W*H];
        var q = new int[W*H];
        var marks = new List<Mark>();
        // Largest mark side allowed: a ninth of the height, held between 60 and 130, so a
        // 900-pixel frame allows 100.
        int maxSize = Math.Max(60, Math.Min(130, H/9));
        // Flood fill over 8-connected pixels darker than 110. Labels start at 1 and 0 marks pixels
        // not labelled; q is the queue, and its final length is the mark's pixel count.
        for (int p=0; p<px.Length; p++) if (px[p]<110 && label[p]==0) {
            int head=0, tail=1; int id=marks.Count+1;
            q[0]=p; label[p]=id;
            int L=p%W, R=L, T=p/W, B=T;
            while (head<tail) {
                int c=q[head++]; int cx=c%W, cy=c/W;
                if (cx<L) L=cx; if (cx>R) R=cx; if (cy<T) T=cy; if (cy>B) B=cy;
                for (int yy=Math.Max(0,cy-1); yy<=Math.Min(H-1,cy+1); yy++)
                for (int xx=Math.Max(0,cx-1); xx<=Math.Min(W-1,cx+1); xx++) {
                    int n=yy*W+xx;
                    if (label[n]==0 && px[n]<110) { label[n]=id; q[tail++]=n; }
                }
            }
            marks.Add(new Mark { Id=id, L=L, T=T, R=R, B=B, Pixels=tail });
        }
        var glyphs = new List<Mark>();
        foreach (var m in marks) {
            // A glyph is a mid-sized dark mark surrounded mostly by light pixels.
            if (m.Size<5 || m.Size>maxSize || m.Pixels<8) continue;
            // Counts the light pixels in a 3-pixel ring around the mark's box: core for 200 and
            // brighter, faint for 110 to 199.
            int core=0, faint=0;
            for (int yy=Math.Max(0,m.T-3); yy<=Math.Min(H-1,m.B+3); yy++)
                for (int xx=Math.Max(0,m.L-3); xx<=Math.Min(W-1,m.R+3); xx++) {
                    byte v=px[yy*W+xx]; if (v<110) continue;
                    if (v>=200) core++; else faint++;
                }
            if (core>=12 && core>=(core+faint)*0.78) glyphs.Add(m); // letter body, not a hatch
        }
        // Sorting by left edge lets the pair loop below stop once a mark starts more than maxSize
        // right of the current mark's right edge.
        glyphs.Sort(delegate(Mark a, Mark b) { return a.L.CompareTo(b.L); });
        // Marks join when they are near, and either of similar size or no
        // farther apart than the smaller one is large.
        var root=new int[glyphs.Count]; for (int i=0;i<root.Length;i++) root[i]=i;
        Func<int,int> find=null;
        // Union-find root lookup with path halving.
        find=delegate(int i){ while (root[i]!=i){ root[i]=root[root[i]]; i=root[i]; } return i; };
        for (int i=0;i<glyphs.Count;i++) for (int j=i+1;j<glyphs.Count;j++) {
            var A=glyphs[i]; var B=glyphs[j];
            if (B.L-A.R>maxSize) break;
            int big=Math.Max(A.Size,B.Size), small=Math.Min(A.Size,B.Size);
            int hGap=Math.Max(A.L,B.L)-Math.Min(A.R,B.R);
            int vGap=Math.Max(A.T,B.T)-Math.Min(A.B,B.B);
            // Gaps are negative where boxes overlap. Marks overlapping horizontally may stand 1.05
            // times the larger size apart vertically, others only 0.7 times: marks of size 20 and
            // 22 stacked 15 pixels apart join, as 15 is below 23.1.
            if (hGap > big*0.7 || vGap > (hGap<0 ? big*1.05 : big*0.7)) continue;
            // A mark more than three times larger than the other joins only when both gaps are
            // within the smaller size.
            if (big>small*3 && Math.Max(hGap,vGap)>small) continue;
            int i0=find(i), j0=find(j); if (i0!=j0) root[j0]=i0;
        }
        var groups=new Dictionary<int,List<Mark>>();
        for (int i=0;i<glyphs.Count;i++) { int r=find(i); List<Mark> g; if (!groups.TryGetValue(r,out g)) groups.Add(r,g=new List<Mark>()); g.Add(glyphs[i]); }
        // A panel's vertical text is a column band: many glyphs, tall and
        // narrow. Single characters (bullets) and wide marks are dropped.
        var kept=new List<List<Mark>>();
        foreach (var g in groups.Values) {
            // Groups of fewer than 3 or more than 600 marks are dropped, as are those whose
            // largest mark is under 14, whose height is under 1.6 times that mark, or whose width
            // is under 12.
            if (g.Count<3 || g.Count>600) continue;
            int L=W,T=H,R=0,B=0, maxW=0;
            foreach (var m in g) { L=Math.Min(L,m.L); T=Math.Min(T,m.T); R=Math.Max(R,m.R); B=Math.Max(B,m.B); maxW=Math.Max(maxW,m.Size); }
            if (maxW<14 || B-T < maxW*1.6 || R-L<12) continue;
            kept.Add(g);
        }
        // A column found in pieces joins again: the pieces overlap vertically,
        // lie close side by side and have a similar column width.
        var spans=new List<int[]>(); // L,T,R,B,widest covered run
        foreach (var kg in kept) {
            int L=W,T=H,R=0,B=0;
            foreach (var m in kg) { L=Math.Min(L,m.L); T=Math.Min(T,m.T); R=Math.Max(R,m.R); B=Math.Max(B,m.B); }
            var cols=new bool[R-L+1];
            foreach (var m in kg) for (int x=m.L;x<=m.R;x++) cols[x-L]=true;
            int longest=0, run=0;
            foreach (bool c in cols) { run=c ? run+1 : 0; longest=Math.Max(longest,run); }
            // Each span stores the group's box and its widest run of covered columns, the width
            // used when pieces are compared.
            spans.Add(new[]{L,T,R,B,longest});
        }
        // Repeats until no pair merges, restarting after each merge since indexes shift. Pieces
        // join when their horizontal gap is at most 1.05 times the wider run, they overlap
        // vertically by at least 40% of the shorter piece and the wider run is at most 1.5 times
        // the narrower.
        for (bool merged=true; merged;) {
            merged=false;
            for (int i=0; i<kept.Count && !merged; i++) for (int j=i+1;j<kept.Count;j++) {
                var a=spans[i]; var b=spans[j];
                int widest=Math.Max(a[4],b[4]);
                int gap=Math.Max(a[0],b[0])-Math.Min(a[2],b[2]);
                int ov=Math.Min(a[3],b[3])-Math.Max(a[1],b[1]);
                if (gap>widest*1.05 || ov<Math.Min(a[3]-a[1],b[3]-b[1])*0.4 || widest>Math.Min(a[4],b[4])*1.5) continue;
                kept[i].AddRange(kept[j]);
                spans[i]=new[]{Math.Min(a[0],b[0]),Math.Min(a[1],b[1]),Math.Max(a[2],b[2]),Math.Max(a[3],b[3]),widest};
                kept.RemoveAt(j); spans.RemoveAt(j); merged=true; break;
            }
        }
        // Largest groups first, so the 24-group cap and the time budget keep the columns with most
        // marks; lines come out in this order, not by position.
        kept.Sort(delegate(List<Mark> a, List<Mark> b) { return b.Count.CompareTo(a.Count); });
        if (kept.Count>24) kept.RemoveRange(24, kept.Count-24);
        // Needs the "jpn_vert" model file; Get throws when it is missing.
        var context = Get("jpn_vert");
        var lines = new List<CyvetiaLine>();
        int passes=0;
        // One reader for every column, under this language's gate.
        lock (context.Gate) {
        if (context.Api == IntPtr.Zero) return ReadVertical(input);
        foreach (var kg in kept) {
            // Checked only before a column starts, so the last column may run past 2.5 seconds.
            if (watch.ElapsedMilliseconds>2500) break;
            int L=W,T=H,R=0,B=0;
            foreach (var m in kg) { L=Math.Min(L,m.L); T=Math.Min(T,m.T); R=Math.Max(R,m.R); B=Math.Max(B,m.B); }
            // Covered x positions form runs; the widest run is the column width.
            var cols=new bool[R-L+1];
            foreach (var m in kg) for (int x=m.L;x<=m.R;x++) cols[x-L]=true;
            var runs=new List<int[]>(); // x0,x1
            // Each run of consecutive covered columns is stored with absolute x bounds.
            for (int x=0;x<cols.Length;x++) if (cols[x]) { int s=x; while (x+1<cols.Length && cols[x+1]) x++; runs.Add(new int[]{s+L,x+L}); }
            int maxRun=0; foreach (var r in runs) maxRun=Math.Max(maxRun,r[1]-r[0]+1);
            // Marks inside runs narrower than 55% of the widest are left out.
            var used=new HashSet<int>();
            int uL=W, uT=H, uR=0, uB=0;
            foreach (var m in kg) {
                // A mark always lies inside one run, as its own columns are covered; the loop only
                // tests that run's width.
                foreach (var r in runs) if (m.L>=r[0] && m.R<=r[1]) {
                    if (r[1]-r[0]+1 < maxRun*0.55) break;
                    used.Add(m.Id); uL=Math.Min(uL,m.L); uT=Math.Min(uT,m.T);
                    uR=Math.Max(uR,m.R); uB=Math.Max(uB,m.B); break;
                }
            }
            // Fewer than three used marks, or a column under 12 pixels wide, is skipped without a
            // recognizer pass.
            if (used.Count<3 || maxRun<12) continue;
            int w=uR-uL+1, h=uB-uT+1;
            using (var sheet=new Bitmap(w,h,PixelFormat.Format32bppArgb)) {
                var sd=sheet.LockBits(new Rectangle(0,0,w,h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                var sb=new byte[sd.Stride*h];
                // The sheet keeps the grey of used marks, and of unlabelled pixels darker than 200
                // that touch a used mark in one of four directions, so anti-aliased edges survive;
                // everything else, other marks included, turns white.
                for (int yy=0; yy<h; yy++) for (int xx=0; xx<w; xx++) {
                    int pix=(uT+yy)*W+uL+xx; int o=yy*sd.Stride+xx*4;
                    byte v=255;
                    if (used.Contains(label[pix])) v=px[pix];
                    else if (label[pix]==0 && px[pix]<200
                        && ((xx>0 && used.Contains(label[pix-1])) || (xx<w-1 && used.Contains(label[pix+1]))
                            || (yy>0 && used.Contains(label[pix-W])) || (yy<h-1 && used.Contains(label[pix+W])))) v=px[pix];
                    sb[o]=sb[o+1]=sb[o+2]=v; sb[o+3]=255;
                }
                Marshal.Copy(sb,0,sd.Scan0,sb.Length); sheet.UnlockBits(sd);
                // Scales the column width toward 30 pixels, within 0.5 to 3 times: a 60-pixel
                // column is halved, a 20-pixel one grows 1.5 times.
                double sc=Math.Max(0.5, Math.Min(3.0, 30.0/maxRun));
                int sw=Math.Max(1,(int)(w*sc)), sh=Math.Max(1,(int)(h*sc));
                int pad=20; // never resample against a clipped edge
                using (var scaled=new Bitmap(sw+pad*2, sh+pad*2, PixelFormat.Format32bppArgb)) {
                    using (var g=Graphics.FromImage(scaled)) { g.Clear(Color.White);
                        g.InterpolationMode=InterpolationMode.HighQualityBicubic; g.PixelOffsetMode=PixelOffsetMode.HighQuality;
                        g.DrawImage(sheet, new Rectangle(pad,pad,sw,sh)); }
                    // Boxes from this pass are in sheet coordinates and go unused; the line's
                    // rectangle is the used marks' box in input coordinates.
                    var r=Run(context.Api, scaled, 1.0, 1.0, 5, "jpn_vert");
                    passes++;
                    var joined=new StringBuilder(); double weighted=0; int chars=0;
                    // Spaces are removed and confidence is weighted by character count: lines of 4
                    // characters at 80 and 2 at 50 give 70.
                    foreach (var l in r.Lines) { string t=l.Text.Replace(" ",""); joined.Append(t); weighted+=l.Confidence*t.Length; chars+=t.Length; }
                    if (chars==0) continue;
                    float conf=(float)(weighted/chars);
                    var rect=new CyvetiaRect{ X=uL, Y=uT, Width=w, Height=h };
                    string text=joined.ToString();
                    if (Trace!=null) Trace("block "+uL+","+uT+" "+w+"x"+h+" col "+maxRun+" marks "+used.Count+" conf "+(int)conf+" "+text);
                    lines.Add(new CyvetiaLine { Text=text, Confidence=conf, Words=new[]{ new CyvetiaWord{ Text=text, Confidence=conf, BoundingRect=rect } } });
                }
            }
        }
        } // context.Gate
        Interlocked.Increment(ref Reads);
        return new CyvetiaResult { Lines=lines.ToArray(), Passes=passes, ElapsedMs=watch.ElapsedMilliseconds };
    }
    /// <summary>
    /// True when bit f is set in Features at the moment of the call.
    /// </summary>
    private static bool On(int f) { return (Features & f)!=0; }
    /// <summary>
    /// Returns the boxes FindRows would hand to the reader, top to bottom, without any recognition;
    /// the thresholds follow the calling thread's loose flag.
    /// </summary>
    public static Rectangle[] DetectRows(Bitmap input) {
        var s=FindRows(input);
        var r=new List<Rectangle>();
        foreach (var x in s.Rows) r.Add(x.Box);
        r.Sort(delegate(Rectangle a, Rectangle b) { return a.Top.CompareTo(b.Top); });
        return r.ToArray();
    }
    /// <summary>
    /// Finds candidate text rows. Text here is bright or coloured ink lying within two pixels of
    /// dark ink: dark pixels are dilated over a 5×5 neighbourhood and bright pixels inside it are
    /// labelled into parts. Parts of fitting size gather into bands by centre line, bands split
    /// into runs at wide gaps, and AddRun, Measure, Tighten and the ranking turn runs into at most
    /// eight rows.
    /// </summary>
    private static Scan FindRows(Bitmap input) {
        int w = input.Width, h = input.Height;
        var scan = new Scan { W = w, H = h, Label = new int[w * h] };
        var bmp = input.Clone(new Rectangle(0, 0, w, h), PixelFormat.Format32bppArgb);
        BitmapData data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var px = new byte[data.Stride * h];
        int stride = data.Stride;
        try { Marshal.Copy(data.Scan0, px, 0, px.Length); } finally { bmp.UnlockBits(data); bmp.Dispose(); }
        var ink = new bool[w * h];
        var horizontal = new bool[w * h];
        var bright = new bool[w * h];
        var lum = new byte[w * h];
        for (int y = 0; y < h; y++) {
            for (int x = 0; x < w; x++) {
                int o = y * stride + x * 4;
                lum[y * w + x] = (byte)((px[o] * 114 + px[o + 1] * 587 + px[o + 2] * 299) / 1000);
                // ink first holds the dark pixels; the two passes below dilate it in place.
                ink[y * w + x] = lum[y * w + x] < InkDark;
            }
        }
        scan.Lum = lum;
        bool contrast = On(FeatureContrastInk);
        int maxv = loose ? 145 : ColMax, minv = loose ? 80 : ColMin;
        // Horizontal pass: run counts dark pixels in x-2..x+2, adding the one entering on the
        // right and dropping the one leaving on the left, so horizontal[x] is true when any lies
        // within two columns.
        for (int y = 0; y < h; y++) {
            int run = 0, row = y * w;
            for (int x = 0; x < Math.Min(2, w); x++) if (ink[row + x]) run++;
            for (int x = 0; x < w; x++) {
                if (x + 2 < w && ink[row + x + 2]) run++;
                if (x - 3 >= 0 && ink[row + x - 3]) run--;
                horizontal[row + x] = run>0;
            }
        }
        // The same sliding window down each column turns ink into the 5×5 dilation of the dark
        // pixels.
        for (int x = 0; x < w; x++) {
            int run = 0;for (int y=0;y<Math.Min(2,h);y++) if (horizontal[y*w+x]) run++;
            for (int y = 0; y < h; y++) {
                if (y + 2 < h && horizontal[(y+2)*w+x]) run++;
                if (y - 3 >= 0 && horizontal[(y-3)*w+x]) run--;
                ink[y*w+x]=run>0;
            }
        }
        for (int y = 0; y < h; y++) {
            for (int x = 0; x < w; x++) {
                int o = y * stride + x * 4;
                int mx = Math.Max(px[o], Math.Max(px[o + 1], px[o + 2]));
                int mn = Math.Min(px[o], Math.Min(px[o + 1], px[o + 2]));
                // Grey pixels, whose channel spread is under GreyBand, must clear maxv and minv:
                // (230, 225, 220) passes the defaults 200 and 160. Coloured pixels pass when
                // bright overall, or very bright with a wide spread.
                bool ok = (mx - mn) < GreyBand ? (mx >= maxv && mn >= minv)
                    : (mx >= 145 && mn >= 80) || (mx >= 170 && (mx - mn) >= 90);
                if (ok) {
                    if (ink[y * w + x]) bright[y * w + x] = true;
                    else if (contrast) {
                    // Away from dark ink, a bright pixel still counts when a
                    // pixel at least 70 levels darker lies within two pixels.
                        int limit=lum[y*w+x]-70;
                        // A negative limit means no pixel can be 70 levels darker, so the pixel
                        // stays unmarked; at luminance 180 a neighbour of 110 or darker is needed.
                        if (limit>=0) {
                            bool hit=false;
                            for (int yy=Math.Max(0,y-2); yy<=Math.Min(h-1,y+2) && !hit; yy++) { int rr=yy*w;
                                for (int xx=Math.Max(0,x-2); xx<=Math.Min(w-1,x+2); xx++) if (lum[rr+xx]<=limit){hit=true;break;} }
                            bright[y*w+x]=hit;
                        }
                    }
                }
            }
        }
        var parts = new List<Glyph>();
        var pixels = new int[w * h];
        var label = scan.Label;
        // -1 marks pixels outside any part; every other label is an index into scan.Parts.
        for (int i = 0; i < label.Length; i++) label[i] = -1;
        // 8-connected flood fill; each pixel is cleared from bright as it is queued, so it is
        // visited once. Every component goes into scan.Parts, but only those passing the size
        // filters below reach the bands.
        for (int start = 0; start < bright.Length; start++) {
            if (!bright[start]) continue;
            int head = 0, tail = 1;
            pixels[0] = start;
            bright[start] = false;
            int L = start % w, R = L, T = start / w, Bm = T;
            int id = scan.Parts.Count;
            label[start] = id;
            while (head < tail) {
                int p = pixels[head++];
                int x = p % w, y = p / w;
                L = Math.Min(L, x); R = Math.Max(R, x); T = Math.Min(T, y); Bm = Math.Max(Bm, y);
                for (int yy = Math.Max(0, y - 1); yy <= Math.Min(h - 1, y + 1); yy++) {
                    for (int xx = Math.Max(0, x - 1); xx <= Math.Min(w - 1, x + 1); xx++) {
                        int q = yy * w + xx;
                        if (bright[q]) { bright[q] = false; label[q] = id; pixels[tail++] = q; }
                    }
                }
            }
            int gw = R - L + 1, gh = Bm - T + 1;
            var gl = new Glyph { Bounds = new Rectangle(L, T, gw, gh), Pixels = tail, Id = id };
            scan.Parts.Add(gl);
            // Parts must be 7 to 85 pixels tall. Very wide parts are dropped unless
            // FeatureWordParts allows them up to eight times their height and at most 60% filled;
            // parts under 8 pixels or filling under 7% of their box go too.
            if (gh < 7 || gh > 85) continue;
            if (gw > Math.Max(90, gh * 3)
                    && !(On(FeatureWordParts) && gw <= gh * 8 && (double)tail / (gw * gh) <= 0.6)) continue;
            if (tail < 8 || (double)tail / (gw * gh) < 0.07) continue;
            var cells=new int[9];
            // Each pixel adds to one of nine cells: with a height of 9, rows 0 to 2 fall in the
            // top third, 3 to 5 in the middle and 6 to 8 in the bottom.
            for (int i=0;i<tail;i++){ int q=pixels[i]; cells[(Math.Min(2,((q/w)-T)*3/gh)*3)+Math.Min(2,(q%w-L)*3/gw)]++; }
            gl.Cells=cells;
            parts.Add(gl);
        }
        parts.Sort(delegate(Glyph a, Glyph b) { return a.Bounds.Top.CompareTo(b.Bounds.Top); });
        // Glyphs of similar height whose centres agree gather into bands.
        var bands = new List<TextBand>();
        // Each part joins the first band whose centre is within 0.32 of the larger height and
        // whose height is half to double its own: a band centred at 50, 20 tall, takes a part 18
        // tall centred at 51.
        foreach (var g in parts) {
            double ctr = g.Bounds.Top + g.Bounds.Height / 2.0;
            TextBand band = null;
            foreach (var b in bands) {
                if (Math.Abs(ctr - b.Center) < 0.32 * Math.Max(g.Bounds.Height, b.Height) && g.Bounds.Height >= 0.5 * b.Height && g.Bounds.Height <= 2.0 * b.Height) { band = b; break; }
            }
            if (band == null) { band = new TextBand { Center = ctr, Height = g.Bounds.Height }; bands.Add(band); }
            band.Glyphs.Add(g);
            // Running mean of member centres; the band height only grows.
            band.Center = (band.Center * (band.Glyphs.Count - 1) + ctr) / band.Glyphs.Count;
            band.Height = Math.Max(band.Height, g.Bounds.Height);
        }
        var rows = new List<Row>();
        var full=new Rectangle(0,0,w,h);
        Func<Rectangle,bool> outlined=null;
        // Outlined-frame test on a box clipped to the frame; boxes under 8 pixels either way fail.
        // It stays null when FeatureShortRows is off, which disables every rescue and short row
        // below.
        if (On(FeatureShortRows)) outlined = delegate(Rectangle b) { var i=Rectangle.Intersect(b,full); return i.Width>=8 && i.Height>=8 && OutlinedPx(px,stride,i); };
        foreach (var b in bands) {
            b.Glyphs.Sort(delegate(Glyph a, Glyph c) { return a.Bounds.Left.CompareTo(c.Bounds.Left); });
            var run = new List<Glyph>();
            int last = 0;
            foreach (var g in b.Glyphs) {
                // A run breaks where the next part starts more than max(45, 2.5 × band height)
                // right of the furthest right edge so far, unless FeatureWordParts is on and
                // Bridged finds the gap covered.
                double gap = Math.Max(45, b.Height * 2.5);
                if (run.Count > 0 && g.Bounds.Left - last > gap) {
                    if (!On(FeatureWordParts) || !Bridged(scan.Parts, last, g.Bounds.Left, b.Center, b.Height, gap)) {
                        AddRun(rows, run, w, h, outlined);
                        run.Clear();
                    }
                }
                run.Add(g);
                last = Math.Max(last, g.Bounds.Right);
            }
            AddRun(rows, run, w, h, outlined);
        }
        // Measure fills Core and Aligned, which Tighten and the ranking rely on.
        foreach (var r in rows) Measure(r);
        if (On(FeatureTightRows)) rows = Tighten(rows, w, h, parts, outlined);
        if (On(FeatureRank)) {
            rows.RemoveAll(delegate(Row r) {
                // Rows with fewer than two aligned glyphs go unless an outlined
                // frame rescues them; a short row needs three.
                if (r.Aligned >= 2) return r.Short && r.Aligned<3;
                // A row rescued here, at most 130 tall and at least 1.2 times as wide as tall, is
                // later read with the fill profile first in ReadRow.
                if (outlined != null && r.Box.Height<=130 && r.Box.Width >= 1.2*r.Box.Height && outlined(r.Box)) { r.Rescue=true; return false; }
                return true;
            });
            // Most aligned glyphs first; ties go to the box that is wider relative to its height.
            rows.Sort(delegate(Row a, Row b) { return b.Aligned.CompareTo(a.Aligned)==0 ? ((double)b.Box.Width/Math.Max(1,b.Box.Height)).CompareTo((double)a.Box.Width/Math.Max(1,a.Box.Height)) : b.Aligned.CompareTo(a.Aligned); });
        }
        else rows.Sort(delegate(Row a, Row b) { return ((double)b.Box.Width/Math.Max(1,b.Box.Height)).CompareTo((double)a.Box.Width/Math.Max(1,a.Box.Height)); });
        // At most eight rows stay. With ranking on they keep rank order, otherwise they are
        // resorted top-down; Order records the final position either way.
        if (rows.Count > 8) rows.RemoveRange(8, rows.Count - 8);
        if (!On(FeatureRank)) rows.Sort(delegate(Row a, Row b) { return a.Box.Top.CompareTo(b.Box.Top); });
        for (int i = 0; i < rows.Count; i++) rows[i].Order = i;
        scan.Rows = rows;
        return scan;
    }
    /// <summary>
    /// Body is the upper median height: heights 18, 20, 20, 22 and 40 give 20. Glyphs 12 to 32 tall
    /// then vote a median bottom as baseline, and those within max(2, 3) pixels of it form the
    /// core, so the 40-pixel glyph stays out.
    /// </summary>
    private static void Measure(Row r) {
        // Real text agrees on both its size and its baseline; speckles do not.
        var heights=new List<int>(); foreach (var g in r.Glyphs) heights.Add(g.Bounds.Height); heights.Sort();
        double body = heights.Count>0 ? heights[heights.Count/2] : 0;
        var bottoms=new List<int>();
        foreach (var g in r.Glyphs) if (g.Bounds.Height >= 0.6*body && g.Bounds.Height <= 1.6*body) bottoms.Add(g.Bounds.Bottom);
        bottoms.Sort();
        int baseline = bottoms.Count>0 ? bottoms[bottoms.Count/2] : 0;
        double tol=Math.Max(2,0.15*body);
        r.GlyphHeight=body;
        foreach (var g in r.Glyphs) if (g.Bounds.Height>=0.6*body && g.Bounds.Height<=1.6*body && Math.Abs(g.Bounds.Bottom-baseline)<=tol) r.Core.Add(g);
        r.Aligned = r.Core.Count;
    }
    // Join rows that share a baseline and glyph height, then fit each row's
    // box to the glyphs on its level.
    private static List<Row> Tighten(List<Row> rows, int w, int h, List<Glyph> all, Func<Rectangle,bool> outlined) {
        // Left to right, a row joins the first earlier output row whose core baseline lies within
        // max(2, 0.2 × level), whose glyph height is at least 0.7 of the larger, and whose core
        // ends at most six glyph heights to its left; the joined row is measured again.
        rows.Sort(delegate(Row a, Row b) { return a.Box.Left.CompareTo(b.Box.Left); });
        var output=new List<Row>();
        foreach (var r in rows) {
            Row partner=null;
            if (r.Core.Count>=2) foreach (var o in output) {
                if (o.Core.Count<2) continue;
                double level=Math.Max(o.GlyphHeight,r.GlyphHeight);
                if (Math.Abs(CoreBottom(o)-CoreBottom(r)) > Math.Max(2,0.2*level)) continue;
                if (Math.Min(o.GlyphHeight,r.GlyphHeight) < 0.7*level) continue;
                if (r.Box.Left-CoreRight(o) > 6*level) continue;
                partner=o; break;
            }
            if (partner!=null) {
                partner.Box=Rectangle.Union(partner.Box,r.Box);
                partner.Glyphs.AddRange(r.Glyphs);
                partner.Core.Clear();
                Measure(partner);
            } else output.Add(r);
        }
        // Rows with fewer than two core glyphs keep the box AddRun gave them.
        foreach (var r in output) {
            if (r.Core.Count>=2) {
                int l=int.MaxValue, t=int.MaxValue, rt=0, bt=0;
                foreach (var c in r.Core) {
                    l=Math.Min(l,c.Bounds.Left); t=Math.Min(t,c.Bounds.Top); rt=Math.Max(rt,c.Bounds.Right); bt=Math.Max(bt,c.Bounds.Bottom);
                }
                double body=r.GlyphHeight; int top=t, bottom=bt;
                // A rescued or outlined row counts as wide only when the outline test is enabled.
                bool wide = outlined != null && (r.Rescue || outlined(r.Box));
                double wideBody=body, extraAbove=0, maxHeight=2.2*body+2;
                if (wide) {
                    // A wide outlined row takes its display size from its own
                    // wide glyphs and also gathers parts from the whole scan.
                    var hh=new List<int>();
                    foreach (var g in r.Glyphs) if (g.Bounds.Height>=14 && g.Bounds.Width>=2.2*g.Bounds.Height) hh.Add(g.Bounds.Height);
                    hh.Sort();
                    // Wide glyphs at least 14 tall and 2.2 times as wide set the display size when
                    // their median beats the body; parts centred within 0.3 of it above or below
                    // the core may then join, up to 1.3 times that size tall.
                    if (hh.Count>0 && hh[hh.Count/2]>body) { wideBody=hh[hh.Count/2]; extraAbove=0.3*wideBody; maxHeight=1.3*wideBody; }
                }
                // Wide rows sweep every part of the scan three times; each pass can widen l and
                // rt, so parts two body heights beyond the new edges are reached in the next pass.
                for (int pass=0; pass<(wide?3:1); pass++) {
                 foreach (var p in (wide? all : r.Glyphs)) {
                    bool level = p.Bounds.Top >= t-0.5*body && p.Bounds.Bottom <= bt+0.6*body;
                    if (!level && wide) {
                        double pc=(p.Bounds.Top+p.Bounds.Bottom)/2.0;
                        level = pc>=t-extraAbove && pc<=bt+extraAbove && p.Bounds.Height<=maxHeight;
                    }
                    if (!level) continue;
                    // A part must lie within two body heights of the current left and right edges
                    // to extend them.
                    if (p.Bounds.Right < l-2*body || p.Bounds.Left > rt+2*body) continue;
                    if (p.Bounds.Height > 1.6*body && !On(FeatureWordParts)) continue;
                    l=Math.Min(l,p.Bounds.Left); rt=Math.Max(rt,p.Bounds.Right);
                    if (On(FeatureWordParts)) { top=Math.Min(top,p.Bounds.Top); bottom=Math.Max(bottom,p.Bounds.Bottom); }
                }
                }
                t=top; bt=bottom;
                // Pads the fitted box by 0.6 body + 4 on the sides, 0.4 body + 2 above and 0.5
                // body + 2 below, clamped to the frame: with a body of 20 that is 16, 10 and 12
                // pixels.
                r.Box = Rectangle.FromLTRB(Math.Max(0, l-(int)(0.6*body)-4), Math.Max(0, t-(int)(0.4*body)-2),
                    Math.Min(w, rt+(int)(0.6*body)+4), Math.Min(h, bt+(int)(0.5*body)+2));
            }
        }
        return output;
    }
    // True when parts crossing the band centre cover the gap with no hole
    // wider than the limit.
    private static bool Bridged(List<Glyph> parts, int from, int to, double center, double height, double limit) {
        var spans=new List<int[]>();
        foreach (var p in parts) {
            var r=p.Bounds;
            if (r.Right < from || r.Left > to || r.Top > center || r.Bottom < center || r.Height > 3.0*height+4 || p.Pixels < 8) continue;
            spans.Add(new[]{ Math.Max(from,r.Left), Math.Min(to,r.Right) });
        }
        spans.Sort(delegate(int[] a,int[] b){ return a[0].CompareTo(b[0]); });
        int at=from;
        foreach (var s in spans) { if (s[0]-at > limit) return false; at=Math.Max(at,s[1]); }
        return to-at <= limit;
    }
    /// <summary>
    /// Median bottom of the core glyphs, or the box bottom when the core is empty.
    /// </summary>
    private static int CoreBottom(Row r) {
        var b=new List<int>(); foreach (var g in r.Core) b.Add(g.Bounds.Bottom); b.Sort();
        return b.Count>0 ? b[b.Count/2] : r.Box.Bottom;
    }
    /// <summary>
    /// Rightmost core edge; 0 for an empty core, which the caller avoids by requiring two core
    /// glyphs.
    /// </summary>
    private static int CoreRight(Row r) {
        int m=0; foreach (var g in r.Core) m=Math.Max(m,g.Bounds.Right); return m;
    }
    /// <summary>
    /// Turns a run of parts into a row, or merges it into one already found. Runs under 10 pixels
    /// tall or under 4% filled are dropped.
    /// </summary>
    private static void AddRun(List<Row> output, List<Glyph> run, int width, int height, Func<Rectangle,bool> outlined) {
        if (run.Count == 0) return;
        var b = run[0].Bounds;
        int pixels = 0;
        foreach (var p in run) { b = Rectangle.Union(b, p.Bounds); pixels += p.Pixels; }
        if (b.Height < 10 || (double)pixels / (b.Width * b.Height) < 0.04) return;
        bool shortRun = false;
        bool rescue = false;
        // Runs of fewer than five parts survive on their own only when their box is neither flat
        // nor low; flat or low ones need the outline test on a box grown by 4 pixels.
        if (run.Count < 5) {
            // A few glyphs in a long flat or very low box count only inside an
            // outlined frame.
            if (b.Width > 4 * b.Height || b.Height < 12) {
                if (outlined != null && b.Height >= 14 && b.Width <= 12*b.Height && outlined(Rectangle.FromLTRB(b.Left-4,b.Top-4,b.Right+4,b.Bottom+4)))
                    rescue = true;
                else return;
            }
        } else if (b.Width < Math.Max(65, 4 * b.Height)) {
            // A narrow run stays, as a short row, only where outlined rows are
            // looked for and it is not too narrow.
            if (outlined != null && b.Width>=Math.Max(65.0,2.4*b.Height)) shortRun=true;
            else return;
        }
        // Pads by 10 pixels sideways and 6 vertically, clamped to the frame.
        var padded = Rectangle.FromLTRB(Math.Max(0, b.Left - 10), Math.Max(0, b.Top - 6), Math.Min(width, b.Right + 10), Math.Min(height, b.Bottom + 6));
        for (int i = 0; i < output.Count; i++) {
            var other = output[i].Box;
            // Compares doubled centres, so centres must lie within a quarter of the taller box:
            // with heights of 30, centres 7 apart give 14 < 15, and touching boxes merge.
            if (Math.Abs((other.Top+other.Bottom)-(padded.Top+padded.Bottom))<0.5*Math.Max(padded.Height,other.Height) && other.IntersectsWith(padded)) {
                output[i].Box = Rectangle.Union(other, padded);
                output[i].Glyphs.AddRange(run);
                return;
            }
        }
        var row=new Row { Box = padded, Rescue=rescue, Short=shortRun };
        row.Glyphs.AddRange(run);
        output.Add(row);
    }
    // Tall, narrow bright components in most of the crop suggest a condensed face.
    static bool IsNarrow(Bitmap input) {
        // Bright here means a highest channel of 150 or more. Components 33% to 95% of the crop's
        // height, narrower than twice their height and of at least 8 pixels vote their
        // width-to-height ratio; with four or more votes, a median under 0.48 marks the crop
        // narrow, and its passes are then stretched 1.25 times wide.
        int W = input.Width, H = input.Height;
        BitmapData data = input.LockBits(new Rectangle(0,0,W,H), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        byte[] px = new byte[data.Stride*H]; int st = data.Stride;
        try { Marshal.Copy(data.Scan0, px, 0, px.Length); } finally { input.UnlockBits(data); }
        var ink = new bool[W*H];
        for (int y=0;y<H;y++) for (int x=0;x<W;x++) {
            int o=y*st+x*4; ink[y*W+x]=Math.Max(px[o],Math.Max(px[o+1],px[o+2]))>=150;
        }
        var part = new int[W*H]; var ratios = new List<double>();
        for (int s=0;s<ink.Length;s++) {
            if (!ink[s]) continue;
            int head=0, tail=1; part[0]=s; ink[s]=false;
            int minX=s%W,maxX=minX,minY=s/W,maxY=minY;
            while (head<tail) {
                int q=part[head++]; int qx=q%W,qy=q/W;
                if(qx<minX)minX=qx;if(qx>maxX)maxX=qx;if(qy<minY)minY=qy;if(qy>maxY)maxY=qy;
                for (int yy=Math.Max(0,qy-1);yy<=Math.Min(H-1,qy+1);yy++)
                for (int xx=Math.Max(0,qx-1);xx<=Math.Min(W-1,qx+1);xx++) {
                    int n=yy*W+xx; if (ink[n]) { ink[n]=false; part[tail++]=n; }
                }
            }
            int ch=maxY-minY+1, cw=maxX-minX+1;
            if (ch>=0.33*H && ch<0.95*H && cw<2*ch && tail>=8) ratios.Add((double)cw/ch);
        }
        if (ratios.Count<4) return false;
        ratios.Sort();
        return ratios[ratios.Count/2]<0.48;
    }
    // Parts inside the row box on the core band, neither too tall nor too wide.
    private static bool[] KeepParts(Scan scan, Row row) {
        // The band reaches 0.45 body above the core top and 0.4 below its bottom: a core from 100
        // to 120 with a body of 20 gives 91 to 128. Without core glyphs the row box stands in.
        // Parts wider than max(8 bodies with FeatureWordParts or 3 without, 40), or of one pixel,
        // are left out.
        var box = row.Box;
        double body = Math.Max(8, row.GlyphHeight);
        int top = int.MaxValue, bottom = 0, tallest = 0;
        foreach (var g in row.Core) { top = Math.Min(top, g.Bounds.Top); bottom = Math.Max(bottom, g.Bounds.Bottom); tallest = Math.Max(tallest, g.Bounds.Height); }
        if (row.Core.Count == 0) { top = box.Top; bottom = box.Bottom; tallest = box.Height; }
        double low = top - 0.45 * body, high = bottom + 0.4 * body;
        // Indexed by part Id, so it covers every part of the scan, not only glyphs.
        var keep = new bool[scan.Parts.Count];
        foreach (var p in scan.Parts) {
            var b = p.Bounds;
            if (!box.Contains(b) || b.Top < low || b.Bottom > high || b.Height > 1.5 * tallest + 2) continue;
            if (b.Width > Math.Max((On(FeatureWordParts) ? 8 : 3) * body, 40) || p.Pixels < 2) continue;
            keep[p.Id] = true;
        }
        return keep;
    }
    /// <summary>
    /// Builds a fresh image of the row from the scan instead of the camera pixels: kept parts
    /// become black on white, optionally greyed, and the result is enlarged 2 times, or 1.5 times
    /// for boxes 160 or more tall, with no side beyond 4096 pixels; wide stretches it a further
    /// 1.25 times horizontally.
    /// </summary>
    private static Bitmap CleanRow(Scan scan, Row row, bool wide) {
        var box = row.Box;
        double body = Math.Max(8, row.GlyphHeight);
        int top = int.MaxValue, bottom = 0, tallest = 0;
        foreach (var g in row.Core) { top = Math.Min(top, g.Bounds.Top); bottom = Math.Max(bottom, g.Bounds.Bottom); tallest = Math.Max(tallest, g.Bounds.Height); }
        if (row.Core.Count == 0) { top = box.Top; bottom = box.Bottom; tallest = box.Height; }
        var keep = KeepParts(scan, row);
        double scale = box.Height >= 160 ? 1.5 : 2.0;
        scale = Math.Min(scale, 4096.0 / Math.Max(box.Width, box.Height));
        using (var mask = new Bitmap(box.Width, box.Height, PixelFormat.Format32bppArgb)) {
            BitmapData data = mask.LockBits(new Rectangle(0, 0, box.Width, box.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            var px = new byte[data.Stride * box.Height];
            bool clip = On(FeatureBandClip);
            double bandTop = top - 0.1 * body, bandBottom = bottom + 0.1 * body;
            for (int y = 0; y < box.Height; y++) {
                for (int x = 0; x < box.Width; x++) {
                    int id = scan.Label[(y + box.Top) * scan.W + x + box.Left];
                    // With FeatureBandClip, parts too tall to keep still add their pixels inside
                    // the core band, widened by 0.1 body each way.
                    bool ink = id >= 0 && (keep[id] || (clip && y + box.Top >= bandTop && y + box.Top <= bandBottom && scan.Parts[id].Bounds.Height > 1.5 * tallest + 2));
                    byte value = ink ? (byte)0 : (byte)255;
                    int o = y * data.Stride + x * 4;
                    px[o] = px[o + 1] = px[o + 2] = value;
                    px[o + 3] = 255;
                }
            }
            if (On(FeatureGrayGlyphs)) {
                // Pixels at or beside the mask take their inverted brightness, stretched.
                var gray = new byte[px.Length];
                for (int i = 0; i < gray.Length; i++) gray[i] = 255;
                for (int y = 0; y < box.Height; y++) {
                    for (int x = 0; x < box.Width; x++) {
                        // The grey pass tests the binary mask still held in px, so it has to run
                        // before px is replaced.
                        bool near = false;
                        for (int yy = Math.Max(0, y - 1); yy <= Math.Min(box.Height - 1, y + 1) && !near; yy++)
                            for (int xx = Math.Max(0, x - 1); xx <= Math.Min(box.Width - 1, x + 1); xx++)
                                if (px[yy * data.Stride + xx * 4] == 0) { near = true; break; }
                        if (!near) continue;
                        int o = y * data.Stride + x * 4;
                        int v = 255 - scan.Lum[(y + box.Top) * scan.W + x + box.Left];
                        // Stretches inverted brightness from 15..215 onto 0..255: luminance 235
                        // gives 6, near black, while 100 gives 178.
                        v = Math.Max(0, Math.Min(255, (v - 15) * 255 / 200));
                        gray[o] = gray[o + 1] = gray[o + 2] = (byte)v;
                        gray[o + 3] = 255;
                    }
                }
                px = gray;
            }
            Marshal.Copy(px, 0, data.Scan0, px.Length);
            mask.UnlockBits(data);
            var output = new Bitmap(Math.Max(1, (int)(box.Width * scale * (wide ? 1.25 : 1.0))), Math.Max(1, (int)(box.Height * scale)), PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(output)) using (var attributes = new ImageAttributes()) {
                g.Clear(Color.White);
                // Mirrored wrapping makes the scaler sample edge pixels rather than empty space
                // past the border.
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(mask, new Rectangle(0, 0, output.Width, output.Height), 0, 0, mask.Width, mask.Height, GraphicsUnit.Pixel, attributes);
            }
            return output;
        }
    }
    /// <summary>
    /// Two glyphs match when every box side is within 1 pixel, pixel counts differ by at most
    /// max(4, 15%) and the nine cells differ in total by at most max(6, 20%): for 100 pixels that
    /// is 15 and 20. Both need Cells, which only filtered parts have.
    /// </summary>
    private static bool SameGlyph(Glyph a, Glyph b) {
        if (Math.Abs(a.Bounds.Left - b.Bounds.Left) > 1 || Math.Abs(a.Bounds.Top - b.Bounds.Top) > 1 || Math.Abs(a.Bounds.Width - b.Bounds.Width) > 1 || Math.Abs(a.Bounds.Height - b.Bounds.Height) > 1) return false;
        if (Math.Abs(a.Pixels - b.Pixels) > Math.Max(4, 0.15 * a.Pixels)) return false;
        int diff = 0;
        for (int i = 0; i < 9; i++) diff += Math.Abs(a.Cells[i] - b.Cells[i]);
        return diff <= Math.Max(6, 0.2 * a.Pixels);
    }
    /// <summary>
    /// Row-box-sized mask of the kept parts, row-major with the box width as stride; SameLetters
    /// reads it through At.
    /// </summary>
    private static bool[] LetterMask(Scan scan, Row row) {
        var keep = KeepParts(scan, row);
        var box = row.Box;
        var mask = new bool[box.Width * box.Height];
        for (int y = 0; y < box.Height; y++) {
            for (int x = 0; x < box.Width; x++) {
                int id = scan.Label[(y + box.Top) * scan.W + x + box.Left];
                mask[y * box.Width + x] = id >= 0 && keep[id];
            }
        }
        return mask;
    }
    // Compares a cached letter mask with the current one after the best shift of
    // up to two pixels: overall difference and the worst letter-wide window.
    private static bool SameLetters(bool[] cachedMask, Rectangle cachedBox, Rectangle box, bool[] mask, double glyphHeight, out double rowDiff, out double windowDiff) {
        var area = Rectangle.Union(cachedBox, box);
        rowDiff = 1; windowDiff = 1;
        int best = int.MaxValue, bestX = 0, bestY = 0;
        int before = 0, now = 0;
        foreach (bool v in cachedMask) if (v) before++;
        foreach (bool v in mask) if (v) now++;
        // A large ink count change rejects at once: 500 against 440 differs by 60, within 0.12 ×
        // 500 + 2 = 62, so the comparison goes on.
        if (Math.Abs(before - now) > CacheRowLimit * Math.Max(before, now) + 2) {
            rowDiff = (double)Math.Abs(before - now) / Math.Max(1, Math.Max(before, now));
            return false;
        }
        // Column and row ink profiles over the union of both boxes, padded by two cells each side
        // so shifted indexes stay in range.
        var colsBefore = new int[area.Width + 4]; var colsNow = new int[area.Width + 4];
        var rowsBefore = new int[area.Height + 4]; var rowsNow = new int[area.Height + 4];
        for (int y = area.Top; y < area.Bottom; y++) {
            for (int x = area.Left; x < area.Right; x++) {
                if (At(cachedMask, cachedBox, x, y)) { colsBefore[x - area.Left + 2]++; rowsBefore[y - area.Top + 2]++; }
                if (At(mask, box, x, y)) { colsNow[x - area.Left + 2]++; rowsNow[y - area.Top + 2]++; }
            }
        }
        int shiftX = 0, shiftY = 0;
        long bestCols = long.MaxValue, bestRows = long.MaxValue;
        // The best shift per axis minimises the profile difference; that shift is then checked
        // pixel by pixel against no shift, and the smaller difference wins.
        for (int d = -2; d <= 2; d++) {
            long cols = 0, rows = 0;
            for (int i = 2; i < area.Width + 2; i++) cols += Math.Abs(colsBefore[i] - colsNow[i + d]);
            for (int i = 2; i < area.Height + 2; i++) rows += Math.Abs(rowsBefore[i] - rowsNow[i + d]);
            if (cols < bestCols) { bestCols = cols; shiftX = d; }
            if (rows < bestRows) { bestRows = rows; shiftY = d; }
        }
        foreach (var shift in new[] { new[] { shiftX, shiftY }, new[] { 0, 0 } }) {
            int diff = 0;
            for (int y = area.Top; y < area.Bottom; y++)
                for (int x = area.Left; x < area.Right; x++)
                    if (At(cachedMask, cachedBox, x, y) != At(mask, box, x + shift[0], y + shift[1])) diff++;
            if (diff < best) { best = diff; bestX = shift[0]; bestY = shift[1]; }
            if (shiftX == 0 && shiftY == 0) break;
        }
        var inkBefore = new int[area.Width]; var inkNow = new int[area.Width]; var changed = new int[area.Width];
        int totalBefore = 0, totalNow = 0;
        for (int y = area.Top; y < area.Bottom; y++) {
            for (int x = area.Left; x < area.Right; x++) {
                bool was = At(cachedMask, cachedBox, x, y), isNow = At(mask, box, x + bestX, y + bestY);
                int column = x - area.Left;
                if (was) { inkBefore[column]++; totalBefore++; }
                if (isNow) { inkNow[column]++; totalNow++; }
                if (was != isNow) changed[column]++;
            }
        }
        if (Math.Max(totalBefore, totalNow) == 0) return false;
        rowDiff = (double)best / Math.Max(totalBefore, totalNow);
        // Windows are 0.8 glyph heights wide, stepped by half that, and count only with max(6,
        // height) ink pixels: a height of 20 gives windows 16 wide, a step of 8 and at least 20
        // pixels.
        int span = Math.Max(4, (int)(0.8 * glyphHeight)), step = Math.Max(2, span / 2), least = Math.Max(6, (int)glyphHeight);
        windowDiff = 0;
        for (int start = 0; start < area.Width; start += step) {
            int a = 0, b = 0, c = 0;
            for (int x = start; x < Math.Min(area.Width, start + span); x++) { a += inkBefore[x]; b += inkNow[x]; c += changed[x]; }
            if (Math.Max(a, b) >= least) windowDiff = Math.Max(windowDiff, (double)c / Math.Max(a, b));
        }
        return rowDiff <= CacheRowLimit && windowDiff <= CacheWindowLimit;
    }
    /// <summary>
    /// Mask lookup in frame coordinates; points outside the mask's box read as no ink.
    /// </summary>
    private static bool At(bool[] m, Rectangle box, int x, int y) {
        return x >= box.Left && x < box.Right && y >= box.Top && y < box.Bottom && m[(y - box.Top) * box.Width + x - box.Left];
    }
    /// <summary>
    /// Same place means the boxes intersect and share at least half the shorter height vertically.
    /// </summary>
    private static bool SameRowPlace(Rectangle a, Rectangle b) {
        if (!a.IntersectsWith(b)) return false;
        int overlap = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top);
        return overlap >= 0.5 * Math.Min(a.Height, b.Height);
    }
    /// <summary>
    /// Looks for a cached reading among entries from frames of the same size at the same place. In
    /// tolerant mode a match against any stored mask counts, newest first, and the entry with most
    /// agreement wins; otherwise all but one current core glyph must match a cached core glyph and
    /// every cached core glyph a current glyph, and the first such entry is returned. A hit gets a
    /// fresh stamp.
    /// </summary>
    private static CachedRow FindCached(Scan scan, Row row) {
        lock (rowCache) {
            bool[] mask = null;
            CachedRow found = null;
            foreach (var c in rowCache) {
                if (c.W != scan.W || c.H != scan.H || !SameRowPlace(c.Box, row.Box)) continue;
                if (On(FeatureTolerantCache) && c.Masks.Count > 0) {
                    // Built once per row and reused for every candidate entry.
                    if (mask == null) mask = LetterMask(scan, row);
                    double rowDiff = 1, windowDiff = 1;
                    bool same = false;
                    for (int i = c.Masks.Count - 1; i >= 0 && !same; i--) {
                        double r, w;
                        same = SameLetters(c.Masks[i], c.Boxes[i], row.Box, mask, Math.Max(c.GlyphHeight, row.GlyphHeight), out r, out w);
                        // Keeps the matching difference, or else the nearest one, for the trace.
                        if (same || r < rowDiff) { rowDiff = r; windowDiff = w; }
                    }
                    if (Trace != null) Trace("cache compare " + row.Box + " [" + c.Key + " x" + c.Agree + "] row " + rowDiff.ToString("0.000") + " window " + windowDiff.ToString("0.000") + (same ? " same" : " changed"));
                    if (same && (found == null || c.Agree > found.Agree)) found = c;
                } else {
                    int missing = 0;
                    foreach (var g in row.Core) {
                        bool hit = false;
                        foreach (var o in c.Core) if (SameGlyph(o, g)) { hit = true; break; }
                        if (!hit) missing++;
                    }
                    if (missing <= 1) {
                        bool all = true;
                        foreach (var o in c.Core) {
                            bool hit = false;
                            foreach (var g in row.Glyphs) if (SameGlyph(o, g)) { hit = true; break; }
                            if (!hit) { all = false; break; }
                        }
                        if (all) { c.Stamp = cacheClock += 1; return c; }
                    }
                }
            }
            if (found != null) found.Stamp = cacheClock += 1;
            return found;
        }
    }
    /// <summary>
    /// Lowercased letters and digits only: "Hello, World!" and "hello world" both give
    /// "helloworld".
    /// </summary>
    private static string TextKey(CyvetiaLine[] lines) {
        var key = new StringBuilder();
        foreach (var line in lines)
            foreach (char c in line.Text)
                if (char.IsLetterOrDigit(c)) key.Append(char.ToLowerInvariant(c));
        return key.ToString();
    }
    /// <summary>
    /// Stores a row's accepted lines, or none for scenery. Plain mode keeps one entry per place.
    /// Tolerant mode continues the entry with the same place and key, raising Agree by one and
    /// carrying its masks, and keeps at most TolerantFrames entries per place by dropping the
    /// oldest of other texts.
    /// </summary>
    private static void Remember(Scan scan, Row row, CyvetiaLine[] lines, double score) {
        lock (rowCache) {
            string key=TextKey(lines);
            if (!On(FeatureTolerantCache)) {
            rowCache.RemoveAll(c => c.W==scan.W && c.H==scan.H && SameRowPlace(c.Box,row.Box));
            rowCache.Add(new CachedRow { W=scan.W, H=scan.H, Box=row.Box, GlyphHeight=row.GlyphHeight, Core=new List<Glyph>(row.Core), Lines=lines, Score=score, Stamp=cacheClock+=1, Agree=1, Key=key });
            } else {
                var mask=LetterMask(scan,row);
                CachedRow prior=null;
                // Among same-place entries with the same text, the one with most agreement is
                // continued.
                foreach (var c in rowCache) if (c.W==scan.W && c.H==scan.H && SameRowPlace(c.Box,row.Box) && c.Key==key) { if (prior==null || c.Agree>prior.Agree) prior=c; }
                var f=new CachedRow { W=scan.W, H=scan.H, Box=row.Box, GlyphHeight=row.GlyphHeight, Core=new List<Glyph>(row.Core), Lines=lines, Score=score, Stamp=cacheClock+=1, Agree=prior!=null ? prior.Agree+1 : 1, Key=key };
                if (prior!=null) { f.Masks.AddRange(prior.Masks); f.Boxes.AddRange(prior.Boxes); }
                f.Masks.Add(mask); f.Boxes.Add(row.Box);
                // Only the newest TolerantFrames masks are kept.
                while (f.Masks.Count>TolerantFrames) { f.Masks.RemoveAt(0); f.Boxes.RemoveAt(0); }
                rowCache.RemoveAll(c => c.W==scan.W && c.H==scan.H && SameRowPlace(c.Box,row.Box) && c.Key==key);
                var local=rowCache.FindAll(c => c.W==scan.W && c.H==scan.H && SameRowPlace(c.Box,row.Box));
                local.Sort(delegate(CachedRow x,CachedRow y){return x.Stamp.CompareTo(y.Stamp);});
                // With four entries of other texts here, the loop drops the two oldest, leaving
                // two beside the new one.
                for (int i=0;i<local.Count-TolerantFrames+1;i++) rowCache.Remove(local[i]);
                rowCache.Add(f);
            }
            // Beyond 48 entries, only the most recently used are kept.
            if (rowCache.Count>48) {
                rowCache.Sort(delegate(CachedRow a, CachedRow b) { return b.Stamp.CompareTo(a.Stamp); });
                rowCache.RemoveRange(48, rowCache.Count-48);
            }
        }
    }
    public static void ClearCache() { lock (rowCache) rowCache.Clear(); }
    /// <summary>
    /// Masks kept per cached entry, and entries kept per row place.
    /// </summary>
    const int TolerantFrames=3;
    /// <summary>
    /// Recency counter for Stamp, advanced only under the rowCache lock.
    /// </summary>
    static long cacheClock;
    /// <summary>
    /// Rows served from the cache, counted atomically.
    /// </summary>
    public static long CacheHits;
    /// <summary>
    /// Optional sink for diagnostic messages; when null, row logs are not even built.
    /// </summary>
    public static Action<string> Trace;
    /// <summary>
    /// Deep copy of a line and its words, so that shifting or changing returned words never alters
    /// a cached entry.
    /// </summary>
    static CyvetiaLine CopyLine(CyvetiaLine ln) {
        var ws=new List<CyvetiaWord>(); foreach (var w in ln.Words) ws.Add(new CyvetiaWord{ Text=w.Text, Confidence=w.Confidence, BoundingRect=new CyvetiaRect{ X=w.BoundingRect.X, Y=w.BoundingRect.Y, Width=w.BoundingRect.Width, Height=w.BoundingRect.Height } });
        return new CyvetiaLine { Text=ln.Text, Confidence=ln.Confidence, Words=ws.ToArray() };
    }
    /// <summary>
    /// A line is usable at confidence 60 or more with at least two ASCII letters, or as a lone "I"
    /// or "A" with trailing marks, as in "I?".
    /// </summary>
    static bool Usable(CyvetiaLine ln) {
        return ln.Confidence>=60
            && (Regex.Matches(ln.Text,@"[A-Za-z]").Count>=2 || Regex.IsMatch(ln.Text,@"^[IA][.!?]*$"));
    }
    // For a single-line result, each word takes the reading of another
    // single-line pass at the same place when that one is clearly more confident.
    static CyvetiaResult Vote(List<CyvetiaResult> tried, CyvetiaResult best) {
        if (best.Lines.Length!=1) return best;
        var words=new List<CyvetiaWord>(best.Lines[0].Words);
        bool changed=false;
        foreach (var other in tried) {
            if (ReferenceEquals(other,best) || other.Lines.Length!=1) continue;
            for (int i=0;i<words.Count;i++) {
                var a=words[i].BoundingRect;
                // Only the first word of the other pass that overlaps by 70% of the wider box is
                // weighed; it is taken when more than 8 points more confident and different, so
                // "Hcllo" at 70 yields to "Hello" at 81.
                foreach (var w in other.Lines[0].Words) {
                    var b=w.BoundingRect;
                    double overlap=Math.Min(a.X+a.Width,b.X+b.Width)-Math.Max(a.X,b.X);
                    if (overlap<0.7*Math.Max(a.Width,b.Width)) continue;
                    if (w.Confidence>words[i].Confidence+8 && w.Text!=words[i].Text) { words[i]=w; changed=true; }
                    break;
                }
            }
        }
        if (!changed) return best;
        // The voted line is rebuilt with the English rules, so its text and mean confidence are
        // recomputed.
        return new CyvetiaResult { Lines=new[]{ Line(words,"eng") } };
    }
    /// <summary>
    /// Looser on confidence, stricter on letters: 48 or more, at least four ASCII letters, and
    /// letters at least 60% of the non-space characters; "Go now!" has 5 of 6.
    /// </summary>
    static bool UsableStrong(CyvetiaLine ln) {
        return ln.Confidence>=48
            && Regex.Matches(ln.Text,@"[A-Za-z]").Count>=4
            && Regex.Matches(ln.Text,@"[A-Za-z]").Count>=0.6*Regex.Matches(ln.Text,@"\S").Count;
    }
    /// <summary>
    /// Runs the outlined-frame test over a whole crop; crops under 8 pixels either way fail.
    /// </summary>
    static bool OutlinedWhite(Bitmap crop) {
        int W=crop.Width, H=crop.Height;
        if (W<8 || H<8) return false;
        var data=crop.LockBits(new Rectangle(0,0,W,H), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var px=new byte[data.Stride*H]; int st=data.Stride;
        try { Marshal.Copy(data.Scan0,px,0,px.Length); } finally { crop.UnlockBits(data); }
        return OutlinedPx(px,st,new Rectangle(0,0,W,H));
    }
    // A light frame hugging dark ink: a modest share of near-white pixels,
    // at least half of them within two pixels of dark ink, limited dark area
    // and a good share of mid tones.
    static bool OutlinedPx(byte[] px, int stride, Rectangle box) {
        int W=box.Width, H=box.Height;
        if (W<8 || H<8) return false;
        var white=new bool[W*H]; var black=new bool[W*H];
        int nW=0, nB=0;
        for (int y=0;y<H;y++) for (int x=0;x<W;x++) {
            int o=(box.Y+y)*stride+(box.X+x)*4;
            int mx=Math.Max(px[o],Math.Max(px[o+1],px[o+2])), mn=Math.Min(px[o],Math.Min(px[o+1],px[o+2]));
            int lum=(px[o]*114+px[o+1]*587+px[o+2]*299)/1000;
            if (lum>=200 && mx-mn<=48) { white[y*W+x]=true; nW++; }
            else if (lum<110) { black[y*W+x]=true; nB++; }
        }
        double frac=(double)nW/(W*H);
        // White must cover 3% to 35% of the box. For 100×20 pixels, 300 white, 400 dark and 1300
        // mid-tone pixels pass when at least 150 of the white ones lie near dark ink.
        if (frac<0.03 || frac>0.35) return false;
        int got=0;
        for (int y=0;y<H;y++) for (int x=0;x<W;x++) if (white[y*W+x]) {
            bool touch=false;
            for (int yy=Math.Max(0,y-2); yy<=Math.Min(H-1,y+2) && !touch; yy++)
                for (int xx=Math.Max(0,x-2); xx<=Math.Min(W-1,x+2); xx++) if (black[yy*W+xx]) { touch=true; break; }
            if (touch) got++;
        }
        int midTones=W*H-nW-nB;
        return got>=0.5*nW && nB<=3*nW && midTones>=0.4*W*H;
    }
    /// <summary>
    /// Any non-ASCII letter counts at once. Otherwise it needs a word of three or more letters with
    /// a vowel, or three words of two or more with at least two voiced: "Hm ok" fails, "Go on Hm"
    /// passes.
    /// </summary>
    static bool HasVowelWord(string text) {
        foreach (char c in text) if (char.IsLetter(c) && c>127) return true;
        int words=0, voiced=0;
        foreach (Match m in Regex.Matches(text,@"[A-Za-z']{2,}")) {
            words++;
            if (Regex.IsMatch(m.Value,"[aeiouyAEIOUY]")) {
                voiced++;
                if (m.Value.Length>=3) return true;
            }
        }
        return words>=3 && voiced>=2;
    }
    /// <summary>
    /// Reads one row on the given engine, trying profiles in order until a stop rule fires, then
    /// keeps the best scored reading, possibly improved by Vote or replaced by the cached prior.
    /// Accepted lines move to frame coordinates and go into job.Lines keyed by their top Y; the
    /// engine must be one no other thread is using.
    /// </summary>
    private static void ReadRow(IntPtr api, Scan scan, RowJob job) {
        var row = job.Row;
        var box = row.Box;
        var crop = job.Crop;
        var prior = job.Prior;
        CyvetiaResult best = null;
        double bestScore = -1;
        string bestProfile = null;
        var attempts = new List<CyvetiaResult>();
        bool narrow = IsNarrow(crop);
        var profiles = new List<string>();
        // Outlined rows try the light fill first, then the cleaned glyph mask
        // and the last winning profile, then the rest.
        if (On(FeatureWordParts) && (row.Rescue || OutlinedWhite(crop))) profiles.Add("fill");
        if (On(FeatureCleanGlyphs)) profiles.Add("glyphs");
        // Order for a plain row with lastWinner "ink": glyphs, ink, auto, outline, fill. An
        // outlined row with FeatureWordParts starts with fill instead.
        string leader = lastWinner;
        if (On(FeatureEarlyStop) && !profiles.Contains(leader)) profiles.Add(leader);
        foreach (var profile in new[] { "ink", "auto", "outline", "fill" }) if (!profiles.Contains(profile)) profiles.Add(profile);
        for (int i=0;i<profiles.Count;i++) {
            string profile = profiles[i];
            // The glyphs pass reads CleanRow's image; the others prepare the camera crop,
            // stretched when IsNarrow found a condensed face. Run scales word boxes back to crop
            // coordinates.
            Bitmap prepared = profile=="glyphs" ? CleanRow(scan,row,narrow) : Prepare(crop, profile + (narrow ? "-wide" : ""));
            CyvetiaResult candidate;
            // letterConfNow is set only for the fill pass of a rescued row and cleared even when
            // Run throws.
            using (prepared) { letterConfNow = (row.Rescue && profile=="fill"); try { candidate=Run(api, prepared, (double)crop.Width/prepared.Width, (double)crop.Height/prepared.Height, 7, "eng"); } finally { letterConfNow=false; } }
            job.Passes++;
            attempts.Add(candidate);
            // Stop rules below: after the first pass, give up on a score under 30 with fewer than
            // six aligned glyphs; stop at any best of 90; and from the third pass on, stop while
            // the best is still under 50.
            double score=Score(candidate);
            // A later pass replaces best only when it scores strictly higher, so ties keep the
            // earlier profile.
            if (score>bestScore) { best=candidate; bestScore=score; bestProfile=profile; }
            if (job.Log!=null)
                job.Log.Add("row " + box + " aligned " + row.Aligned + " " + profile + " score " + score.ToString("0.0") + " : " + (candidate.Lines.Length>0 ? candidate.Lines[0].Text + " (" + candidate.Lines[0].Confidence.ToString("0") + ")" : ""));
            // Stop on a confident speaker line, or early once further passes
            // are unlikely to change the outcome.
            if ((candidate.Lines.Length==1 && candidate.Lines[0].Confidence>=92f && Regex.IsMatch(candidate.Lines[0].Text,@"^[A-Z][A-Za-z'-]{2,}:\s+"))
                || (On(FeatureEarlyStop) && (bestScore>=90 || (i==0 && score<30 && row.Aligned<6)
                    || (On(FeatureStrictJunk) && ((i==0 && row.Aligned<4 && score<70)
                        || (i==1 && row.Aligned<6 && bestScore<50))) || (i>=2 && bestScore<50))))
                break;
        }
        // Per word, adopt another pass's reading when it clearly leads.
        if (On(FeatureWordVote) && best!=null && attempts.Count>1) {
            // The vote replaces best only when its score is at least as high.
            var voted=Vote(attempts,best);
            double vs=Score(voted);
            if (job.Log!=null && !ReferenceEquals(voted,best))
                job.Log.Add("row " + box + " vote " + vs.ToString("0.0") + " : " + voted.Lines[0].Text);
            if (vs>=bestScore) {
                best=voted; bestScore=vs;
            }
        }
        // A cached prior that scored higher wins outright: its copied lines, already in frame
        // coordinates, are used, and nothing new is remembered.
        if (On(FeatureBestOfFrames) && prior!=null && prior.Score>bestScore) {
            foreach (var ln in prior.Lines) job.Lines.Add(new KeyValuePair<double,CyvetiaLine>(ln.Words.Length>0 ? ln.Words[0].BoundingRect.Y : box.Y, CopyLine(ln)));
            if (job.Log!=null) job.Log.Add("row " + box + " earlier frame kept " + prior.Score.ToString("0.0"));
            // In tolerant mode Agree rises when this frame read the same text, under the cache
            // lock since the entry is shared.
            if (On(FeatureTolerantCache) && best!=null && prior.Key!=null && TextKey(best.Lines)==prior.Key) lock(rowCache) prior.Agree++;
            return;
        }
        // Profiles that win with 75 or more move up in later rows' pass order; the glyphs pass is
        // never recorded.
        if (best!=null && bestProfile!="glyphs" && bestProfile!=null && bestScore>=75) lastWinner = bestProfile;
        // This local loose is not the thread-static flag: rows with eight or more aligned glyphs
        // need only 55 but must pass UsableStrong, others need 75 and Usable.
        bool loose = On(FeatureAdaptiveAccept) && row.Aligned>=8;
        if (best==null || bestScore < (loose ? 55 : 75)) return;
        var kept=new List<CyvetiaLine>();
        foreach (var ln in best.Lines) {
            if (loose ? UsableStrong(ln) : Usable(ln)) {
                // Rows with fewer than four aligned glyphs drop lines without a three-letter run,
                // unless the line is a short exclamation such as "No!".
                if (On(FeatureStrictJunk) && row.Aligned<4 && !Regex.IsMatch(ln.Text,@"[A-Za-z]{3}") && !Regex.IsMatch(ln.Text,@"^[A-Za-z]{1,3}[.!?]+$")) continue;
                if (On(FeatureVowelWord) && row.Aligned<8 && ln.Confidence<90 && !HasVowelWord(ln.Text)) continue;
                // Shifts words from crop to frame coordinates in place; the cache gets copies
                // below.
                foreach (var word in ln.Words) { word.BoundingRect.X += box.X; word.BoundingRect.Y += box.Y; }
                kept.Add(ln);
                job.Lines.Add(new KeyValuePair<double,CyvetiaLine>(ln.Words.Length>0 ? ln.Words[0].BoundingRect.Y : box.Y, ln));
            }
        }
        // Only rows that kept a line are remembered here; ReadStoryCore remembers rows read
        // without lines as scenery.
        if (On(FeatureRowCache) && kept.Count>0) {
            var copies=new List<CyvetiaLine>(); foreach (var ln in kept) copies.Add(CopyLine(ln));
            Remember(scan,row,copies.ToArray(),bestScore);
        }
    }
    /// <summary>
    /// With colour thresholds stricter than the loose 145 and 80, as by default, the frame is first
    /// scanned loosely with a 900 ms budget, and that reading is returned unless the scene is busy.
    /// Otherwise no busy test is made and the loose reading is always returned. loose is reset in
    /// finally so later scans on this thread use normal thresholds.
    /// </summary>
    public static CyvetiaResult ReadStory(Bitmap input, string language) {
        bool abortIfBusy = ColMax>145 || ColMin>80;
        CyvetiaResult first;
        loose = true;
        try { first = ReadStoryCore(input, language, 900L, abortIfBusy); } finally { loose = false; }
        if (first!=null) return first;
        // A busy scene is read twice, with the normal and the loose colour
        // thresholds, and the two readings are merged.
        var normal=ReadStoryCore(input, language, 650L, false);
        CyvetiaResult loosened;
        loose = true;
        try { loosened=ReadStoryCore(input, language, 450L, false); } finally { loose = false; }
        // The reading taken with loose thresholds fills MergeReadings' first parameter and the
        // normal one its second.
        return MergeReadings(loosened,normal);
    }
    /// <summary>
    /// Vertical centre of a line's first word; 0 without words.
    /// </summary>
    static double MidY(CyvetiaLine l) { return l.Words==null || l.Words.Length==0 ? 0 : l.Words[0].BoundingRect.Y+l.Words[0].BoundingRect.Height/2.0; }
    /// <summary>
    /// Height of the first word, at least 8, used for the matching tolerance.
    /// </summary>
    static double HighY(CyvetiaLine l) { return l.Words==null || l.Words.Length==0 ? 8 : Math.Max(8,l.Words[0].BoundingRect.Height); }
    /// <summary>
    /// Confidence less 10 per junk word: a line at 85 holding "x7#q" and "bcd" gives 65.
    /// </summary>
    static double Quality(CyvetiaLine l) {
        int junk=0;
        foreach (string word in l.Text.Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries)) {
            string t=word.Trim(TrimMarks);
            if (t.Length==0) continue;
            // Overlong, mixed-case, symbol-laden or vowelless words count as junk.
            if (t.Length>15 || Regex.IsMatch(t,@"[a-z][A-Z]") || Regex.IsMatch(t,@"[=*~^+_|/<>#@&%$]") || t.IndexOf('\\')>=0
                || (t.Length>=3 && Regex.IsMatch(t,@"^[A-Za-z]+$") && !Regex.IsMatch(t,@"[aeiouyAEIOUY]"))) junk++;
        }
        return l.Confidence - 10*junk;
    }
    /// <summary>
    /// Matches a capitalised name of 2 to 19 characters, spaces allowed, then a colon and
    /// whitespace, as in "Guard: halt".
    /// </summary>
    static bool NameLead(string t) { return Regex.IsMatch(t,@"^[A-Z][A-Za-z'’ ]{1,18}:\s"); }
    // Lines of the two readings at the same height are one row; the better
    // quality reading wins, and rows only one reading found are kept.
    static CyvetiaResult MergeReadings(CyvetiaResult first, CyvetiaResult second) {
        var chosen=new List<CyvetiaLine>(); var taken=new bool[second.Lines.Length];
        // Each first-parameter line pairs with the first unused second-parameter line whose centre
        // is within 0.7 of the larger height: centres 100 and 108 with heights of 20 match, as 8 <
        // 14.
        foreach (var a in first.Lines) {
            int b=-1;
            for (int i=0;i<second.Lines.Length;i++)
                if (!taken[i] && Math.Abs(MidY(a)-MidY(second.Lines[i]))<0.7*Math.Max(HighY(a),HighY(second.Lines[i]))) { b=i; break; }
            // Lines without a partner are kept as they are.
            if (b<0) { chosen.Add(a); continue; }
            taken[b]=true;
            var J=second.Lines[b];
            // The better Quality wins; a tie keeps the first-parameter line.
            var pick=Quality(J)>Quality(a)?J:a;
            var other=pick==a?J:a;
            // A "Name: dialogue" reading is preferred when its quality is close.
            if (NameLead(other.Text) && !NameLead(pick.Text) && Quality(other)>=Quality(pick)-12 && other.Text.Length>=pick.Text.Length) pick=other;
            chosen.Add(pick);
        }
        for (int i=0;i<second.Lines.Length;i++) if (!taken[i]) chosen.Add(second.Lines[i]);
        // Lines run top to bottom; times and passes of both readings add up.
        chosen.Sort(delegate(CyvetiaLine x,CyvetiaLine y){return MidY(x).CompareTo(MidY(y));});
        return new CyvetiaResult{Lines=chosen.ToArray(), ElapsedMs=first.ElapsedMs+second.ElapsedMs, Passes=first.Passes+second.Passes};
    }
    // abortIfBusy: return null when the scene holds too many parts for its area.
    private static CyvetiaResult ReadStoryCore(Bitmap input, string language, long budget, bool abortIfBusy) {
        // Scans the frame, serves unchanged rows from the cache and reads the rest in parallel
        // until budget milliseconds pass, then orders all lines by top Y. The scan runs on the
        // calling thread, so it follows that thread's loose flag.
        var watch=Stopwatch.StartNew(); var context = Get(language);
        var entries=new List<KeyValuePair<double,CyvetiaLine>>();
        int passes=0;
        var scan=FindRows(input);
        lastParts=scan.Parts.Count; lastArea=input.Width*input.Height;
        // Parts per megapixel: with BusyParts at 1500, a 1920×1080 frame is busy from about 3110
        // parts.
        if (abortIfBusy && lastParts*1000000.0/Math.Max(1,lastArea) >= BusyParts) return null;
        if (Trace!=null) Trace("scan "+watch.ElapsedMilliseconds+" ms, rows "+scan.Rows.Count);
        var jobs=new List<RowJob>();
        var extra=new List<IntPtr>();
        try {
            foreach (var row in scan.Rows) {
                CachedRow prior=null;
                if (On(FeatureRowCache)) {
                    var cached=FindCached(scan,row);
                    prior=cached;
                    // Tolerant mode uses a cached row only after two or more agreeing reads and,
                    // for text, a score of 85; a cached row without lines is known scenery and is
                    // skipped. Entries not used still go to the job as prior.
                    bool warm = cached!=null && (On(FeatureTolerantCache) ? cached.Agree>=2 && (cached.Lines.Length==0 || cached.Score>=85) : cached.Score>=85);
                    if (warm && cached.Lines.Length==0) {
                        Interlocked.Increment(ref CacheHits);
                        if (Trace!=null) Trace("row "+row.Box+" cache hit: still scenery");
                        continue;
                    }
                    if (warm) {
                        Interlocked.Increment(ref CacheHits);
                        // Cached lines are copied so callers cannot change the cache.
                        foreach (var ln in cached.Lines) entries.Add(new KeyValuePair<double,CyvetiaLine>(ln.Words.Length>0 ? ln.Words[0].BoundingRect.Y : row.Box.Y, CopyLine(ln)));
                        if (Trace!=null) Trace("row "+row.Box+" cache hit");
                        continue;
                    }
                }
                // Each job gets its own crop, so workers never share a bitmap; crops are disposed
                // in the finally block.
                jobs.Add(new RowJob { Row = row, Prior=prior, Crop = input.Clone(row.Box, PixelFormat.Format32bppArgb),
                    Log = Trace!=null ? new List<String>() : null });
            }
            // Each warm instance pulls the next untried row until the deadline;
            // rows that do not fit simply stay unread.
            int next = -1;
            // Lines already known, counted so that a worker near the deadline
            // stops instead of starting another row.
            int lines = entries.Count;
            // Rows already started finish even past the budget: with 900 ms, no row starts after
            // 900 ms, nor after 650 ms once any line exists.
            Action<IntPtr> work = delegate(IntPtr api) {
                for (;;) {
                    long now=watch.ElapsedMilliseconds; if (now>budget) break;
                    // With something banked, do not start a row in the last 250 ms.
                    if (now>budget-250 && Thread.VolatileRead(ref lines)>0) break;
                    // The atomic counter hands each row to exactly one worker; past the last row a
                    // worker stops.
                    int i = Interlocked.Increment(ref next);
                    if (i>=jobs.Count) break;
                    ReadRow(api, scan, jobs[i]);
                    if (jobs[i].Lines.Count>0) Interlocked.Add(ref lines, jobs[i].Lines.Count);
                }
            };
            // Lends at most one engine fewer than there are rows, and none for a single row;
            // engines still being built are not waited for.
            if (On(FeatureParallelRows) && jobs.Count>=2) extra.AddRange(TakeExtra(context, Math.Min(jobs.Count-1, PoolSize-1)));
            var tasks=new List<Task>();
            // Extra engines start before the gate is taken, so they read rows even while this
            // thread waits for the main engine.
            foreach (var api in extra) tasks.Add(Task.Factory.StartNew(() => work(api)));
            lock (context.Gate) {
                try {
                    // After a Shutdown since Get the frame is read again on new engines; the
                    // finally blocks then wait for the lent engines and delete them.
                    if (context.Api == IntPtr.Zero) return ReadStoryCore(input, language, budget, abortIfBusy);
                    work(context.Api);
                } finally {
                    // Waiting in finally keeps crops and lent engines in use until every worker
                    // has stopped, even when the main worker throws.
                    if (tasks.Count > 0) Task.WaitAll(tasks.ToArray());
                }
                // Logs are written here on the calling thread, after all workers finish, in row
                // order.
                foreach (var job in jobs) { passes += job.Passes; entries.AddRange(job.Lines); if (job.Log!=null && Trace!=null) foreach (var l in job.Log) Trace(l);
                    // A row that was read without result is remembered as scenery.
                    if (On(FeatureRowCache) && On(FeatureTolerantCache) && job.Passes>0 && job.Lines.Count==0) Remember(scan,job.Row,new CyvetiaLine[0],0);
                }
                // With default features this whole-image fallback never runs; when enabled, it
                // reads the frame with the ink profile in mode 11 and keeps only confident lines.
                if (entries.Count==0 && !On(FeatureNoBlankFallback)
                        && (!On(FeatureFallbackOnlyWithRows) || scan.Rows.Count!=0)) {
                    CyvetiaResult fallback;
                    using (var prepared=Prepare(input, "ink"))
                        fallback = Run(context.Api, prepared, (double)input.Width/prepared.Width, (double)input.Height/prepared.Height, 11, "eng");
                    passes++;
                    foreach (var ln in fallback.Lines) {
                        // A whole scene qualifies only with a confident multi-word
                        // line or a confident single word.
                        if ((ln.Confidence>=82 && ln.Words.Length>=2 && Regex.Matches(ln.Text,@"[A-Za-z]").Count>=6)
                            || (ln.Confidence>=90 && Regex.IsMatch(ln.Text,@"^[A-Za-z]{2,12}[.!?…]*$")))
                            entries.Add(new KeyValuePair<double,CyvetiaLine>(ln.Words.Length > 0 ? ln.Words[0].BoundingRect.Y : 0, ln));
                    }
                }
            }
        } finally {
            // Lent engines go back to the idle stack even when a read throws.
            ReturnExtra(context, extra);
            foreach (var job in jobs) job.Crop.Dispose();
        }
        // Lines are ordered by the top of their first word, or by the row top when they have no
        // words.
        entries.Sort(delegate(KeyValuePair<double,CyvetiaLine> a,KeyValuePair<double,CyvetiaLine> b){return a.Key.CompareTo(b.Key);});
        var sorted=new List<CyvetiaLine>(); foreach (var e in entries) sorted.Add(e.Value);
        return new CyvetiaResult { Lines=sorted.ToArray(), ElapsedMs=watch.ElapsedMilliseconds, Passes=passes };
    }
    /// <summary>
    /// Returns -100 for no lines. Otherwise character-weighted confidence, plus 0.15 per character
    /// up to 15, minus 2 per unusual symbol, plus 4 for a speaker opening: "Hello there." at 80
    /// scores 80 + 1.8 = 81.8.
    /// </summary>
    private static double Score(CyvetiaResult result) {
        if (result.Lines.Length==0) return -100;
        double sum=0; int count=0; var text=new StringBuilder();
        foreach (var line in result.Lines) { sum+=line.Confidence*line.Text.Length; count+=line.Text.Length; text.Append(line.Text); }
        string t=text.ToString();
        // Confidence, a small bonus for length, a penalty for odd symbols and a
        // bonus for a line that opens with a speaker name.
        return sum/Math.Max(1,count)+Math.Min(15,count*0.15)-Regex.Matches(t,@"[^A-Za-z0-9\s.,!?;:'""()\-…]").Count*2
            + (Regex.IsMatch(t,@"^[A-Z][A-Za-z'-]{2,}:\s+") ? 4 : 0);
    }
    /// <summary>
    /// Makes an enlarged, recoloured copy for recognition. Images under 160 pixels tall grow 2
    /// times, others 1.5 times, "raw" not at all, with no side beyond 4096; a "-wide" suffix
    /// stretches the width 1.25 times. "ink" and "outline" turn bright or strongly coloured pixels
    /// black, "fill" turns near-white ones black, and any other profile gives greyscale.
    /// </summary>
    private static Bitmap Prepare(Bitmap input, string profile) {
        bool wide = profile.EndsWith("-wide", StringComparison.Ordinal);
        if (wide) profile=profile.Substring(0,profile.Length-5);
        double scale = input.Height < 160 ? 2.0 : 1.5;
        if (profile == "raw") scale = 1.0;
        scale=Math.Min(scale, 4096.0/Math.Max(input.Width,input.Height));
        var output = new Bitmap(Math.Max(1,(int)(input.Width*scale*(wide?1.25:1.0))), Math.Max(1,(int)(input.Height*scale)), PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(output)) { g.InterpolationMode=InterpolationMode.HighQualityBicubic; g.DrawImage(input,0,0,output.Width,output.Height); }
        if (profile == "raw") return output;
        var rect = new Rectangle(0, 0, output.Width, output.Height);
        BitmapData data = output.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try {
            var px = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, px, 0, px.Length);
            if (profile == "ink" || profile == "outline") {
                // The outline test reads neighbours, so it works on an unchanged copy.
                var source=(byte[])px.Clone();
                for (int y=0;y<output.Height;y++) for (int x=0;x<output.Width;x++) {
                    int i=y*data.Stride+x*4;
                    int max=Math.Max(source[i],Math.Max(source[i+1],source[i+2]));
                    int min=Math.Min(source[i],Math.Min(source[i+1],source[i+2]));
                    // Bytes are in blue, green, red order: red (200, 40, 40) gives luminance 87
                    // and counts as ink through its wide spread.
                    int lum=(source[i]*114+source[i+1]*587+source[i+2]*299)/1000;
                    // Bright or strongly coloured pixels become ink.
                    bool mark=(max>=145 && min>=80) || (max>=170 && max-min>=90 && lum>=55);
                    // Outline keeps only marked pixels with a dark pixel, highest channel under
                    // 100, within three pixels.
                    if (mark && profile=="outline") {
                        bool adjacent=false;
                        for (int yy=Math.Max(0,y-3); yy<=Math.Min(output.Height-1,y+3) && !adjacent; yy++)
                            for (int xx=Math.Max(0,x-3); xx<=Math.Min(output.Width-1,x+3); xx++) {
                                int j=yy*data.Stride+xx*4;
                                if (Math.Max(source[j],Math.Max(source[j+1],source[j+2]))<100) { adjacent=true; break; }
                            }
                        mark=adjacent;
                    }
                    byte value = mark ? (byte)0 : (byte)255;
                    px[i] = px[i+1] = px[i+2] = value;
                    px[i+3] = 255;
                }
            } else if (profile == "fill") {
                // Near-white, low-saturation pixels become ink.
                for (int i=0;i<px.Length;i+=4) { int mx=Math.Max(px[i],Math.Max(px[i+1],px[i+2])),mn=Math.Min(px[i],Math.Min(px[i+1],px[i+2]));int lum=(px[i]*114+px[i+1]*587+px[i+2]*299)/1000;
                    byte value=(lum>=200 && mx-mn<=48) ? (byte)0 : (byte)255;px[i]=px[i+1]=px[i+2]=value;px[i+3]=255; }
            } else {
                for (int i = 0; i < px.Length; i += 4) {
                    byte gray = (byte)((px[i+2] * 299 + px[i+1] * 587 + px[i] * 114) / 1000);
                    px[i] = px[i+1] = px[i+2] = gray;
                    px[i+3] = 255;
                }
            }
            Marshal.Copy(px, 0, data.Scan0, px.Length);
        } finally { output.UnlockBits(data); }
        return output;
    }
    /// <summary>
    /// Runs one recognition in the given segmentation mode and collects level-3 elements as words,
    /// scaled by sx and sy, closing a line wherever the iterator reports the end of a level-2
    /// element. The bitmap stays locked until the engine is cleared, and clear runs even on
    /// failure.
    /// </summary>
    static CyvetiaResult Run(IntPtr api, Bitmap input, double sx, double sy, int psm, string language = "eng") {
        var rect = new Rectangle(0, 0, input.Width, input.Height);
        BitmapData data = input.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        IntPtr it = IntPtr.Zero;
        try {
            mode(api, psm);
            image(api, data.Scan0, input.Width, input.Height, 4, data.Stride);
            resolution(api, 150);
            if (recognize(api, IntPtr.Zero) != 0) throw new InvalidOperationException("Cyvetia OCR recognition failed");
            it = iterator(api);
            if (it == IntPtr.Zero) return new CyvetiaResult();
            IntPtr pi = page(it);
            var lines = new List<CyvetiaLine>();
            var words = new List<CyvetiaWord>();
            do {
                IntPtr p = text(it, 3);
                string value;
                // Text from the engine is freed with deleteText even when decoding throws.
                try { value = Decode(p).Trim(); } finally { if (p != IntPtr.Zero) deleteText(p); }
                if (value.Length > 0) {
                    int l, t, r, b;
                    // Words whose box the engine does not report are dropped.
                    if (box(pi, 3, out l, out t, out r, out b) != 0)
                        words.Add(new CyvetiaWord { Text = value, Confidence = WordConfidence(it,pi), BoundingRect = new CyvetiaRect { X = l*sx, Y = t*sy, Width = (r-l)*sx, Height = (b-t)*sy } });
                }
                if (final(pi, 2, 3) != 0 && words.Count > 0) { lines.Add(Line(words, language)); words = new List<CyvetiaWord>(); }
            } while (next(pi, 3) != 0);
            if (words.Count > 0) lines.Add(Line(words, language));
            return new CyvetiaResult { Lines = lines.ToArray() };
        } finally {
            if (it != IntPtr.Zero) deleteIterator(it);
            clear(api);
            input.UnlockBits(data);
        }
    }
    // A weak word in a letter-confidence pass may take the lowest confidence of
    // its letters and digits instead, when it has at least three of them.
    static float WordConfidence(IntPtr it, IntPtr pi) {
        // Can only raise: a word at 45 with letters at 70, 82 and 65 gets 65, while fewer than
        // three letters or digits keep 45. The walk reads at most 80 symbols and stops at the
        // word's last one.
        float word = confidence(it, 3);
        if (!On(FeatureLetterConf) || !letterConfNow || word >= 60) return word;
        float lowest = 101;
        int letters = 0;
        for (int n = 0; n < 80; n++) {
            IntPtr p = text(it, 4);
            string symbol = "";
            try { symbol = Decode(p); } finally { if (p != IntPtr.Zero) deleteText(p); }
            if (symbol.Length > 0 && char.IsLetterOrDigit(symbol[0])) {
                letters++;
                lowest = Math.Min(lowest, confidence(it, 4));
            }
            if (final(pi, 3, 4) != 0 || next(pi, 4) == 0) break;
        }
        if (letters < 3) return word;
        return Math.Max(word, lowest);
    }
    static string NormalizeText(string value) {
        value = value.Replace('’', '\'').Replace('‘', '\'');
        value = Regex.Replace(value, @"(?<=[.,;:!?])(?=[A-Za-z|])", " ");
        value = Regex.Replace(value, @"(?<![A-Za-z0-9])\|(?=\s+[A-Za-z])", "I");
        return value.Trim();
    }
    static bool Thai(char c) { return c >= '\u0E00' && c <= '\u0E7F'; }
    static bool Hangul(char c) { return c >= '\uAC00' && c <= '\uD7AF'; }
    /// <summary>
    /// Kana, the ideograph ranges and any punctuation, ASCII included, count as CJK for spacing.
    /// </summary>
    static bool Cjk(char c) {
        return (c >= '\u3040' && c <= '\u30FF') || (c >= '\u3400' && c <= '\u9FFF') || char.IsPunctuation(c);
    }
    // Thai and Hangul pieces that nearly touch become one word; CJK text is
    // joined without spaces.
    static CyvetiaLine Line(List<CyvetiaWord> input, string language) {
        // Pieces join when the gap after the previous one is under 0.33 of the taller height for
        // Thai or 0.15 for Korean: boxes ending at 30 and starting at 33, 12 tall, join in Thai as
        // 3 < 3.96. A joined word's confidence is weighted by character count.
        var words = new List<CyvetiaWord>();
        foreach (var w in input) {
            var last = words.Count > 0 ? words[words.Count - 1] : null;
            double height = last == null ? 0 : Math.Max(last.BoundingRect.Height, w.BoundingRect.Height);
            bool join = last != null && last.Text.Length > 0 && w.Text.Length > 0
                && ((language == "tha" && Thai(last.Text[last.Text.Length - 1]) && Thai(w.Text[0]) && w.BoundingRect.X - last.BoundingRect.X - last.BoundingRect.Width < 0.33 * height)
                    || (language == "kor" && Hangul(last.Text[last.Text.Length - 1]) && Hangul(w.Text[0]) && w.BoundingRect.X - last.BoundingRect.X - last.BoundingRect.Width < 0.15 * height));
            if (join) {
                double l = Math.Min(last.BoundingRect.X, w.BoundingRect.X);
                double t = Math.Min(last.BoundingRect.Y, w.BoundingRect.Y);
                double r = Math.Max(last.BoundingRect.X + last.BoundingRect.Width, w.BoundingRect.X + w.BoundingRect.Width);
                double b = Math.Max(last.BoundingRect.Y + last.BoundingRect.Height, w.BoundingRect.Y + w.BoundingRect.Height);
                words[words.Count - 1] = new CyvetiaWord { Text = last.Text + w.Text, Confidence = (last.Confidence * last.Text.Length + w.Confidence * w.Text.Length) / (last.Text.Length + w.Text.Length), BoundingRect = new CyvetiaRect { X = l, Y = t, Width = r - l, Height = b - t } };
            } else words.Add(w);
        }
        var sb = new StringBuilder();
        float sum = 0;
        foreach (var w in words) {
            bool space = sb.Length > 0;
            // In the CJK languages a space goes only between two non-CJK characters.
            if (space && (language == "jpn" || language == "jpn_vert" || language == "chi_sim")) space = !Cjk(sb[sb.Length - 1]) && !Cjk(w.Text[0]);
            if (space) sb.Append(' ');
            sb.Append(w.Text);
            sum += w.Confidence;
        }
        // Line confidence is the plain mean over the joined words.
        return new CyvetiaLine { Text = NormalizeText(sb.ToString()), Words = words.ToArray(), Confidence = sum / Math.Max(1, words.Count) };
    }
    /// <summary>
    /// Profile that last won a row with 75 or more; shared by all threads and read by ReadRow to
    /// order its passes.
    /// </summary>
    static string lastWinner="ink";
    /// <summary>
    /// ReadStory treats a frame with this many parts per megapixel or more as busy.
    /// </summary>
    public static int BusyParts=1500; // parts per megapixel
}
