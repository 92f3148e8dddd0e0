using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalkMail;

/// <summary>What the update manifest on nordatia.net describes. The property
/// names follow the casing of the JSON, not C#.</summary>
public sealed class UpdateInfo {
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("released")] public string Released { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("headline")] public string Headline { get; set; } = "";
    [JsonPropertyName("notes")] public List<string> Notes { get; set; } = new();
    [JsonPropertyName("portableUrl")] public string PortableUrl { get; set; } = "";
    [JsonPropertyName("portableSha256")] public string PortableSha256 { get; set; } = "";
    [JsonPropertyName("portableSize")] public long PortableSize { get; set; }
    /// <summary>
    /// Only the first number counts: 6.9 to 7.0 is major, 6.3 to 6.9 is not.
    /// </summary>
    [JsonIgnore] public bool IsMajor => Updater.Parse(Version).Major > Updater.Current.Major;
    /// <summary>The update's version as the world writes it. Prefer this over
    /// reading the raw Version string.</summary>
    [JsonIgnore] public string DisplayVersion => Updater.Display(Updater.Parse(Version));
}

/// <summary>Talking to nordatia.net: find out whether a new TalkMail is out,
/// download it, run it.</summary>
public static class Updater {
    public const string ManifestUrl = "https://nordatia.net/downloads/talkmail-update.json";

    const string TrustedHost = "nordatia.net";
    /// <summary>
    /// Remembered for the life of the process and shared by every check.
    /// </summary>
    static EntityTagHeaderValue? _etag;
    static DateTimeOffset? _lastModified;
    static UpdateInfo? _lastInfo;

