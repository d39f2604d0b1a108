/*
 * Keeps profiles, settings, backups, last-good layouts and known monitor setups as JSON files
 * under one root folder. Every write goes through WriteAtomic, and every read goes through
 * ReadJson or a guarded deserialize, so a damaged file gives null instead of an exception. Saving
 * or deleting a profile can first copy the old file into a per-profile backup folder, which Prune
 * trims to a fixed count. LoadProfiles uses ListBackups to replace an unreadable profile with its
 * newest backup. MonitorConfiguration turns a set of monitors into the key and label stored by
 * RecordConfiguration and used in last-good file names.
 */
using System.Text.Json;

namespace IconLock.Core;

/// <summary>
/// Gespeicherte Profile plus Verlaufs-Sicherungen. Eine defekte Datei ist nie ein
/// Ende: unlesbare Profile holt die neueste Sicherung ihrer Historie.
/// </summary>
public sealed class DataStore
{
    public string Root { get; }
    public string ProfilesDir => Path.Combine(Root, "profiles");
    public string BackupsDir => Path.Combine(Root, "backups");
    public string LastGoodDir => Path.Combine(Root, "lastgood");
    public string LogsDir => Path.Combine(Root, "logs");
    public string SettingsPath => Path.Combine(Root, "settings.json");
    public string MonitorsPath => Path.Combine(Root, "monitors.json");

    /// <summary>
    /// Shared by every read and write here. Property names are camelCase, and files that contain
    /// comments or trailing commas still deserialize.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public Action<string>? Log { get; set; }

    /// <summary>
    /// Number of backup files Prune keeps in each profile's folder. Older ones are deleted.
    /// </summary>
    public int MaxBackupsPerProfile { get; init; } = 40;

    /// <summary>
    /// Creates the root and its subfolders up front, so later writes into these folders need no
    /// existence checks. Settings and monitors files are not created here.
    /// </summary>
    public DataStore(string root)
    {
        Root = root;
        foreach (var d in new[] { Root, ProfilesDir, BackupsDir, LastGoodDir, LogsDir })
            Directory.CreateDirectory(d);
    }

    /// <summary>%LOCALAPPDATA%\XASI\DesktopLock, sofern ICONLOCK_DATA nicht gesetzt ist.</summary>
    public static string DefaultRoot()
    {
        // A non-blank environment value replaces the default folder under local application data.
        var env = Environment.GetEnvironmentVariable("ICONLOCK_DATA");
        if (!string.IsNullOrWhiteSpace(env)) return env;
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WELDEBEX", "DesktopLock");
    }

    // ------------------------------------------------------------------ files

