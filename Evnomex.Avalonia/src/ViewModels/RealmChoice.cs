/*
 * Wraps one realm for a picker, with its name localised and its region upper-cased once. The
 * status arrives later and drives a translated label and three state flags.
 */
using Evnomex.Avalonia.Infrastructure;
using Evnomex.Avalonia.Localization;
using Evnomex.Model;

namespace Evnomex.Avalonia.ViewModels;

public sealed class RealmChoice : Observable
{
    private RealmStatus? _status;

    public RealmChoice(Realm realm, string language)
    {
        Realm = realm;
        Name = realm.Name.Get(language);
        Region = realm.Region.ToUpperInvariant();
    }

    public Realm Realm { get; }
    public string Name { get; }
    public string Region { get; }

    public RealmStatus? Status
    {
        get => _status;
        // All four derived properties read Status, so each is raised on every set.
        set { Set(ref _status, value); Raise(nameof(StateText), nameof(IsUp), nameof(IsDown), nameof(IsBusyState)); }
    }

    /// <summary>Translated into the chosen language. The matching is on the state identifier,
    /// not on the words.</summary>
    public string StateText => Localizer.Current["realm." + (Status?.State ?? "unknown")];
    /// <summary>
    /// A null status reads the realm.unknown label and sets no flag, as does any state not named
    /// here.
    /// </summary>
    public bool IsUp => Status?.State == "online";
    public bool IsBusyState => Status?.State is "busy" or "full";
    public bool IsDown => Status?.State is "maintenance" or "offline";

    public override string ToString() => Name + " (" + Region + ")";
}
