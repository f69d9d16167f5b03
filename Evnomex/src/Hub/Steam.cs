using System.Diagnostics;
using System.Globalization;
using System.IO.Hashing;
using System.Text;
using Evnomex.Platform;
using ValveKeyValue;

namespace Evnomex.Hub;

/// <summary>
/// The launcher's entries in the Steam library: userdata/&lt;user&gt;/config/shortcuts.vdf (binary
/// KeyValues, root "shortcuts" with children "0", "1", ...) and their artwork in config/grid. An entry
/// is the launcher's when its Exe is this executable; entries of others are kept as they are.
/// </summary>
public sealed class SteamShortcuts(string? root, string executable)
{
    private static readonly KVSerializer Vdf = KVSerializer.Create(KVSerializationFormat.KeyValues1Binary);
    private string Exe => "\"" + executable + "\"";

    /// <summary>The config folder of the user who logged in last; null without Steam or a user.</summary>
    private string? UserConfig =>
        root is null || !Directory.Exists(Path.Combine(root, "userdata")) ? null
        : new DirectoryInfo(Path.Combine(root, "userdata")).GetDirectories()
            .Where(d => d.Name != "0" && d.Name.All(char.IsAsciiDigit) && Directory.Exists(Path.Combine(d.FullName, "config")))
            .OrderByDescending(d => File.GetLastWriteTimeUtc(Path.Combine(d.FullName, "config", "localconfig.vdf")))
            .Select(d => Path.Combine(d.FullName, "config")).FirstOrDefault();

    public bool Available => UserConfig is not null;
    public bool IsCurrent(IReadOnlyCollection<string> wantedOptions) => Present().SetEquals(wantedOptions);

    /// <summary>
    /// Rewrites the launcher's entries to the wanted ones (an entry keeps what the user set in Steam,
    /// such as tags or hidden) and writes their artwork; Changed is false when nothing on disk changed.
    /// </summary>
    public SteamSyncResult Sync(IReadOnlyList<SteamEntry> wanted)
    {
        var config = UserConfig ?? throw new DirectoryNotFoundException("Steam user data");
        var file = Path.Combine(config, "shortcuts.vdf");
        var grid = Path.Combine(config, "grid");
        var entries = Read(file);
        var mine = entries.Where(Ours).ToList();
        var changed = false;
        var written = new List<KVObject>();
        foreach (var entry in wanted)
        {
            var id = ShortcutId(entry.Name);
            var old = mine.FirstOrDefault(e => Text(e, "LaunchOptions") == entry.Options);
            changed |= WriteArt(grid, id, entry.Art);
            var icon = File.Exists(ArtFile(grid, id, "_icon")) ? ArtFile(grid, id, "_icon") : "";
            written.Add(Entry(old, id, entry.Name, entry.Options, icon));
        }
        // The art of entries no longer wanted, or whose name (and so id) changed, goes with them.
        var ids = written.Select(Id).ToHashSet();
        foreach (var id in mine.Select(Id).Where(id => !ids.Contains(id)))
            foreach (var suffix in ArtSuffixes)
                if (File.Exists(ArtFile(grid, id, suffix))) { File.Delete(ArtFile(grid, id, suffix)); changed = true; }
        var all = entries.Where(e => !Ours(e)).Concat(written).Select((e, i) => new KVObject(i.ToString(), e.Children));
        using var buffer = new MemoryStream();
        Vdf.Serialize(buffer, new KVObject("shortcuts", all));
        var bytes = buffer.ToArray();
        if (!File.Exists(file) || !File.ReadAllBytes(file).AsSpan().SequenceEqual(bytes))
        {
            File.WriteAllBytes(file, bytes);
            changed = true;
        }
        return new SteamSyncResult(changed, SteamRunning(), written.Count);
    }

    /// <summary>The launch options of the launcher's entries present in Steam.</summary>
    public IReadOnlySet<string> Present() =>
        UserConfig is { } config
            ? Read(Path.Combine(config, "shortcuts.vdf")).Where(Ours).Select(e => Text(e, "LaunchOptions") ?? "").ToHashSet()
            : new HashSet<string>();

