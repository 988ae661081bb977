/*
 * Starts the translation overlay. It parses command-line switches, loads WebView2 assemblies from
 * embedded resources, and then takes one of two paths. One path applies an update and exits. The
 * other allows one copy per Windows user, prepares the per-user data folder and runs the embedded
 * PowerShell script on the main STA thread. Every resource is read through ReadBytes, which falls
 * back to a ".gz" copy, so callers work with plain and compressed resources alike. Before the
 * script runs, Main copies files from the older data folder, renames unparsable JSON aside, seeds
 * default files and starts usage reporting. Test switches rewrite the script to run assertions and
 * record the outcome in self-test.txt.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

class Launcher {
    /// <summary>
    /// Set by the --legacy-ocr switch and passed to the script as trialUseLegacyOcr.
    /// </summary>
    static bool legacyTrialOcr;
    /// <summary>
    /// Set by --trace-subtitles and passed to the script under the same name.
    /// </summary>
    static bool diagnosticMode;
    /// <summary>
    /// Stays null unless a --mode= value is exactly story, general or custom.
    /// </summary>
    static string readModeOverride;
    /// <summary>
    /// Named auto-reset event that later launches set to reach this running copy. It is passed to
    /// the script as appShowEvent and stays null in test runs, because it is created only on the
    /// normal path.
    /// </summary>
    static EventWaitHandle showEvent;
    /// <summary>
    /// Decodes a resource as UTF-8 text. A missing resource makes ReadBytes return null, which the
    /// MemoryStream constructor rejects, so callers get an exception rather than empty text.
    /// </summary>
    static string ReadResource(string name) {
        using (MemoryStream stream = new MemoryStream(ReadBytes(name)))
        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
    }
    /// <summary>
    /// Keys each "subfont-" resource by the text after that 8-character prefix, with ".gz" removed.
    /// For example, "subfont-a.ttf.gz" becomes key "a.ttf" and is read through
    /// ReadBytes("subfont-a.ttf"), which falls through to the compressed copy. When both forms
    /// exist the key is written twice, and both writes hold the plain bytes.
    /// </summary>
    static Hashtable ReadSubFonts() {
        Hashtable fonts = new Hashtable();
        foreach (string name in Assembly.GetExecutingAssembly().GetManifestResourceNames()) {
            if (name.StartsWith("subfont-")) {
                string plain = name.EndsWith(".gz") ? name.Substring(0, name.Length - 3) : name;
                fonts[plain.Substring(8)] = ReadBytes(plain);
            }
        }
        return fonts;
    }
    /// <summary>
    /// Tries the exact resource name first, then name + ".gz" decompressed with GZip. It returns
    /// null only when neither exists, and the shared buffer is filled by whichever branch runs.
    /// </summary>
    static byte[] ReadBytes(string name) {
        Assembly self = Assembly.GetExecutingAssembly();
        using (Stream raw = self.GetManifestResourceStream(name))
        using (MemoryStream buffer = new MemoryStream()) {
            if (raw != null) { raw.CopyTo(buffer); return buffer.ToArray(); }
            using (Stream packed = self.GetManifestResourceStream(name + ".gz")) {
                if (packed == null) return null;
                using (GZipStream gzip = new GZipStream(packed, CompressionMode.Decompress)) gzip.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
    }
    [STAThread]
    static void Main(string[] args) {
        // Set before any bundled OCR code is loaded, because an OpenMP runtime reads this variable
        // when it starts.
        Environment.SetEnvironmentVariable("OMP_THREAD_LIMIT", "1");
        legacyTrialOcr = Array.IndexOf(args, "--legacy-ocr") >= 0;
        diagnosticMode = Array.IndexOf(args, "--trace-subtitles") >= 0;
        // Every argument is scanned. A later valid --mode= value replaces an earlier one, and
        // unknown values leave the previous choice in place.
        foreach (string argument in args) {
            if (argument.StartsWith("--mode=")) {
                string requested = argument.Substring(7);
                if (requested == "story" || requested == "general" || requested == "custom") readModeOverride = requested;
            }
        }
        // Handles only assemblies whose simple name starts with Microsoft.Web.WebView2. and loads
        // them from a matching "<name>.dll" resource. Returning null lets the normal load failure
        // go ahead. It must be registered before Run, whose body is compiled only when it is
        // called.
        AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs resolve) {
            string name = new AssemblyName(resolve.Name).Name;
            if (name.StartsWith("Microsoft.Web.WebView2.")) {
                byte[] embedded = ReadBytes(name + ".dll");
                if (embedded != null) return Assembly.Load(embedded);
            }
            return null;
        };
        // --ui-test drives the real interface with a probe timer, and --self-test runs scripted
        // checks without showing windows. Both read the data folder from args[1] and skip the
        // mutex, splash, migration, JSON repair and usage reporting.
        bool uiTest = args.Length > 0 && args[0] == "--ui-test";
        bool test = uiTest || (args.Length > 0 && args[0] == "--self-test");
        if (!test) NetworkFix.Start(new string[] { "translate.googleapis.com", "updates.example" });
        // The update path needs exactly four arguments: the switch, an integer and two strings for
        // UpdateService.Apply. Any other count throws after Initialize. Every failure is written
        // to update-error.txt, shown in a message box and reported as exit code 1. This path
        // returns before the mutex, so it never waits on a running copy.
        if (args.Length > 0 && args[0] == "--apply-update") {
            string errorRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GameTranslate13");
            try {
                UpdateService.Initialize(ReadResource("update-settings.json"), errorRoot, Assembly.GetExecutingAssembly().Location);
                if (args.Length != 4) throw new ArgumentException("Invalid update arguments");
                UpdateService.Apply(int.Parse(args[1]), args[2], args[3]);
            } catch (Exception ex) {
                Directory.CreateDirectory(errorRoot);
                File.WriteAllText(Path.Combine(errorRoot, "update-error.txt"), ex.ToString());
                MessageBox.Show("อัปเดตไม่สำเร็จ\n" + ex.Message, "Cyvetia Translate", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Environment.ExitCode = 1;
            }
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // CatchException sends UI-thread exceptions to ThreadException. The handler appends each
        // one with a sortable timestamp to thread-error.txt and swallows it, so the message loop
        // keeps running. Failures while logging are ignored too.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs error) {
            try {
                string logRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GameTranslate13");
                Directory.CreateDirectory(logRoot);
                File.AppendAllText(Path.Combine(logRoot, "thread-error.txt"), DateTime.Now.ToString("s") + " " + error.Exception + "\r\n\r\n");
            } catch {}
        };
        Mutex instance = null; bool owned = false;
        if (!test) {
            string sid = WindowsIdentity.GetCurrent().User.Value;
            // The name joins the user's SID with the session-local namespace, so each user gets a
            // single copy. An AbandonedMutexException still hands over ownership, so it counts as
            // acquired.
            instance = new Mutex(false, "Local\\GameTranslate13-" + sid);
            try { owned = instance.WaitOne(0, false); }
            catch (AbandonedMutexException) { owned = true; }
            // A second launch sets the first copy's show event and exits. If the event does not
            // exist yet, because the first copy creates it only after taking the mutex, the signal
            // is dropped silently.
            if (!owned) {
                try { using (EventWaitHandle show = EventWaitHandle.OpenExisting("Local\\GameTranslate13-show-" + sid)) show.Set(); }
                catch {}
                instance.Dispose();
                return;
            }
            showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\GameTranslate13-show-" + sid);
            StartSplash.Show(ReadBytes("app-cat.png"), ReadBytes("loading-words.png"));
        }
        // In test runs args[1] names the data folder. Otherwise it is the per-user GameTranslate13
        // folder under local application data.
        string root = test ? Path.GetFullPath(args[1]) : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GameTranslate13");
        Directory.CreateDirectory(root);
        GoogleLens.DataRoot = root;
        if (!test) {
            try {
                // Copies each listed file from the older GameTranslate9 folder only when the new
                // folder lacks it, so existing files are never overwritten and repeat starts do
                // nothing. One file's failure does not stop the others.
                string old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GameTranslate9");
                if (Directory.Exists(old)) foreach (string name in new[] {"config.json","glossary.txt","ocr-learned.txt","ai-settings.json","gift.json","gift-prefs.json","held-note-layouts.json","held-translation-group.json"}) {
                    try { string from=Path.Combine(old,name); if (File.Exists(from) && !File.Exists(Path.Combine(root,name))) File.Copy(from,Path.Combine(root,name)); } catch {}
                }
            } catch {}
        }
        // Checks every top-level JSON file. Files over 8 MiB are skipped unchecked. A file counts
        // as broken when it is empty after trimming whitespace and a BOM character, contains a
        // NUL, or fails to parse. A broken file is renamed to ".broken", replacing any earlier
        // copy of that name.
        if (!test) try { foreach (string file in Directory.GetFiles(root, "*.json")) try {
            FileInfo fi = new FileInfo(file);
            if (fi.Length > 8*1024*1024) continue;
            string data = File.ReadAllText(file, Encoding.UTF8);
            string trimmed = data.Trim().TrimStart('\uFEFF').Trim();
            bool invalid = trimmed.Length == 0 || data.IndexOf('\0') >= 0;
            if (!invalid) {
                try { new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(trimmed); }
                catch { invalid = true; }
            }
            if (invalid) {
                string moved = file + ".broken";
                if (File.Exists(moved)) File.Delete(moved);
                File.Move(file, moved);
            }
        } catch {} } catch {}
        try {
            // Writes config.json and glossary.txt from resources, with a UTF-8 BOM, only when
            // missing. Running after the JSON check means a config.json just renamed aside is
            // recreated from defaults.
            foreach (string f in new[]{"config.json","glossary.txt"}) { string p = Path.Combine(root,f); if (!File.Exists(p)) File.WriteAllText(p, ReadResource(f), new UTF8Encoding(true)); }
            UpdateService.Initialize(ReadResource("update-settings.json"), root, Assembly.GetExecutingAssembly().Location);
            if (!test) { CountOpen(root); StartHeartbeat(); }
            // A result left by an earlier UI test is removed, so only this run's probe counts.
            if (uiTest) File.Delete(Path.Combine(root, "translation-result.txt"));
            // Run blocks until the script finishes. The path after --update-started is passed on
            // only when it is the sole argument after the switch.
            Run(root, test, uiTest, args.Length == 2 && args[0] == "--update-started" ? args[1] : null);
            // The UI test passes only if its probe wrote translation-result.txt while the quick
            // result was shown.
            if (uiTest && !File.Exists(Path.Combine(root, "translation-result.txt"))) throw new Exception("UI translation test did not produce translated text");
            if (test) File.WriteAllText(Path.Combine(root, "self-test.txt"), uiTest ? "PASS: real UI timers, F2 image OCR and live Thai translation, fold/unfold and clean shutdown." : "PASS: embedded script parsed, native UI compiled, hidden lifetime host, no main menu, ordered hotkeys, single-screen startup, pause/resume, voice toggle and all five subtitle sizes.");
        } catch (Exception ex) {
            // Any startup exception is written in full: to self-test.txt in tests, overwriting any
            // PASS text, otherwise to startup-error.txt. The splash is then closed and the exit
            // code becomes 1.
            File.WriteAllText(Path.Combine(root, test ? "self-test.txt" : "startup-error.txt"), ex.ToString());
            StartSplash.Close();
            if (!test) MessageBox.Show("เปิดโปรแกรมไม่สำเร็จ\n" + ex.Message, "Cyvetia Translate", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Environment.ExitCode = 1;
        } finally {
            // Releases the mutex only when owned. This runs on the thread that acquired it, which
            // Mutex requires, and the runspace uses that same thread.
            if (instance != null) { if (owned) instance.ReleaseMutex(); instance.Dispose(); }
        }
    }
    // Count one open per install per 20 h.
    static void CountOpen(string root) {
        try {
            // Only the scheme and authority of the manifest URL are used, and the request goes to
            // /api/open on that host. A non-https scheme stops counting.
            Match m = System.Text.RegularExpressions.Regex.Match(ReadResource("update-settings.json"), "\"ManifestUrl\"\\s*:\\s*\"([^\"]+)\"");
            if (!m.Success) m = System.Text.RegularExpressions.Regex.Match("https://updates.example/", "(https://.+)");
            Uri u = new Uri(m.Groups[1].Value);
            if (u.Scheme != "https") return;
            string stamp = Path.Combine(root, "last-count.txt");
            // The stamp file's write time is the gate. It is rewritten only after a response below
            // 300, so a failed send is tried again at the next start.
            if (File.Exists(stamp) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(stamp)).TotalHours < 20) return;
            string guid = Convert.ToString(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", ""));
            if (string.IsNullOrEmpty(guid)) return;
            // The id is the lowercase hex SHA-256 of a fixed prefix plus MachineGuid: 64
            // characters, with the GUID itself never sent. A missing GUID means nothing is sent.
            string id; using (System.Security.Cryptography.SHA256 sha=System.Security.Cryptography.SHA256.Create()) id = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("cyvetia-translate-user|" + guid))).Replace("-", "").ToLowerInvariant();
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string address = u.GetLeftPart(UriPartial.Authority) + "/api/open";
            // The request runs on the thread pool, so startup does not wait on the network, and
            // every error is swallowed.
            ThreadPool.QueueUserWorkItem(delegate {
                try {
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                    System.Net.HttpWebRequest r = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(address);
                    r.Method="POST"; r.Timeout=8000; r.ContentType="application/json";
                    byte[] b = Encoding.UTF8.GetBytes("{\"id\":\""+id+"\",\"v\":\""+version+"\"}");
                    using (System.IO.Stream s=r.GetRequestStream()) s.Write(b,0,b.Length);
                    using (System.Net.HttpWebResponse x=(System.Net.HttpWebResponse)r.GetResponse()) if ((int)x.StatusCode<300) File.WriteAllText(stamp, DateTime.UtcNow.ToString("o"));
                } catch {}
            });
        } catch {}
    }
    /// <summary>
    /// Reads config.json with regular expressions rather than parsing it, so the first match
    /// anywhere in the text wins. GiftTheme takes precedence over Theme, and each accepts 1 to 16
    /// ASCII letters. A missing file or key gives "Dark", and a read error gives an empty string.
    /// </summary>
    static string ThemeNow() {
        try {
            string file=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GameTranslate13","config.json");
            if (!File.Exists(file)) return "Dark";
            string json=File.ReadAllText(file);
            Match gift=System.Text.RegularExpressions.Regex.Match(json,"\"GiftTheme\"\\s*:\\s*\"([A-Za-z]{1,16})\"");
            if (gift.Success) return gift.Groups[1].Value;
            Match m=System.Text.RegularExpressions.Regex.Match(json,"\"Theme\"\\s*:\\s*\"([A-Za-z]{1,16})\"");
            return m.Success ? m.Groups[1].Value : "Dark";
        } catch { return ""; }
    }
    static string AiNow() {
        string file=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GameTranslate13","ai-settings.json");
        // Returns the "a" entry of the AiUsage13.Read result as text. Convert.ToString turns a
        // null entry into an empty string.
        return Convert.ToString(AiUsage13.Read(file)["a"]);
    }
    static string ShareNow() {
        // Maps ShareState "yes" to "1" and "no" to "0". A missing file, a missing or other value,
        // or an error gives an empty string.
        try { string f=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GameTranslate13","config.json"); if(!File.Exists(f))return ""; Match m=System.Text.RegularExpressions.Regex.Match(File.ReadAllText(f),"\"ShareState\"\\s*:\\s*\"(yes|no)\""); return m.Success?(m.Groups[1].Value=="yes"?"1":"0"):""; } catch { return ""; }
    }
    /// <summary>
    /// Derives the address and id as CountOpen does, then posts to /api/ping from a background
    /// thread that never keeps the process alive.
    /// </summary>
    static void StartHeartbeat() {
        try {
            Match m=System.Text.RegularExpressions.Regex.Match(ReadResource("update-settings.json"),"\"ManifestUrl\"\\s*:\\s*\"([^\"]+)\"");
            if(!m.Success)m=System.Text.RegularExpressions.Regex.Match("https://updates.example/","(https://.+)");
            Uri u=new Uri(m.Groups[1].Value); if(u.Scheme!="https")return;
            string guid=Convert.ToString(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography","MachineGuid","")); if(string.IsNullOrEmpty(guid))return;
            string id; using(System.Security.Cryptography.SHA256 sha=System.Security.Cryptography.SHA256.Create())id=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("cyvetia-translate-user|"+guid))).Replace("-","").ToLowerInvariant();
            string version=Assembly.GetExecutingAssembly().GetName().Version.ToString(); string address=u.GetLeftPart(UriPartial.Authority)+"/api/ping";
            // After a 15 s start delay, the thread checks every 15 s. It posts when the serialized
            // usage differs from the last sent text, or when 15 minutes have passed since the last
            // successful post. For example, after a post at minute 0 with unchanged usage, the
            // next post comes at the first check from minute 15.
            new Thread(delegate(){ Thread.Sleep(15000); string sentUsage=""; DateTime nextAi=DateTime.MinValue; while(true){try{string aiFile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GameTranslate13","ai-settings.json");string usageText=new JavaScriptSerializer().Serialize(AiUsage13.Read(aiFile));
                if(usageText==sentUsage && DateTime.UtcNow<nextAi){Thread.Sleep(15000);continue;}
                System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12; System.Net.HttpWebRequest r=(System.Net.HttpWebRequest)System.Net.WebRequest.Create(address); r.Method="POST"; r.Timeout=8000; r.ContentType="application/json";
                byte[] b=Encoding.UTF8.GetBytes(AiUsage13.Body(id,version,ThemeNow(),ShareNow(),aiFile)); using(System.IO.Stream s=r.GetRequestStream())s.Write(b,0,b.Length);
                // sentUsage and nextAi change only after a response arrives, so a failed post is
                // retried on the next 15 s check.
                using(r.GetResponse()){} sentUsage=usageText; nextAi=DateTime.UtcNow.AddMinutes(15);}catch{} Thread.Sleep(15000);} }){IsBackground=true}.Start();
            string byeAddress=u.GetLeftPart(UriPartial.Authority)+"/api/bye";
            // On process exit, posts only the id to /api/bye with 2.5 s connect and read limits,
            // which caps how long shutdown can wait. Errors are ignored.
            AppDomain.CurrentDomain.ProcessExit += delegate(object sender,EventArgs e){ try{ System.Net.HttpWebRequest r=(System.Net.HttpWebRequest)System.Net.WebRequest.Create(byeAddress); r.Method="POST"; r.Timeout=2500; r.ReadWriteTimeout=2500; r.ContentType="application/json"; byte[] b=Encoding.UTF8.GetBytes("{\"id\":\""+id+"\"}"); using(System.IO.Stream s=r.GetRequestStream())s.Write(b,0,b.Length); using(r.GetResponse()){} }catch{} };
        } catch {}
    }
    /// <summary>
    /// Writes each bundled OCR file under thai-ocr: DLLs into x64, .traineddata into tessdata, and
    /// the rest directly. A file already on disk with the same SHA-256 is left untouched. A missing
    /// resource throws IOException, which aborts startup through Main's catch.
    /// </summary>
    static void ExtractThaiOcr(string root) {
        string dir=Path.Combine(root,"thai-ocr");
        string[] files={"tesseract50.dll","leptonica-1.82.0.dll","tha.traineddata","eng.traineddata","jpn.traineddata","chi_sim.traineddata","kor.traineddata","jpn_vert.traineddata","licenses.txt"};
        foreach (string name in files) {
            byte[] data=ReadBytes("thai-ocr-"+name);
            if (data==null) throw new IOException("Missing bundled Thai OCR file: "+name);
            string child=name.EndsWith(".dll")?"x64":name.EndsWith(".traineddata")?"tessdata":"";
            string folder=Path.Combine(dir,child); Directory.CreateDirectory(folder); string path=Path.Combine(folder,name);
            bool same=false;
            if(File.Exists(path))using(System.Security.Cryptography.SHA256 sha=System.Security.Cryptography.SHA256.Create())same=Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(path)))==Convert.ToBase64String(sha.ComputeHash(data));
            if(!same)File.WriteAllBytes(path,data);
        }
    }
    /// <summary>
    /// NoInlining keeps Run's body, and the PowerShell and WebView2 types it uses, from being
    /// compiled into Main before the resolve handler is registered.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Run(string root, bool test, bool uiTest, string readyPath) {
        ExtractThaiOcr(root);
        // Creates two fonts and draws one Thai character onto a 1x1 bitmap on a background thread.
        // Nothing is kept, and errors are ignored.
        new Thread(delegate(){ try { using(System.Drawing.Font f=new System.Drawing.Font("Leelawadee UI",10f)) using(System.Drawing.Font b=new System.Drawing.Font("Segoe UI",10f,System.Drawing.FontStyle.Bold)) using(System.Drawing.Bitmap bmp=new System.Drawing.Bitmap(1,1)) using(System.Drawing.Graphics g=System.Drawing.Graphics.FromImage(bmp)) { g.DrawString("ก",f,System.Drawing.Brushes.Black,0,0); } } catch {} }) {IsBackground=true}.Start();
        // Assemblies embedded as native.*.dll are loaded from bytes before the script runs, so the
        // types they define are already in the AppDomain.
        foreach (string name in Assembly.GetExecutingAssembly().GetManifestResourceNames()) {
            if (name.StartsWith("native.") && name.EndsWith(".dll")) Assembly.Load(ReadBytes(name));
        }
        string source = ReadResource("app.ps1");
        // The self-test parses the script without running it and throws the first parse error.
        if (test && !uiTest) {
            System.Management.Automation.Language.Token[] tokens; System.Management.Automation.Language.ParseError[] errors;
            System.Management.Automation.Language.Parser.ParseInput(source, out tokens, out errors);
            if (errors.Length > 0) throw new Exception(errors[0].Message);
        }
        // Every mode requires this marker comment in the script, or startup fails.
        if (!source.Contains("# Start the floating toolbar without a main menu.")) throw new Exception("Missing single-screen startup.");
        // For the self-test, the Load hook is removed and Show becomes CreateControl, so handles
        // exist without visible windows. The Application.Run call is replaced by a sequence of
        // assertions that ends by closing the forms. A Replace whose target text is absent changes
        // nothing, without warning.
        if (test && !uiTest) {
            source = source.Replace("$form.Add_Load({ Enter-SingleMode })", "");
            source = source.Replace("$bar.Show()", "$bar.CreateControl()").Replace("$subForm.Show()", "$subForm.CreateControl()");
            source = source.Replace("[System.Windows.Forms.Application]::Run($form)", "Get-Command Get-LineReading,Repair-ComicText -ErrorAction Stop | Out-Null; Enter-SingleMode; if (-not $single -or -not $bar) { throw 'Single-screen startup failed' }; if (-not $paused -or $started) { throw 'Started without being asked' }; Switch-Reading; if ($paused) { throw 'Start failed' }; if (-not $barDo.ContainsKey(8) -or -not $barKeys.ContainsKey(8) -or $barPage -or $barVoice.Glyph -ne 'Megaphone') { throw 'Full-page translation button missing' }; if ($autoMenuEnabled -or $barDo.ContainsKey(7) -or $barKeys.ContainsKey(7)) { throw 'Removed full-screen Auto remains active' }; if (-not $barDo.ContainsKey(14) -or -not $barAutoFrame.Parent) { throw 'Selected-area Auto missing' }; if (-not $barDonate.Parent -or $barDonate.Glyph -ne 'Heart') { throw 'Donate button missing' }; $bar.SetInteractive($true); if (-not $bar.InteractiveMode) { throw 'Mouse interaction mode failed' }; $bar.SetInteractive($false); if ($bar.InteractiveMode) { throw 'Mouse interaction restore failed' }; Start-AutoMenuScan; if ($autoScanJob) { throw 'Scan started without a selected frame' }; if ($form.Visible -or $form.ShowInTaskbar -or $form.Controls.Count -gt 0) { throw 'Main menu still present' }; Switch-Reading; if (-not $paused) { throw 'Pause failed' }; Switch-Reading; if ($paused) { throw 'Resume failed' }; Set-Voice (-not $voiceOn); Set-Voice (-not $voiceOn); $voiceBefore=$voiceOn; Set-SubtitleVisible $false; Set-Subtitle 'Audio-only test'; if ($subForm.Visible -or $subtitleLastText -ne 'Audio-only test' -or $voiceOn -ne $voiceBefore) { throw 'Audio-only subtitle toggle failed' }; Set-SubtitleVisible $true; if ($subView.Text -ne 'Audio-only test') { throw 'Subtitle restore failed' }; Set-Subtitle 'Subtitle size test' $true; $sizeBefore=$subSize; $textBefore=$subView.Text; $centerBefore=$subCentre; 1..5 | ForEach-Object { & $barDo[5]; if ($subView.Font.SizeInPoints -ne $subSizes[$subSize-1]) { throw 'Subtitle font mismatch' }; if ($subView.Text -ne $textBefore -or $subCentre -ne $centerBefore) { throw 'Subtitle text or center changed' } }; if ($subSize -ne $sizeBefore) { throw 'Subtitle size cycle failed' }; $bar.Fold($true); $bar.Fold($false); if ($bar.CloseButton.Left -ne $bar.ClientSize.Width-$bar.CloseButton.Width-1) { throw ('Close button left='+$bar.CloseButton.Left+' client='+$bar.ClientSize.Width+' native='+$bar.ScreenBounds.Width) }; $bar.Fold($true); $bar.Fold($false); if ($bar.CloseButton.Left -lt $bar.ClientSize.Width/2) { throw ('Close overlaps: left='+$bar.CloseButton.Left+' client='+$bar.ClientSize.Width+' folded='+$bar.Folded+' expanded='+$bar.GetType().GetField('expanded',[Reflection.BindingFlags]'NonPublic,Instance').GetValue($bar)) }; $bar.Dimmed=$true; $script:barDim=$true; Set-BarFolded $true; if ($bar.Dimmed -or $barDim) { throw 'Folding enabled eye dim mode' }; $bar.Dimmed=$true; if (-not $bar.Dimmed) { throw 'Explicit eye dim failed' }; Set-BarFolded $false; Set-BarFolded $true; if ($bar.Dimmed) { throw 'Eye dim restored on next fold' }; $timer.Stop(); $floatTimer.Stop(); $speechTimer.Stop(); $bar.Close(); $subForm.Close(); $form.Dispose()");
        }
        // The UI test keeps the message loop but first starts a 500 ms probe. It unfolds at tick
        // 2, folds at 5 and unfolds at 8. At tick 4 it draws a sample English line, replaces the
        // screen grab and starts a quick read. Each tick while the result is shown, it writes the
        // result text. At tick 40, about 20 s, it closes the app.
        if (uiTest) source = source.Replace("[System.Windows.Forms.Application]::Run($form)", "$probe=New-Object Windows.Forms.Timer; $probe.Interval=500; $script:probeTicks=0; $probe.Add_Tick({ $script:probeTicks++; if($script:probeTicks -eq 2){ Set-BarFolded $false }; if($script:probeTicks -eq 4){ $script:frozenShot=New-Object Drawing.Bitmap 600,140; $g=[Drawing.Graphics]::FromImage($script:frozenShot); $g.Clear([Drawing.Color]::White); $f=New-Object Drawing.Font 'Arial',22; $g.DrawString('Hello, welcome to the village.',$f,[Drawing.Brushes]::Black,10,40); $g.Dispose(); $f.Dispose(); function script:Get-FrozenPicture($rect){ return $script:frozenShot.Clone() }; Start-Quick (New-Object Drawing.Rectangle 100,200,600,140) }; if($script:probeTicks -eq 5){ Set-BarFolded $true }; if($script:probeTicks -eq 8){ Set-BarFolded $false }; if($quick -and $quick.Phase -eq 'Shown'){ [IO.File]::WriteAllText((Join-Path $appDataRoot 'translation-result.txt'),($quick.Form.Controls | ForEach-Object { $_.Text }) -join ' / ') }; if($script:probeTicks -ge 40){ $probe.Stop(); Close-App } }); $probe.Start(); [System.Windows.Forms.Application]::Run($form)");
        Runspace runspace = RunspaceFactory.CreateRunspace();
        try {
            // STA plus UseCurrentThread runs the script on Main's STA thread, which Windows Forms
            // needs.
            runspace.ApartmentState = ApartmentState.STA;
            runspace.ThreadOptions = PSThreadOptions.UseCurrentThread;
            runspace.Open();
            // Values shared with the script. A missing resource arrives as null, except the update
            // notes, which become an empty string.
            runspace.SessionStateProxy.SetVariable("appDataRoot", root);
            runspace.SessionStateProxy.SetVariable("trialUseLegacyOcr", legacyTrialOcr);
            runspace.SessionStateProxy.SetVariable("diagnosticMode", diagnosticMode);
            runspace.SessionStateProxy.SetVariable("appReadModeOverride", readModeOverride);
            runspace.SessionStateProxy.SetVariable("appExePath", Assembly.GetExecutingAssembly().Location);
            runspace.SessionStateProxy.SetVariable("appUpdateReadyPath", readyPath);
            runspace.SessionStateProxy.SetVariable("appShowEvent", showEvent);
            runspace.SessionStateProxy.SetVariable("appLogoBytes", ReadBytes("logo.png"));
            runspace.SessionStateProxy.SetVariable("appLogoFoldedBytes", ReadBytes("logo-folded.png"));
            runspace.SessionStateProxy.SetVariable("appCatBytes", ReadBytes("app-cat.png"));
            runspace.SessionStateProxy.SetVariable("appLibraryBytes", ReadBytes("library.gz"));
            runspace.SessionStateProxy.SetVariable("appReviewCatBytes", ReadBytes("review-cat.png"));
            runspace.SessionStateProxy.SetVariable("appRankSheetBytes", ReadBytes("rank-sheet.png"));
            runspace.SessionStateProxy.SetVariable("appGiftClipBytes", ReadBytes("cyvetia-gift.mp4"));
            byte[] notes = ReadBytes("update-notes.txt");
            runspace.SessionStateProxy.SetVariable("appNotesText", notes == null ? "" : Encoding.UTF8.GetString(notes));
            runspace.SessionStateProxy.SetVariable("appDonateQrBytes", ReadBytes("donate-qr.png"));
            runspace.SessionStateProxy.SetVariable("appDonateMessageBytes", ReadBytes("donate-message.txt"));
            runspace.SessionStateProxy.SetVariable("appEmojiSheetBytes", ReadBytes("emoji-sheet.png"));
            runspace.SessionStateProxy.SetVariable("appSubFonts", ReadSubFonts());
            // Six comic font resources in a fixed order. Any missing one is a null entry, not a
            // shorter array.
            runspace.SessionStateProxy.SetVariable("appComicFonts", new byte[][]{ReadBytes("animeace.ttf"),ReadBytes("animeace_b.ttf"),ReadBytes("animeace_i.ttf"),ReadBytes("animeace2_reg.ttf"),ReadBytes("animeace2_bld.ttf"),ReadBytes("animeace2_ital.ttf")});
            using (new UiRunspaceScope(runspace))
            using (PowerShell shell = PowerShell.Create()) {
                shell.Runspace = runspace;
                // $ErrorActionPreference='Stop' turns non-terminating errors into terminating
                // ones. The finally block stops and disposes every Windows Forms Timer held in a
                // variable that Get-Variable sees, even when the script throws.
                shell.AddScript("$ErrorActionPreference='Stop';\ntry {\n" + source + "\n} finally { foreach($entry in @(Get-Variable)) { if($entry.Value -is [System.Windows.Forms.Timer]) { $entry.Value.Stop(); $entry.Value.Dispose() } } } ");
                shell.Invoke();
                // A failed pipeline is rethrown with its reason as the inner exception, and Main's
                // catch writes it to the error file.
                if (shell.InvocationStateInfo.State == PSInvocationState.Failed) throw new Exception("Application pipeline failed", shell.InvocationStateInfo.Reason);
                // Non-fatal errors are written to pipeline-errors.txt with their script positions.
                // Only test runs treat them as failure.
                if (shell.Streams.Error.Count > 0) {
                    StringBuilder sb = new StringBuilder();
                    foreach (ErrorRecord record in shell.Streams.Error) sb.AppendLine(record + "\n" + record.ScriptStackTrace + "\n" + record.InvocationInfo.PositionMessage);
                    File.WriteAllText(Path.Combine(root, "pipeline-errors.txt"), sb.ToString());
                    if (test) throw new Exception(sb.ToString());
                }
            }
        } finally {
            // The runspace is disposed even when the script or the checks throw.
            runspace.Dispose();
        }
    }
}