    static HttpClient CreateClient() {
        // On a timeout HttpClient throws TaskCanceledException, which UpdateErrors turns into
        // "took too long".
        var client = new HttpClient {Timeout = TimeSpan.FromSeconds(30)};
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"TalkMail/{Display(Current)}");
        return client;
    }

    static Version Normalize(Version v) => new(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>The version of the copy that's running.</summary>
    public static Version Current { get; } = Normalize(System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0));
    /// <summary>
    /// One client for every request, so connections are reused.
    /// </summary>
    static readonly HttpClient Http = CreateClient();

    public static string CurrentDisplay => Display(Current);

    /// <summary>Read a version and pad it out to four parts, so 6 and 6.0.0.0
    /// compare the same way.</summary>
    public static Version Parse(string s) => Version.TryParse(s.Trim().TrimStart('v', 'V'), out var v) ? Normalize(v) : new Version(0, 0, 0, 0);

    /// <summary>Write a version as the world writes it: 6, not 6.0.0.0.</summary>
    public static string Display(Version v) => v.Revision > 0 ? v.ToString(4) : v.Build > 0 ? v.ToString(3) : v.ToString(2);

    /// <summary>Ask the website what the latest version is. Returns null
    /// when this copy is already up to date.</summary>
    public static async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default) {
        using var req = new HttpRequestMessage(HttpMethod.Get, ManifestUrl);
        // Asks any cache on the way to check with the website rather than answer from its own
        // copy.
        req.Headers.CacheControl = new CacheControlHeaderValue {NoCache = true};
        // A conditional request: "has this changed since last time?" A busy
        // screen reader user triggering several checks shouldn't each cost
        // 30 seconds and a fresh download.
        if (_lastInfo is not null) {
            if (_etag is not null) req.Headers.IfNoneMatch.Add(_etag);
            if (_lastModified is not null) req.Headers.IfModifiedSince = _lastModified;
        }
        using var resp = await Http.SendAsync(req, ct);
        UpdateInfo info;
        // A 304 reuses the saved manifest; the checks below still run on it.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotModified && _lastInfo is not null) {
            info = _lastInfo;
        } else {
            resp.EnsureSuccessStatusCode();
            info = await resp.Content.ReadFromJsonAsync<UpdateInfo>(ct)
                   ?? throw new InvalidDataException("The update information on the website is empty.");
            // Validators and manifest are saved together, so a later 304 always maps to the body
            // they came with.
            _etag = resp.Headers.ETag;
            _lastModified = resp.Content.Headers.LastModified;
            _lastInfo = info;
        }
        if (!IsTrustedUrl(info.Url))
            throw new InvalidDataException("The update information points somewhere other than nordatia.net, so TalkMail won't use it.");
        // A SHA-256 written in hex is exactly 64 characters.
        if (info.Sha256.Length != 64 || !info.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("The update information has no valid checksum.");
        // An equal version also gives null.
        return Parse(info.Version) > Current ? info : null;
    }

    static bool IsTrustedUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u)
        && u.Scheme == Uri.UriSchemeHttps
        && (u.Host.Equals(TrustedHost, StringComparison.OrdinalIgnoreCase)
            || u.Host.Equals("www." + TrustedHost, StringComparison.OrdinalIgnoreCase));

    static string DownloadDir => Path.Combine(Path.GetTempPath(), "TalkMail-update");

    /// <summary>Download the installer (or the portable zip), check it really
    /// is what nordatia.net said it would be, and return where it was
    /// saved. <paramref name="progress"/> reports a percentage, 0-100 over
    /// the file's whole size.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<int> progress, CancellationToken ct) {
        try {
            // Clears an earlier download. A file still in use is left in place; any other error
            // stops the download.
            if (Directory.Exists(DownloadDir)) Directory.Delete(DownloadDir, true);
        } catch (IOException) { }
        Directory.CreateDirectory(DownloadDir);
        var portable = Settings.Portable;
        if (portable && !CanUpdatePortable(info))
            throw new InvalidDataException("There's no portable download for this version yet. Get it from https://nordatia.net/talkmail/");
        var url = portable ? info.PortableUrl : info.Url;
        var expected = portable ? info.PortableSha256 : info.Sha256;
        // The file name is the last part of the URL's path.
        var name = Path.GetFileName(new Uri(url).LocalPath);
        // A download the world can recognize: "TalkMail-Setup-6.3.exe" or
        // "TalkMail-Portable-6.3.zip", whatever the website calls it.
        if (portable) {
            if (!name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                name = $"TalkMail-Portable-{info.DisplayVersion}.zip";
        } else if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            name = $"TalkMail-Setup-{info.DisplayVersion}.exe";
        var path = Path.Combine(DownloadDir, name);
        // Reads the headers first so the body can be streamed to disk with progress instead of
        // held in memory.
        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // With no Content-Length the manifest's size is used; if that is 0 too, no progress is
        // reported.
        var total = resp.Content.Headers.ContentLength ?? (portable ? info.PortableSize : info.Size);
        using var src = await resp.Content.ReadAsStreamAsync(ct);
        using (var dst = File.Create(path))
        using (var sha = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256)) {
            var buffer = new byte[81920];
            long done = 0; int last = -1;
            while (true) {
                int n = await src.ReadAsync(buffer, ct);
                if (n == 0) break;
                await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                // Hashing as it writes means the file isn't read back afterwards.
                sha.AppendData(buffer, 0, n);
                done += n;
                if (total > 0) {
                    // Example: 5,000,000 of 20,000,000 bytes is 25. Capped at 100 if more arrives
                    // than expected; reported only when it changes.
                    int pct = (int)Math.Min(100, done * 100 / total);
                    if (pct != last) { last = pct; progress.Report(pct); }
                }
            }
            if (!Convert.ToHexString(sha.GetHashAndReset()).Equals(expected, StringComparison.OrdinalIgnoreCase)) {
                // The file is still open inside this using block and can't be deleted until it is
                // closed.
                dst.Close();
                File.Delete(path);
                throw new InvalidDataException("The download didn't match the checksum on the website, so it has been deleted. Try again later.");
            }
        }
        return path;
    }

    /// <summary>
    /// The same checks CheckAsync makes on the installer's URL and checksum.
    /// </summary>
    public static bool CanUpdatePortable(UpdateInfo info) =>
        IsTrustedUrl(info.PortableUrl) && info.PortableSha256.Length == 64 && info.PortableSha256.All(Uri.IsHexDigit);

    // Replace the copy that's running: move each file aside first (the
    // running one can be renamed though not overwritten), then put the new
    // one in its place.
    public static void ApplyPortable(string zipPath) {
        var dir = AppContext.BaseDirectory;
        var extract = Path.Combine(DownloadDir, "portable");
        // ExtractToDirectory throws if a file it wants to write already exists.
        if (Directory.Exists(extract)) Directory.Delete(extract, true);
        System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, extract);
        // A zip may or may not have a folder of its own in it: when all it
        // holds is a single folder, the new copy is in there.
        var root = extract;
        // Example: a zip holding only "TalkMail-6.3/" with the files inside uses that folder as
        // the root.
        if (Directory.GetFiles(extract).Length == 0) {
            var folders = Directory.GetDirectories(extract);
            if (folders.Length == 1) root = folders[0];
        }
        // Checked before any file of the running copy is touched.
        if (!File.Exists(Path.Combine(root, "TalkMail.exe")))
            throw new InvalidDataException("The download doesn't contain TalkMail.exe.");
        var replaced = new List<(string Dest, string? Old)>();
        try {
            foreach (var src in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)) {
                var rel = Path.GetRelativePath(root, src);
                // A portable copy keeps its data in a "TalkMail Data" folder
                // next to the exe; that folder holds the settings, and the
                // account passwords in them, so the zip never supplies a
                // replacement for it.
                if (rel.StartsWith("TalkMail Data", StringComparison.OrdinalIgnoreCase)) continue;
                var dest = Path.Combine(dir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                string? old = null;
                if (File.Exists(dest)) {
                    // Any .old left by an earlier swap is deleted first, since File.Move fails
                    // when the target exists.
                    old = dest + ".old";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(dest, old);
                }
                // Recorded before the copy, so a copy that fails partway is undone too.
                replaced.Add((dest, old));
                File.Copy(src, dest);
            }
        } catch (Exception) {
            // Undo what's been put in place, so the copy that's running doesn't
            // end up half one version and half another.
            foreach (var (dest, old) in Enumerable.Reverse(replaced)) { try { if (File.Exists(dest)) File.Delete(dest); if (old is not null) File.Move(old, dest); } catch (Exception) { } }
            throw;
        }
        // The .old files stay behind; CleanUp removes them later.
        try { Directory.Delete(extract, true); } catch (Exception) { }
    }

    /// <summary>Hand the download to Windows to run as the installer does.</summary>
    public static void RunInstaller(string path) {
        // Shell execute lets Windows run the file as it would from Explorer, including any
        // elevation prompt. The switches go to the installer unchanged.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) {
            Arguments = "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RELAUNCH=1",
            UseShellExecute = true
        });
    }

    /// <summary>Remove the downloaded installer and, in a portable copy, the *.old
    /// files left beside the exe by the last swap.</summary>
    public static void CleanUp() {
        // Cleanup is best effort: every error is ignored.
        try { if (Directory.Exists(DownloadDir)) Directory.Delete(DownloadDir, true); } catch (Exception) { }
        if (Settings.Portable) {
            try {
                foreach (var f in Directory.EnumerateFiles(AppContext.BaseDirectory, "*.old", SearchOption.AllDirectories))
                    // Skip the data folder, as elsewhere: don't reach in and
                    // delete a file the user put there.
                    if (!f.Contains("\\TalkMail Data\\", StringComparison.OrdinalIgnoreCase)) try { File.Delete(f); } catch (Exception) { }
            } catch (Exception) { }
        }
    }
}

/// <summary>What to say when an update goes wrong, in the same plain words
/// the rest of the program uses: what didn't work and what to do about it,
/// not the website's raw message.</summary>
static class UpdateErrors {
    /// <summary>
    /// Order matters: the 404 case must come before the general HttpRequestException. Anything else
    /// shows its own message, such as the checksum and portable messages thrown above.
    /// </summary>
    public static string Friendly(Exception ex) => ex switch {
        HttpRequestException h when h.Message.Contains("404") =>
            "The update isn't on the website yet. Try again later.",
        HttpRequestException => "TalkMail couldn't reach nordatia.net. Check your internet connection and try again.",
        TaskCanceledException => "The website took too long to answer. Try again later.",
        System.Text.Json.JsonException => "The update information on the website couldn't be read.",
        _ => ex.Message,
    };
}
