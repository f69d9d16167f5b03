/*
 * Wraps one optional pack for a game's row, localising name and description once at construction.
 * The owning game writes the installed and busy flags, and Toggle hands the pack back to that
 * game. Size and toggle availability are computed from the game's manifest and state, so Refresh
 * re-raises both for callers to use after those change.
 */
using Evnomex.Avalonia.Infrastructure;
using Evnomex.Model;

namespace Evnomex.Avalonia.ViewModels;

/// <summary>An optional content pack with its installed state and toggle.</summary>
public sealed class PackViewModel : Observable
{
    private readonly GameViewModel _game;
    private readonly PackDefinition _pack;
    private bool _installed;
    private bool _busy;

    public PackViewModel(GameViewModel game, PackDefinition pack, string language)
    {
        _game = game;
        _pack = pack;
        Name = pack.Name.Get(language);
        Description = pack.Description?.Get(language) ?? "";
    }

    public string Id => _pack.Id;
    public PackDefinition Definition => _pack;
    public string Name { get; }
    public string Description { get; }

    /// <summary>Disk size shown on the row.</summary>
    public string SizeText
    {
        get
        {
            // Empty while the game has no manifest or its manifest lists no release for this
            // pack's id.
            if (_game.Manifest is not { } m || !m.Packs.TryGetValue(_pack.Id, out var release))
                return "";
            return Formatting.Bytes(release.Bytes);
        }
    }

    public bool IsInstalled
    {
        get => _installed;
        set => Set(ref _installed, value);
    }

    public bool IsBusy
    {
        get => _busy;
        // Busy feeds CanToggle, so that is raised too.
        set { Set(ref _busy, value); Raise(nameof(CanToggle)); }
    }

    public bool CanToggle => _game.IsInstalled && !_game.IsOperating && !_game.IsMoving && !IsBusy;

    public Command Toggle => new(() => _game.TogglePack(this));

    public void Refresh() => Raise(nameof(SizeText), nameof(CanToggle));
}
