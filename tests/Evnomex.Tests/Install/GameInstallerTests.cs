/*
 * Exercises GameInstaller against a LoopbackServer that serves zips built in memory, with an
 * InstallLayout under a temporary root. Release publishes a main zip under the test key, with
 * saves as a mutable path, plus an hd pack. Every install also passes config.ini as mutable. The
 * tests cover an update that waits for confirmation, rollback, finishing a swap broken at the
 * current step, repair, and packs with their targets. They also cover uninstall, the disk-space
 * check before downloading, and delta updates that fetch only changed parts.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Evnomex.Install;
using Evnomex.Model;
using Evnomex.Net;
using Evnomex.Platform;
using Evnomex.Tests.Net;
using Xunit;

namespace Evnomex.Tests.Install;

public sealed class GameInstallerTests : IDisposable {
    /// <summary>
    /// Two changes game.txt and the config.ini default and adds data/new.txt, so an update must
    /// replace, keep and add files.
    /// </summary>
    private static readonly Dictionary<string, string> One = new() { ["bin/game.txt"] = "one", ["config.ini"] = "default" };
    private static readonly Dictionary<string, string> Two =
        new() { ["bin/game.txt"] = "two", ["config.ini"] = "default2", ["data/new.txt"] = "new" };
    private readonly string root = Directory.CreateTempSubdirectory("evnomex-install-").FullName;
    private readonly LoopbackServer server = new();
    private readonly HttpClient http = new();
    private readonly InstallLayout layout;
    private readonly Uri releaseUrl;

    public GameInstallerTests() {
        layout = new InstallLayout(Path.Combine(root, "game"));
        releaseUrl = new Uri(server.Url, "release/manifest.json");
    }

    public void Dispose() {
        server.Dispose();
        http.Dispose();
        Directory.Delete(root, true);
    }

    /// <summary>
    /// AvailableSpace reports the same space for any path, long.MaxValue by default; Boundary, when
    /// given, receives step names such as current.
    /// </summary>
    private GameInstaller Installer(long space = long.MaxValue, CommitBoundary? boundary = null) =>
        new(new Downloader(http, () => 0, true), options: new InstallOptions { AvailableSpace = _ => space, Boundary = boundary });

    private static CancellationToken Cancel => TestContext.Current.CancellationToken;

    private string Current(string rel) => Path.Combine(layout.Current, rel);

    private static void Write(string path, string text) {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private ReleaseManifest Release(string version, Dictionary<string, string> files) => new() {
        Id = "game", Version = version,
        Files = new() { ["test"] = Publish($"game-{version}.zip", Zip(files), ["saves"]) },
        Packs = new() { ["hd"] = Publish($"hd-{version}.zip", Zip(new() { ["textures/a.txt"] = "a", ["textures/b.txt"] = "b" })) }
    };

    private ReleaseFile Publish(string name, byte[] bytes, List<string>? mutablePaths = null) {
        server.Files["/release/" + name] = bytes;
        // Hash and size come from the bytes just served, so the manifest always matches what the
        // server returns.
        return new ReleaseFile { File = name, Sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)), Bytes = bytes.Length, MutablePaths = mutablePaths };
    }

    private static byte[] Zip(Dictionary<string, string> files) {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            foreach (var (name, text) in files) {
                var entry = zip.CreateEntry(name, CompressionLevel.NoCompression);
                // A fixed timestamp and no compression make the zip bytes depend only on names and
                // contents, which gives two delta releases an identical first part.
                entry.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using var writer = new StreamWriter(entry.Open());
                writer.Write(text);
            }
        return stream.ToArray();
    }

    /// <summary>
    /// Every install uses the test file key and marks config.ini as mutable, so player edits to it
    /// must survive.
    /// </summary>
    private Task Install(GameInstaller installer, ReleaseManifest release, bool delta = false) =>
        installer.InstallAsync(layout, releaseUrl, release, "test", cancel: Cancel, mutablePaths: ["config.ini"], deltaPatching: delta);

    [Fact]
    public async Task Update_keeps_player_files_and_stays_pending_until_confirmed() {
        var installer = Installer();
        await Install(installer, Release("1", One));
        Assert.Equal("one", File.ReadAllText(Current("bin/game.txt")));
        Write(Current("saves/slot1"), "mine");
        Write(Current("config.ini"), "player");

        await Install(installer, Release("2", Two));
        Assert.Equal("two", File.ReadAllText(Current("bin/game.txt")));
        Assert.Equal("new", File.ReadAllText(Current("data/new.txt")));
        Assert.Equal("mine", File.ReadAllText(Current("saves/slot1")));
        // config.ini keeps the player's text although version 2 changed its default.
        Assert.Equal("player", File.ReadAllText(Current("config.ini")));
        var state = layout.LoadState()!;
        // The update stays pending, with version 1 kept as Previous, until Confirm.
        Assert.True(state.PendingConfirm);
        Assert.Equal("1", state.Previous!.Version);

        installer.Confirm(layout);
        Assert.False(Directory.Exists(layout.Previous));
        Assert.False(layout.LoadState()!.PendingConfirm);
        // Once Confirm has deleted the previous folder, Rollback has nothing to return to and
        // reports false.
        Assert.False(installer.Rollback(layout));
    }

    [Fact]
    public async Task Rollback_restores_the_previous_version_with_the_player_files() {
        var installer = Installer();
        await Install(installer, Release("1", One));
        await Install(installer, Release("2", Two));
        Write(Current("saves/slot1"), "progress");

        // Rollback brings version 1 back: files only in version 2 vanish, the save written after
        // the update carries over, and no Failed folder remains.
        Assert.True(installer.Rollback(layout));
        Assert.Equal("one", File.ReadAllText(Current("bin/game.txt")));
        Assert.False(File.Exists(Current("data/new.txt")));
        Assert.Equal("progress", File.ReadAllText(Current("saves/slot1")));
        var state = layout.LoadState()!;
        Assert.Equal("1", state.Version);
        Assert.False(state.PendingConfirm);
        Assert.False(Directory.Exists(layout.Failed));
    }

    [Fact]
    public async Task An_interrupted_swap_is_finished_by_the_next_operation() {
        await Install(Installer(), Release("1", One));
        await Assert.ThrowsAsync<IOException>(() => Install(
            Installer(boundary: step => { if (step == "current") throw new IOException("crash"); }), Release("2", Two)));
        Assert.False(Directory.Exists(layout.Current));

        // RemovePack for a pack that was never installed is here only as the next operation; it
        // completes the swap to version 2 and keeps version 1 in Previous.
        Installer().RemovePack(layout, "none");
        Assert.Equal("two", File.ReadAllText(Current("bin/game.txt")));
        Assert.Equal("2", layout.LoadState()!.Version);
        Assert.Equal("one", File.ReadAllText(Path.Combine(layout.Previous, "bin/game.txt")));
    }

    [Fact]
    public async Task Repair_restores_a_changed_file_and_leaves_player_files() {
        var installer = Installer();
        var release = Release("1", One);
        await Install(installer, release);
        Write(Current("bin/game.txt"), "broken");
        Write(Current("config.ini"), "player");

        var result = await installer.RepairAsync(layout, releaseUrl, release, cancel: Cancel, mutablePaths: ["config.ini"]);
        // The first run reports RepairResult(1, 1) and restores game.txt while config.ini keeps
        // the player's text; a second run reports (1, 0), with only the second field dropping once
        // nothing is broken.
        Assert.Equal(new RepairResult(1, 1), result);
        Assert.Equal("one", File.ReadAllText(Current("bin/game.txt")));
        Assert.Equal("player", File.ReadAllText(Current("config.ini")));
        Assert.Equal(new RepairResult(1, 0), await installer.RepairAsync(layout, releaseUrl, release, cancel: Cancel, mutablePaths: ["config.ini"]));
    }

    [Fact]
    public async Task Pack_is_installed_into_its_target_and_removed() {
        var installer = Installer();
        var release = Release("1", One);
        await Install(installer, release);
        // The target is keyed by the current OS family, and {install} resolves to the current
        // folder, as the mods path below shows.
        var pack = new PackDefinition { Id = "hd", Target = new() { [PlatformInfo.OsFamily] = "{install}/mods" } };

        await installer.InstallPackAsync(layout, releaseUrl, release, pack, cancel: Cancel);
        Assert.Equal("a", File.ReadAllText(Current("mods/textures/a.txt")));
        Assert.Contains("hd", layout.LoadState()!.Packs.Keys);

        installer.RemovePack(layout, "hd");
        Assert.False(Directory.Exists(Current("mods/textures")));
        // Removing the pack deletes its files and its record in the state.
        Assert.Empty(layout.LoadState()!.Packs);
    }

    [Fact]
    public async Task Uninstall_leaves_a_changed_pack_file_alone() {
        var installer = Installer();
        var release = Release("1", One);
        await Install(installer, release);
        // A pack target outside the install root, so deleting the root alone would not remove the
        // pack files.
        var target = Path.Combine(root, "shared");
        await installer.InstallPackAsync(layout, releaseUrl, release,
            new PackDefinition { Id = "hd", Target = new() { [PlatformInfo.OsFamily] = target } }, cancel: Cancel);
        Write(Path.Combine(target, "textures/a.txt"), "edited");

        installer.Uninstall(layout);
        Assert.False(Directory.Exists(layout.Root));
        Assert.Equal("edited", File.ReadAllText(Path.Combine(target, "textures/a.txt")));
        // Uninstall removes the root and the unchanged b.txt but keeps a.txt, whose content no
        // longer matches what the pack installed.
        Assert.False(File.Exists(Path.Combine(target, "textures/b.txt")));
    }

    [Fact]
    public async Task Install_without_disk_space_fails_before_downloading() {
        // With zero space, the install throws before any request reaches the server and leaves
        // nothing installed.
        var error = await Assert.ThrowsAsync<IOException>(() => Install(Installer(space: 0), Release("1", One)));
        Assert.Contains("disk space", error.Message);
        Assert.Empty(server.Requests);
        Assert.False(layout.IsInstalled);
    }

    [Fact]
    public async Task Delta_update_fetches_only_the_parts_that_changed() {
        // The first 4096 bytes hold only the unchanged first file, so both releases share that part.
        var common = new string('x', 5000);
        // Splits each release zip at 4096 bytes, serves both parts under objects/ named by their
        // hashes and lists them as the main file's Parts.
        ReleaseManifest Split(string version, string text) {
            var zip = Zip(new() { ["big.txt"] = common, ["bin/game.txt"] = text });
            var file = Publish($"game-{version}.zip", zip);
            file.Parts = [.. new[] { zip[..4096], zip[4096..] }.Select(part => {
                var sha = Convert.ToHexStringLower(SHA256.HashData(part));
                server.Files["/release/objects/" + sha] = part;
                return new ReleaseFilePart { File = "objects/" + sha, Sha256 = sha, Bytes = part.Length };
            })];
            return new ReleaseManifest { Id = "game", Version = version, Files = new() { ["test"] = file } };
        }
        var installer = Installer();
        await Install(installer, Split("1", "one"), delta: true);
        var second = Split("2", "two");
        // Clearing the log after the first install leaves only the requests made by the update.
        server.Requests.Clear();

        await Install(installer, second, delta: true);
        Assert.Equal("two", File.ReadAllText(Current("bin/game.txt")));
        // The update fetches only the second part; the first part, identical in both releases, is
        // not fetched again, and neither is the whole zip.
        Assert.Equal(["/release/objects/" + second.Files["test"].Parts![1].Sha256], server.Requests);
    }
}
