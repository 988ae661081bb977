/*
 * Refreshes a data library using the same signed-manifest scheme as application updates, and
 * serves the last verified copy from a local cache. Its manifest URL, public key, fetching and
 * signature checks all come from UpdateService, so UpdateService.Initialize must have run first.
 * CheckNow runs one background check at a time and downloads only when the signed version is newer
 * than the cached one. Progress is reported through a lock-guarded state string and the Updated
 * flag.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public static class LibraryService
{
    /// <summary>
    /// Guards state, error and version, and the check for a task already in progress.
    /// </summary>
    private static readonly object gate = new object();
    private static Task work;
    private static string state = "Idle";
    private static string error = "";
    private static string version = "";
    // Set by the background checker once it fetches a newer library
    public static volatile bool Updated;

    public static string State { get { lock (gate) return state; } }
    public static string Error { get { lock (gate) return error; } }
    public static string Version { get { lock (gate) return version; } }

    private static string Folder
    {
        // Falls back to the temp folder when UpdateService has no root yet.
        get { return Path.Combine(UpdateService.RootValue ?? Path.GetTempPath(), "library"); }
    }

    // Resolved relative to the application's update manifest
    private static string ManifestUrl
    {
        get
        {
            var app = UpdateService.ManifestUrlValue;
            // Relative resolution replaces the last segment of the application manifest path with
            // library/manifest.json; an invalid application URL throws here, and CheckNow catches
            // it.
            return String.IsNullOrWhiteSpace(app) ? "" : new Uri(new Uri(app), "library/manifest.json").AbsoluteUri;
        }
    }

    /// <summary>
    /// Returns the cached bytes only when both files exist, the stored manifest's signature
    /// verifies, and size and hash match. Any failure or exception returns null with cachedVersion
    /// left empty; success also updates Version.
    /// </summary>
    public static byte[] LoadCached(out string cachedVersion)
    {
        cachedVersion = "";
        try
        {
            var data = Path.Combine(Folder, "library-cache.bin");
            var meta = Path.Combine(Folder, "library-cache.json");
            if (!File.Exists(data) || !File.Exists(meta) || string.IsNullOrEmpty(UpdateService.PublicKeyValue)) return null;
            var info = UpdateService.VerifyManifest(File.ReadAllText(meta, Encoding.UTF8), UpdateService.PublicKeyValue);
            var bytes = File.ReadAllBytes(data);
            if (bytes.LongLength != info.Size || !Hash(bytes).Equals(info.Sha256, StringComparison.OrdinalIgnoreCase)) return null;
            cachedVersion = info.Version;
            lock (gate) version = info.Version;
            return bytes;
        }
        catch { return null; }
    }

    private static string Hash(byte[] data)
    {
        // Produces uppercase hex without dashes, the same form VerifyFile builds.
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
    }

    /// <summary>
    /// Returns silently when there is no library URL or no public key.
    /// </summary>
    public static void CheckNow()
    {
        string url;
        try { url = ManifestUrl; } catch { return; }
        if (String.IsNullOrEmpty(url) || String.IsNullOrEmpty(UpdateService.PublicKeyValue)) return;
        lock (gate)
        {
            // State is claimed here, so a second call before work is stored also returns.
            if (work != null && !work.IsCompleted || state == "Checking") return;
            state = "Checking";
            error = "";
        }
        CheckedAt = DateTime.Now;
        work = Task.Run(() =>
        {
            try
            {
                string json;
                using (var stream = new MemoryStream())
                {
                    UpdateService.Fetch(url, stream, 65536);
                    json = Encoding.UTF8.GetString(stream.ToArray());
                }
                var info = UpdateService.VerifyManifest(json, UpdateService.PublicKeyValue);
                string current;
                LoadCached(out current);
                var latest = new Version(info.Version);
                if (current.Length > 0 && latest <= new Version(current))
                {
                    lock (gate) state = "Current";
                    return;
                }
                Directory.CreateDirectory(Folder);
                var temp = Path.Combine(Folder, "library-download.tmp");
                try
                {
                    byte[] payload;
                    using (var stream = new MemoryStream())
                    {
                        // A limit of Size plus 1024 lets the fetch finish, and the exact length
                        // check below then rejects any size mismatch.
                        UpdateService.Fetch(info.Url, stream, info.Size + 1024);
                        payload = stream.ToArray();
                    }
                    if (payload.LongLength != info.Size) throw new InvalidDataException("ดาวน์โหลดคลังไม่ครบ");
                    if (!Hash(payload).Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("คลังที่ดาวน์โหลดไม่ตรงกับต้นฉบับ");
                    File.WriteAllBytes(temp, payload);
                    var dataPath = Path.Combine(Folder, "library-cache.bin");
                    var metaPath = Path.Combine(Folder, "library-cache.json");
                    // The data file is replaced before the manifest; if the manifest write fails,
                    // the new data no longer matches the old hash, and LoadCached rejects the
                    // mixed cache.
                    File.Copy(temp, dataPath, true);
                    File.WriteAllText(metaPath, json, Encoding.UTF8);
                }
                finally { try { File.Delete(temp); } catch { } }
                lock (gate) { version = info.Version; state = "Updated"; }
                Updated = true;
            }
            catch (Exception ex) { lock (gate) { error = ex.Message; state = "Error"; } }
        });
    }

    /// <summary>
    /// Time the last check started; DateTime.MinValue means no check has run yet.
    /// </summary>
    public static DateTime CheckedAt = DateTime.MinValue;
}