    private bool Ours(KVObject entry) => Text(entry, "Exe") == Exe;
    private static string? Text(KVObject entry, string key) => entry[key]?.ToString(CultureInfo.InvariantCulture);
    private static uint Id(KVObject entry) => (uint)(entry["appid"]?.ToInt32(CultureInfo.InvariantCulture) ?? 0);

    private static List<KVObject> Read(string file)
    {
        if (!File.Exists(file)) return [];
        using var stream = File.OpenRead(file);
        try { return Vdf.Deserialize(stream).Children.ToList(); }
        catch (KeyValueException error) { throw new InvalidDataException(file + ": " + error.Message, error); }
    }

    /// <summary>Steam's id for a shortcut: crc32(Exe + AppName) with the top bit set; it names the grid files.</summary>
    private uint ShortcutId(string name) => Crc32.HashToUInt32(Encoding.UTF8.GetBytes(Exe + name)) | 0x80000000;

    private KVObject Entry(KVObject? old, uint id, string name, string options, string icon)
    {
        KVObject Keep(string key, KVValue value) => old?.Children.FirstOrDefault(c => c.Name == key) ?? new KVObject(key, value);
        return new KVObject("", [
            new("appid", (int)id), new("AppName", name), new("Exe", Exe),
            new("StartDir", "\"" + Path.GetDirectoryName(executable) + "\""), new("icon", icon),
            Keep("ShortcutPath", ""), new("LaunchOptions", options), Keep("IsHidden", 0), Keep("AllowDesktopConfig", 1),
            Keep("AllowOverlay", 1), Keep("OpenVR", 0), Keep("Devkit", 0), Keep("DevkitGameID", ""), Keep("DevkitOverrideAppID", 0),
            Keep("LastPlayTime", 0), Keep("FlatpakAppID", ""), old?.Children.FirstOrDefault(c => c.Name == "tags") ?? new KVObject("tags", [])]);
    }

    // Portrait, wide capsule, hero, logo and icon, as Steam names them in the grid folder.
    private static readonly string[] ArtSuffixes = ["p", "", "_hero", "_logo", "_icon"];
    private static string ArtFile(string grid, uint id, string suffix) => Path.Combine(grid, id + suffix + ".png");

    /// <summary>Writes each image that differs from the file; a missing image leaves the file as it is.</summary>
    private static bool WriteArt(string grid, uint id, SteamArtSet art)
    {
        var changed = false;
        byte[]?[] images = [art.Portrait, art.Wide, art.Hero, art.Logo, art.Icon];
        for (var i = 0; i < images.Length; i++)
        {
            var path = ArtFile(grid, id, ArtSuffixes[i]);
            if (images[i] is not { } png || File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(png)) continue;
            Directory.CreateDirectory(grid);
            File.WriteAllBytes(path, png);
            changed = true;
        }
        return changed;
    }

    /// <summary>Steam reads shortcuts.vdf only at its start, so a running Steam needs a restart.</summary>
    private static bool SteamRunning()
    {
        var processes = Process.GetProcessesByName("steam");
        foreach (var process in processes) process.Dispose();
        return processes.Length > 0;
    }
}

public sealed record SteamSyncResult(bool Changed, bool SteamRunning, int Entries);
/// <summary>An empty Options stands for the launcher's own entry.</summary>
public sealed record SteamEntry(string Name, string Options, SteamArtSet Art);
/// <summary>PNG artwork for a Steam entry.</summary>
public sealed record SteamArtSet(byte[]? Portrait, byte[]? Wide, byte[]? Hero, byte[]? Logo, byte[]? Icon);

public static class SteamIntegration
{
    /// <summary>The launch options of a game's Steam entry: the launcher starts the game and closes when it exits.</summary>
    public static string PlayOptions(string gameId) => "--play " + gameId;
}

public static class ConsoleModes
{
    /// <summary>"on" and "off" as they say; "auto" is on inside a Steam gaming session.</summary>
    public static bool Resolve(string mode, SteamSession steam) => mode switch
    {
        "on" => true,
        "off" => false,
        _ => steam.IsGamingSession,
    };
}
