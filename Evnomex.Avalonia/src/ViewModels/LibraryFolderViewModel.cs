using System.Collections.ObjectModel;
using System.Diagnostics;
using Evnomex.Avalonia.Infrastructure;
using Evnomex.Avalonia.Localization;
using Evnomex.Hub;

namespace Evnomex.Avalonia.ViewModels;

/// <summary>One place the games can live, a row in Settings.</summary>
public sealed class LibraryFolderViewModel : Observable
{
    private readonly ShellViewModel shell;
    private readonly HubServices hub;
    private string summary = "";

    internal LibraryFolderViewModel(ShellViewModel shell, HubServices hub, string path)
    {
        this.shell = shell;
        this.hub = hub;
        Path = path;
        // Can-execute is only re-checked on Refresh, which RefreshAsync calls for MakeDefault and
        // Remove.
        MakeDefault = new Command(() => shell.SetDefaultLibrary(Path), () => !IsDefault);
        Remove = new Command(() => shell.RemoveLibrary(Path), () => CanRemove);
        // Only one library move runs at a time, so moving is offered only while none is in
        // progress.
        Move = new Command(() => shell.MoveLibraryAsync(Path), () => !shell.LibraryMove.HasValue);
        Open = new Command(() =>
        {
            // A folder that does not exist yet is created rather than failing to open.
            Directory.CreateDirectory(Path);
            Process.Start(new ProcessStartInfo(Path) { UseShellExecute = true })?.Dispose();
        });
    }

    public string Path { get; }
    public bool IsDefault => HubServices.SamePath(Path, hub.LibraryFolder);
    public bool IsBuiltIn => HubServices.SamePath(Path, hub.BuiltInLibrary);

    /// <summary>The games that actually have something here, not where the setting points.</summary>
    public IReadOnlyList<GameViewModel> InstalledGames =>
        new ReadOnlyCollection<GameViewModel>(
            shell.Games.Where(g => hub.HasAnyInstall(g.Id)
                                   && hub.LibraryOf(g.Id) is { } lib
                                   && HubServices.SamePath(lib, Path)).ToList());

    public bool CanRemove => hub.CanRemoveLibrary(Path, shell.Games.Select(g => g.Id));

    public string Summary
    {
        get => summary;
        private set => Set(ref summary, value);
    }

    public Command MakeDefault { get; }
    public Command Remove { get; }
    public Command Open { get; }
    public Command Move { get; }

    /// <summary>True while this folder's games are being moved out of it to another folder.</summary>
    public bool IsMoving => shell.LibraryMove is (var path, _, _) && HubServices.SamePath(path, Path);

    internal async Task RefreshAsync()
    {
        // During a move of this folder the summary shows progress instead. The index is
        // zero-based, so the first of three games reads 1 of 3.
        if (shell.LibraryMove is (var from, var index, var count) && IsMoving)
        {
            Summary = Localizer.Current.Format("library.moving", index + 1, count);
            return;
        }
        var games = InstalledGames;
        var free = FreeSpace() is { } f ? Formatting.Bytes(f) : "?";
        // Count and free space show at once, with used size shown as "…" until the measurement
        // below finishes.
        Summary = Format(games.Count, null, free);
        Raise(nameof(IsDefault), nameof(CanRemove));
        MakeDefault.Refresh();
        Remove.Refresh();
        // Measured off the UI thread: walking a large install can take a while.
        var roots = games.Select(g => g.InstallFolder).ToList();
        var bytes = await Task.Run(() => roots.Sum(SizeOf));
        Summary = Format(games.Count, bytes, free);
    }

    private static string Format(int count, long? used, string free) =>
        Localizer.Current.Format(
            count == 1 ? "library.summaryOne" : "library.summary",
            count, used is { } b ? Formatting.Bytes(b) : "…", free);

    private long? FreeSpace()
    {
        // This reads free space on the drive holding the path, so the folder itself need not
        // exist. Any of these failures shows as "?".
        try { return new DriveInfo(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(Path))!).AvailableFreeSpace; }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { return null; }
    }

    private static long SizeOf(string root)
    {
        try
        {
            // A missing folder counts as zero. An error partway through also gives zero, not a
            // partial sum.
            return Directory.Exists(root)
                ? Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length)
                : 0L;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0L; }
    }
}
