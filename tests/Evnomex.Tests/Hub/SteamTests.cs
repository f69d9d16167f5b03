/*
 * Tests Steam integration against a Steam folder created in temp for each test. Synced entries are
 * written into the binary shortcuts.vdf of the user under userdata/4242, with artwork in its grid
 * folder, and entries the hub did not write are kept. A file that cannot be read makes both
 * reading and syncing throw without changing it. Further tests list Proton tools from the Steam
 * folder under the shared XDG_DATA_HOME and resolve console mode from the session.
 */
using System.Text;
using Evnomex.Hub;
using Evnomex.Platform;
using ValveKeyValue;
using Xunit;

namespace Evnomex.Tests.Hub;

/// <summary>Steam entries, Proton tools and the Steam session against folders laid out like a Steam install.</summary>
public sealed class SteamTests : IDisposable
{
    /// <summary>
    /// Unique per test instance and removed in Dispose.
    /// </summary>
    private readonly string steam = Path.Combine(Path.GetTempPath(), "evnomex-steam-" + Guid.NewGuid().ToString("N"));
    // The hubs of the tests keep their data, and find Steam, under this XDG_DATA_HOME.
    private static readonly string Data = Path.Combine(Path.GetTempPath(), "evnomex-tests");

    /// <summary>
    /// The same data folder StandInHub uses; it is set before any hub is created, so hubs find the
    /// Steam folder under it.
    /// </summary>
    static SteamTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
    private string Config => Path.Combine(steam, "userdata", "4242", "config");

    public void Dispose()
    {
        if (Directory.Exists(steam)) Directory.Delete(steam, true);
    }

    /// <summary>
    /// Four PNG signature bytes followed by a marker byte, so each artwork file can be told apart
    /// once written.
    /// </summary>
    private static byte[] Png(byte mark) => [0x89, 0x50, 0x4E, 0x47, mark];

    [Fact]
    public void SyncWritesEntriesWithArtworkAndKeepsOthers()
    {
        Directory.CreateDirectory(Config);
        // An entry the user added by hand: 0x00 opens a map, 0x01 a string, 0x02 an int32, 0x08 closes.
        var other = new MemoryStream();
        void Text(string s) => other.Write(Encoding.UTF8.GetBytes(s + "\0"));
        void Key(byte type, string name) { other.WriteByte(type); Text(name); }
        // Builds the file as shortcuts containing entry 0 with appid -7, AppName and Exe. The
        // three closing bytes end the entry, the shortcuts map and the root.
        Key(0, "shortcuts"); Key(0, "0"); Key(2, "appid"); other.Write(BitConverter.GetBytes(-7));
        Key(1, "AppName"); Text("Other"); Key(1, "Exe"); Text("\"/usr/bin/other\"");
        other.Write([8, 8, 8]);
        File.WriteAllBytes(Path.Combine(Config, "shortcuts.vdf"), other.ToArray());

        var shortcuts = new SteamShortcuts(steam, "/opt/evnomex/Evnomex.Avalonia");
        Assert.True(shortcuts.Available);
        // The hand-made entry is not counted among the hub's own entries.
        Assert.Empty(shortcuts.Present());
        // The launcher's entry has empty launch options; the game's options come from PlayOptions.
        List<string> wanted = ["", SteamIntegration.PlayOptions("lantern-keep")];
        Assert.False(shortcuts.IsCurrent(wanted));
        List<SteamEntry> entries = [
            new("Evnomex", "", new(Png(1), Png(2), Png(3), Png(4), Png(5))),
            new("Lantern Keep", wanted[1], new(Png(6), null, null, null, null))];
        var first = shortcuts.Sync(entries);
        Assert.True(first.Changed);
        // Two entries are written, the hub's own; the hand-made one is kept alongside them.
        Assert.Equal(2, first.Entries);
        Assert.True(shortcuts.IsCurrent(wanted));

        using (var file = File.OpenRead(Path.Combine(Config, "shortcuts.vdf")))
        {
            var written = KVSerializer.Create(KVSerializationFormat.KeyValues1Binary).Deserialize(file).Children.ToList();
            // The hand-made entry keeps key 0, and the synced entries follow as 1 and 2.
            Assert.Equal(["0", "1", "2"], written.Select(e => e.Name));
            Assert.Equal("Other", written[0]["AppName"].ToString(null));
            var game = written.Single(e => e["AppName"].ToString(null) == "Lantern Keep");
            // Exe is the launcher path in quotes, and the game's entry launches it with --play and
            // the game id.
            Assert.Equal("\"/opt/evnomex/Evnomex.Avalonia\"", game["Exe"].ToString(null));
            Assert.Equal("--play lantern-keep", game["LaunchOptions"].ToString(null));
            var hub = written.Single(e => e["AppName"].ToString(null) == "Evnomex");
            var id = (uint)hub["appid"].ToInt32(null);
            // The generated appid has its high bit set, so it is read as unsigned.
            Assert.True(id >= 0x80000000);
            // The first image is saved as the id plus p.png, the third as the hero image, and the
            // fifth is where the entry's icon field points.
            Assert.Equal(Png(1), File.ReadAllBytes(Path.Combine(Config, "grid", id + "p.png")));
            Assert.Equal(Png(3), File.ReadAllBytes(Path.Combine(Config, "grid", id + "_hero.png")));
            Assert.Equal(Png(5), File.ReadAllBytes(hub["icon"].ToString(null)));
            // With no icon image given, the icon field is left empty.
            Assert.Equal("", game["icon"].ToString(null));
        }
        // A second sync with the same entries reports no change.
        Assert.False(shortcuts.Sync(entries).Changed);

        // Dropping the game's entry takes its artwork along and leaves the others.
        Assert.True(shortcuts.Sync(entries[..1]).Changed);
        Assert.Equal([""], shortcuts.Present());
        // The game's single image is gone, and the launcher's five files remain in grid.
        Assert.Equal(5, Directory.GetFiles(Path.Combine(Config, "grid")).Length);
    }

