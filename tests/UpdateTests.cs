using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.CSharp;
using Xunit;

/// <summary>
/// The update-server stand-in on a free port, serving a temporary folder, trusted by this process
/// only; and the builds the tests install, compiled from UpdateService's own source.
/// </summary>
public class UpdateHost : IDisposable {
    /// <summary>
    /// Four levels up from the test output folder, where tests/NewBuild.cs.txt and src/ are read
    /// from.
    /// </summary>
    public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../"));
    public readonly string Folder = Temp();
    public readonly UpdateServer Server;
    public readonly string Confirming, Silent, Driver;

    public UpdateHost() {
        Server = new UpdateServer(Folder, 0);
        // The callback replaces certificate validation for the whole process and accepts a
        // certificate only when its hash equals the server's.
        ServicePointManager.ServerCertificateValidationCallback = (s, certificate, c, e) => certificate.GetCertHashString() == UpdateServer.Certificate.GetCertHashString();
        Confirming = Build("9.0.0.0", true);
        Silent = Build("9.0.0.0", false);
        Driver = Build("1.0.0.0", false);
    }

    public static string Temp() { string path = Path.Combine(Path.GetTempPath(), "update-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }

    static string Build(string version, bool confirm) {
        string output = Path.Combine(Temp(), "GameTranslate13.exe");
        // CONFIRM is defined only for the confirming build, which links NewBuild.cs.txt with the
        // same UpdateService.cs and UpdateModels.cs as the program under test.
        var options = new CompilerParameters(new[] { "System.dll", "System.Core.dll", "System.Web.Extensions.dll" }, output) { GenerateExecutable = true, CompilerOptions = confirm ? "/define:CONFIRM" : "" };
        string main = File.ReadAllText(Path.Combine(Repo, "tests/NewBuild.cs.txt")).Replace("VERSION", "\"" + version + "\"");
        var result = new CSharpCodeProvider().CompileAssemblyFromSource(options, main, File.ReadAllText(Path.Combine(Repo, "src/UpdateService.cs")), File.ReadAllText(Path.Combine(Repo, "src/UpdateModels.cs")));
        // Raising the first compiler error fails fixture creation, and with it every test in the
        // class.
        if (result.Errors.HasErrors) throw new Exception(result.Errors[0].ToString());
        return output;
    }

    /// <summary>
    /// The shipped settings with ManifestUrl pointed at this stand-in, or at another of its files.
    /// </summary>
    public string Settings(string manifest, bool withKey = true) {
        var settings = new Dictionary<string, object> { { "ManifestUrl", Server.Url(manifest) } };
        if (withKey) settings["PublicKey"] = PublicKey;
        return new JavaScriptSerializer().Serialize(settings);
    }

    public static string PublicKey {
        get {
            // The key is read from the update-settings.json resource embedded in the service's
            // assembly, so the tests use the same key as the shipped settings.
            using (var reader = new StreamReader(typeof(UpdateService).Assembly.GetManifestResourceStream("update-settings.json")))
                return new JavaScriptSerializer().Deserialize<UpdateSettings>(reader.ReadToEnd()).PublicKey;
        }
    }

    /// <summary>
    /// The package is always served as package.exe, and each call overwrites it; this is how tests
    /// switch builds between checks.
    /// </summary>
    public void Serve(string package) { File.Copy(package, Path.Combine(Folder, "package.exe"), true); }

    /// <summary>
    /// Polls every 50 ms while state() returns busy, for at most 60 seconds, then returns the
    /// latest state, which may still be busy after a timeout.
    /// </summary>
    public static string Wait(Func<string> state, string busy) {
        var watch = Stopwatch.StartNew();
        while (state() == busy && watch.ElapsedMilliseconds < 60000) Thread.Sleep(50);
        return state();
    }

    public void Dispose() { Server.Dispose(); }
}

public class UpdateTests : IClassFixture<UpdateHost> {
    readonly UpdateHost host;
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own data folder while the
    /// host is shared.
    /// </summary>
    readonly string data = UpdateHost.Temp();
    public UpdateTests(UpdateHost host) { this.host = host; }

    /// <summary>
    /// The assembly holding UpdateService serves both as the running program and as the package
    /// whose version counts as current.
    /// </summary>
    static string Program { get { return typeof(UpdateService).Assembly.Location; } }

    void Check(string manifest) {
        UpdateService.Initialize(host.Settings(manifest), data, Program);
        UpdateService.Check();
        UpdateHost.Wait(() => UpdateService.State, "Checking");
    }

    [Fact]
    public void CheckTellsANewerSignedReleaseFromTheSameVersion() {
        File.WriteAllText(Path.Combine(host.Folder, "notes.txt"), "Faster reading");
        host.Serve(host.Confirming);
        Check("manifest.json");
        Assert.Equal("Available", UpdateService.State);
        Assert.Equal("9.0.0.0", UpdateService.AvailableVersion);
        Assert.Equal("Faster reading", UpdateService.Notes);
        // Serving the program's own build offers the same version, which Check is expected to
        // report as Current.
        host.Serve(Program);
        Check("manifest.json");
        Assert.Equal("Current", UpdateService.State);
    }

    [Fact]
    public void CheckRefusesChangedOversizedAndPlainHttpManifests() {
        // A release of 4096 bytes with a hash of 64 'a's is signed by Envelope. The test then
        // writes three manifests from it: one whose Payload is replaced after signing with 4097 as
        // the size, one whose URL uses plain http, and one of 65537 spaces. Each is expected to
        // end in Error with its own message.
        string release = "{\"Version\":\"9.0.0.0\",\"Size\":4096,\"Sha256\":\"" + new string('a', 64) + "\",\"Url\":\"" + host.Server.Url("package.exe") + "\",\"Notes\":\"\"}";
        var signed = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(UpdateServer.Envelope(release));
        signed["Payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(release.Replace("4096", "4097")));
        File.WriteAllText(Path.Combine(host.Folder, "changed.json"), new JavaScriptSerializer().Serialize(signed));
        File.WriteAllText(Path.Combine(host.Folder, "plain.json"), UpdateServer.Envelope(release.Replace("https://", "http://")));
        File.WriteAllText(Path.Combine(host.Folder, "huge.json"), new string(' ', 65537));
        Check("changed.json");
        Assert.Equal("Error", UpdateService.State);
        Assert.Equal("ตรวจสอบผู้เผยแพร่อัปเดตไม่ผ่าน", UpdateService.Error);
        Check("plain.json");
        Assert.Equal("ที่อยู่ไฟล์อัปเดตไม่ถูกต้อง", UpdateService.Error);
        Check("huge.json");
        Assert.Equal("ไฟล์อัปเดตใหญ่เกินที่กำหนด", UpdateService.Error);
    }

    [Fact]
    public void DownloadKeepsAVerifiedPackageAndRefusesAnother() {
        host.Serve(host.Confirming);
        Check("manifest.json");
        UpdateService.Download();
        Assert.Equal("Ready", UpdateHost.Wait(() => UpdateService.State, "Downloading"));
        // The download creates its staging folder under data/updates; the test takes the first one
        // found.
        string folder = Directory.GetDirectories(Path.Combine(data, "updates"))[0];
        Assert.Equal(File.ReadAllBytes(host.Confirming), File.ReadAllBytes(Path.Combine(folder, "package.exe")));
        var release = UpdateService.VerifyManifest(File.ReadAllText(Path.Combine(folder, "release.json")), UpdateHost.PublicKey);
        // A package of another assembly version than the signed one is refused.
        release.Version = "8.0.0.0";
        Assert.Throws<InvalidDataException>(() => UpdateService.VerifyFile(Path.Combine(folder, "package.exe"), release));
        // The server's package changes after the check: its size and hash no longer match.
        Check("manifest.json");
        host.Serve(host.Silent);
        UpdateService.Download();
        Assert.Equal("Error", UpdateHost.Wait(() => UpdateService.State, "Downloading"));
    }

    /// <summary>
    /// Copies the program as the installed target under HOME, then lets a driver process, not this
    /// one, check, download and start the install; the copied updater takes over from there.
    /// </summary>
    string Install(string package, out string target, out string staging, Func<string, bool> done) {
        // HOME and the app folder are fresh temporary folders, so neither the installed copy nor
        // the driver's data touches this test's data folder.
        string home = UpdateHost.Temp(), app = UpdateHost.Temp();
        target = Path.Combine(app, "GameTranslate13.exe");
        File.Copy(Program, target);
        host.Serve(package);
        string settings = Path.Combine(home, "settings.json");
        File.WriteAllText(settings, host.Settings("manifest.json"));
        // The certificate hash is passed as an argument because the validation callback set by
        // UpdateHost applies only to this process.
        var start = new ProcessStartInfo(host.Driver, "--install \"" + settings + "\" \"" + target + "\" " + UpdateServer.Certificate.GetCertHashString()) { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = home;
        // With HOME replaced, the driver's data lands in HOME/.local/share/GameTranslate13, which
        // is read back below.
        start.EnvironmentVariables.Remove("DISPLAY");
        // The driver must exit within 60 seconds; the install then goes on in the copied updater,
        // so completion is polled through done for up to 90 seconds.
        using (Process driver = Process.Start(start)) Assert.True(driver.WaitForExit(60000));
        string root = Path.Combine(home, ".local/share/GameTranslate13");
        staging = Directory.GetDirectories(Path.Combine(root, "updates"))[0];
        var watch = Stopwatch.StartNew();
        while (!done(root) && watch.ElapsedMilliseconds < 90000) Thread.Sleep(200);
        return root;
    }

    [Fact]
    public void InstallReplacesTheProgramOnceTheNewBuildConfirms() {
        string target, staging;
        Install(host.Confirming, out target, out staging, root => File.Exists(Path.Combine(Directory.GetDirectories(Path.Combine(root, "updates"))[0], "result.txt")));
        Assert.Equal("Updated 9.0.0.0", File.ReadAllText(Path.Combine(staging, "result.txt")));
        Assert.Equal(File.ReadAllBytes(host.Confirming), File.ReadAllBytes(target));
        // ready.txt holds the version the new build reported, and no .previous.tmp copy may be
        // left beside the target.
        Assert.Equal("9.0.0.0", File.ReadAllText(Path.Combine(staging, "ready.txt")));
        Assert.False(File.Exists(target + ".previous.tmp"));
    }

    [Fact]
    public void InstallRestoresTheOldProgramWhenTheNewBuildNeverConfirms() {
        string target, staging;
        // Silent is compiled without CONFIRM. The test waits for update-error.txt, then expects an
        // IOException in update-log.txt, the original bytes back in the target and no result.txt.
        string root = Install(host.Silent, out target, out staging, r => File.Exists(Path.Combine(r, "update-error.txt")));
        Assert.Contains("install failed: IOException", File.ReadAllText(Path.Combine(root, "update-log.txt")));
        Assert.Equal(File.ReadAllBytes(Program), File.ReadAllBytes(target));
        Assert.False(File.Exists(Path.Combine(staging, "result.txt")));
    }

    [Fact]
    public void SignalReadyWritesOnlyAReadyFileUnderUpdates() {
        // SignalReady is expected to accept only a file named ready.txt in a folder below
        // data/updates, and to write the current version into it.
        UpdateService.Initialize("{}", data, Program);
        string folder = Path.Combine(data, "updates", "x");
        Directory.CreateDirectory(folder);
        UpdateService.SignalReady(Path.Combine(folder, "ready.txt"));
        Assert.Equal(UpdateService.CurrentVersion, File.ReadAllText(Path.Combine(folder, "ready.txt")));
        Assert.Throws<InvalidDataException>(() => UpdateService.SignalReady(Path.Combine(data, "ready.txt")));
        Assert.Throws<InvalidDataException>(() => UpdateService.SignalReady(Path.Combine(folder, "other.txt")));
    }

    [Fact]
    public void LibraryRefreshesIntoAVerifiedCache() {
        string library = Path.Combine(host.Folder, "library");
        Directory.CreateDirectory(library);
        byte[] payload;
        using (var packed = new MemoryStream()) {
            using (var gzip = new System.IO.Compression.GZipStream(packed, System.IO.Compression.CompressionMode.Compress))
                for (int i = 0; i < 400; i++) { byte[] line = Encoding.UTF8.GetBytes("term" + i * 7919 % 4000 + " = คำ" + i + "\n"); gzip.Write(line, 0, line.Length); }
            payload = packed.ToArray();
        }
        File.WriteAllBytes(Path.Combine(library, "library.gz"), payload);
        File.WriteAllText(Path.Combine(library, "version.txt"), "1.2");
        UpdateService.Initialize(host.Settings("manifest.json"), data, Program);
        LibraryService.CheckNow();
        Assert.Equal("Updated", UpdateHost.Wait(() => LibraryService.State, "Checking"));
        string version;
        Assert.Equal(payload, LibraryService.LoadCached(out version));
        Assert.Equal("1.2", version);
        // A second check with nothing changed reports Current, and one byte appended to the cache
        // file makes LoadCached return null.
        LibraryService.CheckNow();
        Assert.Equal("Current", UpdateHost.Wait(() => LibraryService.State, "Checking"));
        File.AppendAllText(Path.Combine(data, "library", "library-cache.bin"), "x");
        Assert.Null(LibraryService.LoadCached(out version));
        DateTime last = LibraryService.CheckedAt;
        // Without PublicKey in the settings, CheckNow is expected to skip the check, so CheckedAt
        // keeps its earlier value.
        UpdateService.Initialize(host.Settings("manifest.json", false), data, Program);
        LibraryService.CheckNow();
        Assert.Equal(last, LibraryService.CheckedAt);
    }

    [Fact]
    public void UsageBodyCarriesOnlyFigures() {
        string file = Path.Combine(data, "ai-settings.json");
        // The settings hold an API key beside the provider and a request count. Body is expected
        // to carry the provider under a and the count as a number, but none of the key. Read of a
        // missing file is expected to give an empty result.
        File.WriteAllText(file, "{\"Provider\":\"gemini\",\"ApiKey\":\"secret-key\",\"Requests\":12}");
        var body = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(AiUsage13.Body("id1", "1.0.0.0", "Dark", "1", file));
        Assert.Equal("id1", body["id"]); Assert.Equal("1.0.0.0", body["v"]); Assert.Equal("Dark", body["theme"]); Assert.Equal("1", body["share"]);
        var usage = (IDictionary)body["ai"];
        Assert.Equal("gemini", usage["a"]); Assert.Equal(12, usage["Requests"]);
        Assert.DoesNotContain("secret", AiUsage13.Body("id1", "1.0.0.0", "Dark", "1", file));
        Assert.Empty(AiUsage13.Read(Path.Combine(data, "missing.json")));
    }
}