    public static void WriteAtomic(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writes to a sibling .tmp file and flushes it to disk with Flush(true) before moving it
        // over the target. Readers therefore see either the old content or the complete new
        // content, never a partial file. The text is UTF-8 without a BOM.
        var tmp = path + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var sw = new StreamWriter(fs, new System.Text.UTF8Encoding(false)))
        {
            sw.Write(content);
            sw.Flush();
            fs.Flush(true);
        }
        File.Move(tmp, path, overwrite: true);
    }

    private T? ReadJson<T>(string path) where T : class
    {
        // Returns null both for a missing file and for an unreadable one. Callers treat the two
        // cases the same.
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            Log?.Invoke($"Unreadable file {path}: {ex.Message}");
            try
            {
                // Nur wirklich defekte JSON-Dateien werden beiseitegelegt.
                if (ex is JsonException)
                    File.Move(path, path + ".corrupt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), overwrite: true);
            }
            catch { }
            // Parse failures get the file renamed to ".corrupt-" plus a local timestamp, so the
            // next load does not hit it again. I/O and access errors leave the file in place. A
            // failed rename is ignored.
            return null;
        }
    }

    // ----------------------------------------------------------------- settings

    public AppSettings LoadSettings()
    {
        // A missing or unreadable settings file falls back to default settings. Normalize runs in
        // both cases.
        var s = ReadJson<AppSettings>(SettingsPath) ?? new AppSettings();
        s.Normalize();
        return s;
    }

    public void SaveSettings(AppSettings settings)
        => WriteAtomic(SettingsPath, JsonSerializer.Serialize(settings, Json));

    // ----------------------------------------------------------------- profiles

    private string ProfilePath(string id) => Path.Combine(ProfilesDir, SafeId(id) + ".json");

    public static string SafeId(string id)
    {
        // Keeps only ASCII letters, digits, '-' and '_'. For example, "my profile!" becomes
        // "myprofile", and an id with none of these becomes "profile".
        var chars = id.Where(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_').ToArray();
        return chars.Length > 0 ? new string(chars) : "profile";
    }

    /// <summary>
    /// "p-" followed by the first 10 hex digits of a new GUID.
    /// </summary>
    public static string NewProfileId() => "p-" + Guid.NewGuid().ToString("N")[..10];

    public List<LayoutProfile> LoadProfiles()
    {
        var list = new List<LayoutProfile>();
        foreach (var f in Directory.EnumerateFiles(ProfilesDir, "*.json"))
        {
            var p = ReadJson<LayoutProfile>(f);
            if (p == null)
            {
                // Profil unlesbar — zuletzt geschriebene Sicherung zurückspielen.
                var id = Path.GetFileNameWithoutExtension(f);
                // ListBackups sorts newest first, so this picks the most recent backup for the id
                // taken from the file name.
                var last = ListBackups(id).FirstOrDefault();
                if (last != null)
                {
                    var r = ReadJson<LayoutProfile>(last.Path);
                    if (r != null)
                    {
                        Log?.Invoke($"Profile {id} recovered from backup {last.Path}");
                        r.Layouts ??= new(StringComparer.Ordinal);
                        // The recovered profile is written back under its own Id, so the next load
                        // reads it directly.
                        WriteAtomic(ProfilePath(r.Id), JsonSerializer.Serialize(r, Json));
                        list.Add(r);
                    }
                }
                // A profile that is unreadable and has no readable backup is left out of the list.
                continue;
            }
            // A missing Id is taken from the file name.
            if (string.IsNullOrEmpty(p.Id)) p.Id = Path.GetFileNameWithoutExtension(f);
            // Layouts are copied into a new dictionary with an ordinal comparer. A null Layouts
            // becomes an empty one.
            p.Layouts = new Dictionary<string, DesktopLayout>(p.Layouts ?? new(), StringComparer.Ordinal);
            list.Add(p);
        }
        // Sorted oldest-created first. Equal creation times are ordered by name, ignoring case.
        return list.OrderBy(p => p.CreatedUtc).ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Speichert das Profil — auf Wunsch mit vorgeschalteter Sicherung der alten Datei.</summary>
    public void SaveProfile(LayoutProfile profile, bool backup)
    {
        var path = ProfilePath(profile.Id);
        // The backup copy is made before the overwrite, so it holds the previous content. Without
        // an existing file nothing is backed up.
        if (backup && File.Exists(path)) BackupFile(path, profile.Id, "auto");
        WriteAtomic(path, JsonSerializer.Serialize(profile, Json));
    }

    public void DeleteProfile(LayoutProfile profile)
    {
        var path = ProfilePath(profile.Id);
        if (File.Exists(path))
        {
            // Backed up with kind "deleted", so the profile stays listed by ListBackups and can be
            // brought back with RestoreBackup.
            BackupFile(path, profile.Id, "deleted");  // nie ganz weg
            File.Delete(path);
        }
    }

    // ------------------------------------------------------------- backups

    private void BackupFile(string path, string profileId, string kind)
    {
        var dir = Path.Combine(BackupsDir, SafeId(profileId));
        Directory.CreateDirectory(dir);
        // The UTC stamp has millisecond resolution. Two backups in the same millisecond with the
        // same kind overwrite each other.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff");
        File.Copy(path, Path.Combine(dir, $"{stamp}-{kind}.json"), overwrite: true);
        Prune(dir);
    }

    private void Prune(string dir)
    {
        // File names start with the fixed-width stamp, so an ordinal descending sort puts the
        // newest first. With 41 files and the default limit, only the oldest is removed.
        var files = new DirectoryInfo(dir).GetFiles("*.json").OrderByDescending(f => f.Name, StringComparer.Ordinal).ToList();
        foreach (var f in files.Skip(MaxBackupsPerProfile))
        {
            try { f.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    public List<BackupInfo> ListBackups(string? profileId = null)
    {
        var list = new List<BackupInfo>();
        if (!Directory.Exists(BackupsDir)) return list;
        // A null id scans every profile's backup folder. Otherwise only the one folder named by
        // SafeId is scanned.
        foreach (var dir in (profileId == null ? Directory.GetDirectories(BackupsDir) : new[] { Path.Combine(BackupsDir, SafeId(profileId)) })
                        .Where(Directory.Exists))
        {
            foreach (var f in Directory.EnumerateFiles(dir, "*.json"))
            {
                var name = Path.GetFileNameWithoutExtension(f);
                var stamp = File.GetLastWriteTimeUtc(f);
                var kind = "auto";
                // The first 19 characters, "yyyyMMdd-HHmmss-fff", give the UTC creation time. If
                // they do not parse, the file's last write time is used.
                if (name.Length >= 19 && DateTime.TryParseExact(name[..19], "yyyyMMdd-HHmmss-fff", null,
                        System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var t))
                    stamp = t;
                // Index 19 is the '-' after the stamp, so a name such as "<stamp>-deleted" gives
                // kind "deleted". Shorter names keep "auto".
                if (name.Length > 20) kind = name[20..];
                try
                {
                    var p = JsonSerializer.Deserialize<LayoutProfile>(File.ReadAllText(f), Json);
                    if (p == null) continue;
                    // Profile id and name come from the file content, not the folder name. The
                    // icon count sums over all layouts.
                    list.Add(new BackupInfo(f, p.Id, p.Name, stamp, p.Layouts?.Count ?? 0,
                        p.Layouts?.Values.Sum(l => l.Icons.Count) ?? 0, kind));
                }
                catch (Exception ex) when (ex is JsonException or IOException) { }
            }
        }
        // Newest first, across all scanned folders.
        return list.OrderByDescending(b => b.CreatedUtc).ToList();
    }

    public LayoutProfile? RestoreBackup(BackupInfo backup)
    {
        // A backup that cannot be read returns null and changes nothing.
        var p = ReadJson<LayoutProfile>(backup.Path);
        if (p == null) return null;
        p.Layouts = new Dictionary<string, DesktopLayout>(p.Layouts ?? new(), StringComparer.Ordinal);
        // Passing backup: true copies the current profile file as an "auto" backup first, so a
        // restore can itself be undone.
        SaveProfile(p, backup: true);
        return p;
    }

    // ---------------------------------------------------------------- last good

    private string LastGoodPath(string profileId, string configKey)
        => Path.Combine(LastGoodDir, SafeId(profileId) + "_" + SafeId(configKey) + ".json");

    /// <summary>
    /// One file per profile and monitor configuration key, named
    /// "&lt;profile&gt;_&lt;key&gt;.json". Saving again with the same key replaces it.
    /// </summary>
    public void SaveLastGood(string profileId, DesktopLayout layout)
        => WriteAtomic(LastGoodPath(profileId, layout.ConfigKey), JsonSerializer.Serialize(layout, Json));

    public DesktopLayout? LoadLastGood(string profileId, string configKey)
        => ReadJson<DesktopLayout>(LastGoodPath(profileId, configKey));

    // ----------------------------------------------------------- known setups

    public List<KnownConfiguration> LoadKnownConfigurations()
        => ReadJson<List<KnownConfiguration>>(MonitorsPath) ?? new();

    public void RecordConfiguration(IReadOnlyList<MonitorInfo> monitors, DateTime nowUtc)
    {
        var key = MonitorConfiguration.ComputeKey(monitors);
        // An empty key, produced when no monitor has a signature, is not recorded and nothing is
        // written.
        if (key.Length == 0) return;
        var known = LoadKnownConfigurations();
        var existing = known.FirstOrDefault(c => c.Key == key);
        if (existing == null)
            known.Add(new KnownConfiguration
            {
                Key = key,
                Label = MonitorConfiguration.Describe(monitors),
                Monitors = monitors.Select(m => m.Clone()).ToList(),
                FirstSeenUtc = nowUtc,
                LastSeenUtc = nowUtc,
            });
        else
        {
            // An existing entry keeps its first-seen time and label. Only the last-seen time and
            // the stored monitor copies change.
            existing.LastSeenUtc = nowUtc;
            existing.Monitors = monitors.Select(m => m.Clone()).ToList();
        }
        WriteAtomic(MonitorsPath, JsonSerializer.Serialize(known, Json));
    }
}

public static class MonitorConfiguration
{
    /// <summary>Stabiler Konfigurationshash. Reihenfolge egal; SHA256, weil über verschiedene Läufe hinweg.</summary>
    public static string ComputeKey(IEnumerable<MonitorInfo> monitors)
    {
        // Signatures are sorted ordinally before joining, so the same monitors in any order give
        // the same key.
        var src = string.Join(";", monitors.Select(m => m.Signature).OrderBy(s => s, StringComparer.Ordinal));
        if (src.Length == 0) return "";
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(src));
        // Only the first 6 hash bytes are used, giving "cfg-" plus 12 lowercase hex digits.
        return "cfg-" + Convert.ToHexString(hash[..6]).ToLowerInvariant();
    }

    public static string Describe(IReadOnlyList<MonitorInfo> monitors)
    {
        if (monitors.Count == 0) return "-";
        // Monitors are listed left to right, then top to bottom. For example, two screens give "2×
        // · 1920×1080 · 2560×1440".
        var sizes = monitors.OrderBy(m => m.Bounds.Left).ThenBy(m => m.Bounds.Top)
            .Select(m => $"{m.Bounds.Width}×{m.Bounds.Height}");
        return $"{monitors.Count}× · {string.Join(" · ", sizes)}";
    }
}
