/*
 * Checks a signed release notice over HTTPS, downloads and verifies the new executable, and hands
 * installation to a copy of the running program that swaps the file in place and rolls back on
 * failure. Check, Download and StartInstall must run in that order, because each one requires the
 * state string the previous one left behind (Available, then Ready). Check also keeps the raw
 * signed envelope, and every later step verifies it again. Background work goes through Begin, so
 * only one operation runs at a time and any exception becomes the Error state. Apply runs in the
 * helper process and confirms the new build through a ready.txt token that SignalReady writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public static class UpdateService
{
    /// <summary>
    /// Guards state, error, release, envelope, folder and operation, which the background task and
    /// UI callers share.
    /// </summary>
    private static readonly object gate = new object();
    private static UpdateSettings settings = new UpdateSettings();
    private static Task operation;
    private static string state = "Disabled";
    private static string error = "";
    private static string folder;
    private static string root;
    private static string executable;
    private static string envelope;
    private static UpdateRelease release;
    /// <summary>
    /// Upper bound in bytes for the Size a signed manifest may declare; VerifyManifest rejects
    /// anything larger.
    /// </summary>
    private const long MaxFile = 209715200L;

    public static string CurrentVersion { get { return typeof(UpdateService).Assembly.GetName().Version.ToString(); } }
    internal static string PublicKeyValue { get { return settings.PublicKey; } }
    internal static string ManifestUrlValue { get { return settings.ManifestUrl; } }
    internal static string RootValue { get { return root; } }

    /// <summary>
    /// Depends only on ManifestUrl being non-blank, so a configuration without a public key still
    /// counts as configured.
    /// </summary>
    public static bool Configured { get { return !string.IsNullOrWhiteSpace(settings.ManifestUrl); } }
    public static string State { get { lock (gate) { return state; } } }
    public static string Error { get { lock (gate) { return error; } } }
    public static string AvailableVersion { get { lock (gate) { return release == null ? "" : release.Version; } } }
    public static string Notes { get { lock (gate) { return release == null ? "" : release.Notes; } } }

    /// <summary>
    /// Must run before any other member, because Log, Download, StartInstall and Apply all build
    /// paths from root and executable; a malformed manifest URL throws here rather than at the
    /// first check.
    /// </summary>
    public static void Initialize(string json, string dataRoot, string appPath)
    {
        settings = new JavaScriptSerializer().Deserialize<UpdateSettings>(json);
        root = Path.GetFullPath(dataRoot);
        executable = Path.GetFullPath(appPath);
        if (Configured) Https(settings.ManifestUrl);
        state = Configured ? "Idle" : "Disabled";
    }

    /// <summary>
    /// Accepts only absolute https URIs with no user-info part; Uri lowercases the scheme, so an
    /// upper-case scheme still passes, and anything else throws InvalidDataException.
    /// </summary>
    private static Uri Https(string value)
    {
        Uri uri;
        if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https" || !String.IsNullOrEmpty(uri.UserInfo))
            throw new InvalidDataException("ที่อยู่ไฟล์อัปเดตไม่ถูกต้อง");
        return uri;
    }

    /// <summary>
    /// The envelope carries a base64 payload and signature; the RSA SHA-256 signature is checked
    /// over the raw payload bytes before the payload is parsed, so unsigned content is never read
    /// as a release. Both the text length and the serializer are capped at 65536 characters, and
    /// malformed base64 throws FormatException.
    /// </summary>
    public static UpdateRelease VerifyManifest(string json, string publicKey)
    {
        if (json == null || json.Length > 65536)
            throw new InvalidDataException("ข้อมูลอัปเดตใหญ่เกินไป");
        var serializer = new JavaScriptSerializer { MaxJsonLength = 65536 };
        var signed = serializer.Deserialize<UpdateEnvelope>(json);
        var payload = Convert.FromBase64String(signed.Payload);
        var signature = Convert.FromBase64String(signed.Signature);
        using (var rsa = new RSACryptoServiceProvider())
        {
            // Keeps the imported key out of the persistent key store for this temporary provider.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(publicKey);
            if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                throw new InvalidDataException("ตรวจสอบผู้เผยแพร่อัปเดตไม่ผ่าน");
        }
        var info = serializer.Deserialize<UpdateRelease>(Encoding.UTF8.GetString(payload));
        Version version;
        // Version must parse, Size must lie between 1024 and MaxFile, and Sha256 must be exactly
        // 64 hex digits; the \A and \z anchors mean even a trailing newline fails the match.
        if (info == null || !Version.TryParse(info.Version, out version) || version.Major < 0
            || info.Size < 1024 || info.Size > MaxFile || info.Sha256 == null
            || !Regex.IsMatch(info.Sha256, "\\A[0-9a-fA-F]{64}\\z"))
            throw new InvalidDataException("รายละเอียดอัปเดตไม่ครบ");
        Https(info.Url);
        if (info.Notes != null && info.Notes.Length > 2000)
            throw new InvalidDataException("รายละเอียดอัปเดตยาวเกินไป");
        return info;
    }

    public static void VerifyFile(string path, UpdateRelease info)
    {
        var length = new FileInfo(path).Length;
        if (length != info.Size) throw new InvalidDataException("ดาวน์โหลดไฟล์อัปเดตไม่ครบ");
        string actual;
        using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(path)) actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        if (!actual.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("ไฟล์อัปเดตไม่ตรงกับต้นฉบับ");
        if (System.Reflection.AssemblyName.GetAssemblyName(path).Version != new Version(info.Version))
            throw new InvalidDataException("เลขเวอร์ชันในไฟล์อัปเดตไม่ตรงกัน");
    }

    /// <summary>
    /// Appends a timestamped line to update-log.txt under root and swallows any failure, so logging
    /// can never abort an update step.
    /// </summary>
    internal static void Log(string text)
    {
        try
        {
            File.AppendAllText(Path.Combine(root, "update-log.txt"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + "\r\n", Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// Retries only IOException and UnauthorizedAccessException, up to six attempts, sleeping 500
    /// ms times the attempt number (500, 1000, 1500, 2000, 2500, about 7.5 s in total). Any other
    /// exception, or the sixth failure, is rethrown at once.
    /// </summary>
    private static void RetryFile(string what, Action action)
    {
        for (var attempt = 1; ; attempt++)
        {
            try { action(); return; }
            catch (Exception ex)
            {
                var transient = ex is IOException || ex is UnauthorizedAccessException;
                if (!transient || attempt >= 6) throw;
                Log(what + ": attempt " + attempt + " failed (" + ex.Message + "), trying again");
                Thread.Sleep(500 * attempt);
            }
        }
    }

    /// <summary>
    /// Streams the response into output and enforces limit twice: up front through Content-Length,
    /// and as a running total, because the header can be missing (-1) or wrong. With limit 65536, a
    /// 70000-byte body fails on the third 32768-byte read, and bytes already written stay in output
    /// for the caller to discard.
    /// </summary>
    internal static void Fetch(string url, Stream output, long limit)
    {
        // OR adds TLS 1.2, which .NET 4.5 does not enable by default, and keeps any protocols
        // already set.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        var request = (HttpWebRequest)WebRequest.Create(Https(url));
        request.UserAgent = "GameTranslate/" + CurrentVersion;
        request.Timeout = 30000;
        request.ReadWriteTimeout = 30000;
        request.AllowAutoRedirect = true;
        using (var response = (HttpWebResponse)request.GetResponse())
        {
            // Redirects are followed automatically, so the final address is checked again to make
            // sure it is still https.
            Https(response.ResponseUri.AbsoluteUri);
            if (response.ContentLength > limit) throw new InvalidDataException("ไฟล์อัปเดตใหญ่เกินที่กำหนด");
            using (var input = response.GetResponseStream())
            {
                var buffer = new byte[32768];
                long total = 0;
                int count;
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    total += count;
                    if (total > limit) throw new InvalidDataException("ไฟล์อัปเดตใหญ่เกินที่กำหนด");
                    output.Write(buffer, 0, count);
                }
            }
        }
    }

    /// <summary>
    /// If an operation is still running, the request is dropped with no change to state. Otherwise
    /// the busy state is set and the error is cleared under the lock. An exception from work sets
    /// Error; on success, work must set the final state itself.
    /// </summary>
    private static void Begin(string busy, Action work)
    {
        lock (gate)
        {
            if (operation != null && !operation.IsCompleted) return;
            state = busy;
            error = "";
            operation = Task.Run(() =>
            {
                try { work(); }
                catch (Exception ex) { lock (gate) { error = ex.Message; state = "Error"; } }
            });
        }
    }

    public static void Check()
    {
        if (!Configured) { lock (gate) state = "Disabled"; return; }
        Begin("Checking", () =>
        {
            string json = null; Exception last = null;
            for (var attempt = 0; attempt < 3 && json == null; attempt++)
            {
                try
                {
                    using (var output = new MemoryStream())
                    {
                        Fetch(settings.ManifestUrl, output, 65536);
                        json = Encoding.UTF8.GetString(output.ToArray());
                    }
                }
                catch (Exception ex)
                {
                    last = ex;
                    Log("check: attempt " + (attempt + 1) + " failed (" + ex.Message + ")");
                    if (attempt < 2) Thread.Sleep(attempt == 0 ? 2000 : 5000);
                }
            }
            if (json == null) throw last;
            var info = VerifyManifest(json, settings.PublicKey);
            lock (gate)
            {
                // The raw envelope is kept rather than just the parsed release, so Download and
                // the installer can verify the signature again.
                envelope = json;
                release = info;
                state = new Version(info.Version) > new Version(CurrentVersion) ? "Available" : "Current";
            }
        });
    }

    /// <summary>
    /// Each download goes into a fresh GUID folder under root/updates. Passing info.Size as the
    /// fetch limit stops an oversized body early. release.json is written, and Ready set, only
    /// after the package passes VerifyFile.
    /// </summary>
    public static void Download()
    {
        if (State != "Available") return;
        Begin("Downloading", () =>
        {
            var downloads = Path.Combine(root, "updates");
            var staging = Path.Combine(downloads, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            var info = VerifyManifest(envelope, settings.PublicKey);
            var file = Path.Combine(staging, "package.exe");
            try
            {
                Exception last = null;
                var done = false;
                for (var attempt = 0; attempt < 3 && !done; attempt++)
                {
                    try
                    {
                        // File.Create truncates on every attempt, so a partial earlier attempt
                        // cannot leak into the next one.
                        using (var output = File.Create(file)) Fetch(info.Url, output, info.Size);
                        VerifyFile(file, info);
                        done = true;
                    }
                    catch (Exception ex)
                    {
                        last = ex;
                        UpdateService.Log("download: attempt " + (attempt + 1) + " failed (" + ex.Message + ")");
                        if (attempt < 2) Thread.Sleep(attempt == 0 ? 2000 : 5000);
                    }
                }
                if (!done) throw last;
                File.WriteAllText(Path.Combine(staging, "release.json"), envelope, Encoding.UTF8);
                lock (gate) { folder = staging; state = "Ready"; }
            }
            catch { try { File.Delete(file); } catch { } throw; }
        });
    }

    /// <summary>
    /// Wraps a path in double quotes and rejects an embedded quote or a trailing backslash. Under
    /// Windows command-line rules, a backslash before the closing quote escapes it and would merge
    /// this argument with the next.
    /// </summary>
    private static string Quote(string value)
    {
        if (value.Contains("\"") || value.EndsWith("\\")) throw new ArgumentException("Invalid update argument");
        return "\"" + value + "\"";
    }

    /// <summary>
    /// Verifies release.json and package.exe from disk again just before launch. The running
    /// executable is copied into the staging folder as updater.exe and run with the process id,
    /// target and folder, so the helper is not running from the file it must replace.
    /// </summary>
    public static void StartInstall()
    {
        if (State != "Ready") throw new InvalidOperationException("ไฟล์อัปเดตยังไม่พร้อม");
        var info = VerifyManifest(File.ReadAllText(Path.Combine(folder, "release.json")), settings.PublicKey);
        VerifyFile(Path.Combine(folder, "package.exe"), info);
        var updater = Path.Combine(folder, "updater.exe");
        File.Copy(executable, updater, true);
        var psi = new ProcessStartInfo(updater, "--apply-update " + Process.GetCurrentProcess().Id + " " +
            Quote(executable) + " " + Quote(folder)) { UseShellExecute = false, CreateNoWindow = true };
        Process.Start(psi);
        lock (gate) state = "Installing";
    }

    /// <summary>
    /// Kills the process after 4 s; because the thread is a background thread, it does not keep the
    /// process alive if the process exits first.
    /// </summary>
    public static void ForceExitSoon()
    {
        var thread = new Thread(() => { Thread.Sleep(4000); try { Process.GetCurrentProcess().Kill(); } catch { } });
        thread.IsBackground = true;
        thread.Start();
    }

    /// <summary>
    /// Called by the newly installed build. It writes its own version into the token so Apply can
    /// tell that the expected build really started. The path must end in ready.txt and lie under
    /// root/updates, or under an updates folder inside a numbered application folder in local
    /// application data.
    /// </summary>
    public static void SignalReady(string path)
    {
        if (String.IsNullOrEmpty(path)) return;
        var full = Path.GetFullPath(path);
        bool inside = full.StartsWith(Path.Combine(root, "updates") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                   || full.StartsWith(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                           "GameTranslate8", "updates") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        if (!inside)
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var rel = full.StartsWith(local + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                ? full.Substring(local.Length + 1) : "";
            inside = Regex.IsMatch(rel, @"^GameTranslate\d+[\\/]updates[\\/]", RegexOptions.IgnoreCase);
        }
        if (!inside || Path.GetFileName(full) != "ready.txt")
            throw new InvalidDataException("Invalid update confirmation path");
        // Written beside the token and renamed into place, so Apply, which reads the token as soon
        // as it exists, never sees it empty.
        File.WriteAllText(full + ".tmp", CurrentVersion);
        File.Move(full + ".tmp", full);
    }

    /// <summary>
    /// Runs inside updater.exe. It requires the staging folder to be under root/updates and the
    /// target to be an existing .exe. The signed version must be strictly newer than the target's
    /// assembly version, so an equal or older build is refused. It waits 15 s for the old process,
    /// kills it, then waits 15 s more.
    /// </summary>
    public static void Apply(int parentId, string target, string staging)
    {
        target = Path.GetFullPath(target);
        staging = Path.GetFullPath(staging);
        var approvedRoot = Path.Combine(root, "updates") + Path.DirectorySeparatorChar;
        if (!staging.StartsWith(approvedRoot, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(target) || !target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Invalid installation path");
        var info = VerifyManifest(File.ReadAllText(Path.Combine(staging, "release.json")), settings.PublicKey);
        if (new Version(info.Version) <= AssemblyName.GetAssemblyName(target).Version)
            throw new InvalidDataException("อัปเดตนี้ไม่ได้ใหม่กว่ารุ่นที่ติดตั้ง");
        var package = Path.Combine(staging, "package.exe");
        VerifyFile(package, info);
        try
        {
            using (var parent = Process.GetProcessById(parentId))
            {
                if (!parent.WaitForExit(15000))
                {
                    try { parent.Kill(); } catch { }
                    if (!parent.WaitForExit(15000)) throw new IOException("โปรแกรมเดิมยังปิดไม่เสร็จ");
                }
            }
        }
        catch (ArgumentException) { }

        // Copying the package next to the old executable keeps the replacement
        // on one volume, so the switch itself is a single atomic rename
        var adjacent = target + ".update-" + Guid.NewGuid().ToString("N") + ".tmp";
        // Holds the old executable after the swap; it is deleted on success and restored on
        // failure.
        var backup = target + ".previous.tmp";
        var readyToken = Path.Combine(staging, "ready.txt");
        // Decides the rollback path: before the swap the target is untouched and only needs
        // relaunching.
        var replaced = false;
        Process launched = null;
        try
        {
            // Retried because the old executable can stay locked briefly after its process exits;
            // a leftover copy is removed first because the copy does not overwrite.
            RetryFile("copy", () =>
            {
                if (File.Exists(adjacent)) File.Delete(adjacent);
                File.Copy(package, adjacent, false);
            });
            VerifyFile(adjacent, info);
            // File.Replace puts the verified copy in place of the target and moves the old file to
            // backup.
            RetryFile("replace", () => File.Replace(adjacent, target, backup));
            replaced = true;
            // Removes any earlier token so that a stale file cannot count as confirmation.
            if (File.Exists(readyToken)) File.Delete(readyToken);
            launched = Process.Start(new ProcessStartInfo(target, "--update-started " + Quote(readyToken))
                { UseShellExecute = false, CreateNoWindow = true });
            var watch = Stopwatch.StartNew();
            while (!File.Exists(readyToken) && watch.ElapsedMilliseconds < 30000 && !launched.HasExited)
                Thread.Sleep(100);
            if (!File.Exists(readyToken) || File.ReadAllText(readyToken) != info.Version)
                throw new IOException("เปิดรุ่นใหม่ไม่สำเร็จ กำลังคืนรุ่นเดิม");
            File.Delete(backup);
            File.WriteAllText(Path.Combine(staging, "result.txt"), "Updated " + info.Version);
        }
        catch (Exception ex)
        {
            UpdateService.Log("install failed: " + ex.GetType().Name + ": " + ex.Message);
            if (replaced)
            {
                // Stops the failed build before restoring backup over target, then relaunches the
                // old version.
                if (launched != null && !launched.HasExited) { launched.Kill(); launched.WaitForExit(5000); }
                File.Replace(backup, target, null);
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = false, CreateNoWindow = true });
            }
            else
            {
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = false, CreateNoWindow = true });
            }
            // After the relaunch the exception is rethrown. The finally block then removes any
            // leftover adjacent copy and releases the process handle.
            throw;
        }
        finally
        {
            if (File.Exists(adjacent)) File.Delete(adjacent);
            if (launched != null) launched.Dispose();
        }
    }
}