    [Fact]
    public void WithoutAUserSteamIsUnavailable()
    {
        // A userdata folder named 0 does not count as a user, and a null Steam root is unavailable
        // as well.
        Directory.CreateDirectory(Path.Combine(steam, "userdata", "0", "config"));
        Assert.False(new SteamShortcuts(steam, "/opt/evnomex/Evnomex.Avalonia").Available);
        Assert.False(new SteamShortcuts(null, "/opt/evnomex/Evnomex.Avalonia").Available);
    }

    [Fact]
    public void DamagedShortcutsAreRefusedAndKept()
    {
        Directory.CreateDirectory(Config);
        var file = Path.Combine(Config, "shortcuts.vdf");
        // Bytes that do not parse as a shortcuts file. Reading and syncing both throw
        // InvalidDataException, and the file's bytes stay unchanged.
        File.WriteAllBytes(file, [0, 0x73, 0, 1, 2]);
        var shortcuts = new SteamShortcuts(steam, "/opt/evnomex/Evnomex.Avalonia");
        Assert.Throws<InvalidDataException>(() => shortcuts.IsCurrent([""]));
        Assert.Throws<InvalidDataException>(() => shortcuts.Sync([new("Evnomex", "", new(null, null, null, null, null))]));
        Assert.Equal(new byte[] { 0, 0x73, 0, 1, 2 }, File.ReadAllBytes(file));
    }

    [Fact]
    public void ProtonToolsAreListedAndSelectable()
    {
        // A tool is a folder holding a proton script.
        var root = Path.Combine(Data, "Steam");
        // Each of these three folders gets a proton script. The two folders created without one
        // are not listed.
        foreach (var tool in new[] { "compatibilitytools.d/GE-Proton9-1", "steamapps/common/Proton 9.0", "steamapps/common/Proton Hotfix" })
        {
            Directory.CreateDirectory(Path.Combine(root, tool));
            File.WriteAllText(Path.Combine(root, tool, "proton"), "#!/bin/sh\nexec \"$@\"\n");
        }
        Directory.CreateDirectory(Path.Combine(root, "compatibilitytools.d", "broken"));
        Directory.CreateDirectory(Path.Combine(root, "steamapps", "common", "Some Game"));

        // This hub is not made through the fixture, so the finally block deletes its data root.
        var hub = new HubServices(new HubConfig { AppId = "evnomex-test-" + Guid.NewGuid().ToString("N") });
        try
        {
            Assert.Equal(["GE-Proton9-1", "Proton 9.0", "Proton Hotfix"], hub.ProtonTools.Select(t => t.Name));
            // With no tool saved in settings, the first listed tool is selected.
            Assert.Equal("GE-Proton9-1", hub.SelectedProton?.Name);
            hub.Settings.ProtonTool = "Proton Hotfix";
            Assert.Equal(Path.Combine(root, "steamapps", "common", "Proton Hotfix", "proton"), hub.SelectedProton?.Path);
        }
        finally { Directory.Delete(hub.DataRoot, true); }
    }

    [Fact]
    public void ConsoleModeAutoFollowsTheGamingSession()
    {
        var gaming = new SteamSession { IsSteamOS = true, IsGamingSession = true };
        // Auto turns console mode on only in a SteamOS gaming session, and off keeps it off even
        // there.
        Assert.True(ConsoleModes.Resolve("auto", gaming));
        Assert.False(ConsoleModes.Resolve("auto", new SteamSession { IsSteamOS = true }));
        Assert.False(ConsoleModes.Resolve("off", gaming));
        // At start the saved mode is resolved.
        var config = new HubConfig { AppId = "evnomex-test-" + Guid.NewGuid().ToString("N") };
        var hub = new HubServices(config);
        try
        {
            hub.Settings.ConsoleMode = "on";
            hub.SaveSettings();
            // A new HubServices on the same config resolves the saved mode when it is constructed.
            Assert.True(new HubServices(config).ConsoleMode);
        }
        finally { Directory.Delete(hub.DataRoot, true); }
    }
}
