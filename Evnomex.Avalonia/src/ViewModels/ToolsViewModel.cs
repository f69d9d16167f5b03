using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Evnomex.Avalonia.Infrastructure;
using Evnomex.Avalonia.Localization;
using Evnomex.Avalonia.Tools;
using Evnomex.Diagnostics;
using Evnomex.Model;
using Evnomex.Net;

namespace Evnomex.Avalonia.ViewModels;

/// <summary>The Tools page: catalog list, search, filter tabs, selection, details and refresh.
/// <c>Visible</c> shares the instances in <c>all</c>, so a row never replaces the object the
/// window is bound to.</summary>
public sealed class ToolsViewModel : Observable
{
	private readonly IToolService service;
	private readonly ILog log;
	private readonly HttpCache? artCache;
	private LoadState state;
	private ToolFilter filter;
	private ToolViewModel? selected;
	private bool detailsOpen;
	private bool loaded;
	private CancellationTokenSource? loading;

	private static Localizer L => Localizer.Current;
	internal DownloadQueue? Downloads { get; }

	private readonly List<ToolViewModel> all = [];
	/// <summary>Signature of the entries last shown, so a re-load that found nothing new leaves
	/// the list, selection and any open confirmation untouched.</summary>
	private string shownSignature = "";
	public ObservableCollection<ToolViewModel> Visible { get; } = [];
	public bool IsPreview { get; }
	public IReadOnlyList<ToolFilterChip> Chips { get; }
	public Command Retry { get; }
	public Command ClearSearch { get; }
	public Command CloseDetails { get; }

	public ToolsViewModel(IToolService service, ILog log, bool isPreview, DownloadQueue? downloads = null, HttpCache? artCache = null)
	{
		this.service = service;
		this.log = log;
		this.artCache = artCache;
		IsPreview = isPreview;
		Downloads = downloads;
		service.StatusChanged += OnStatusChanged;
		Chips =
		[
			new ToolFilterChip(this, ToolFilter.All, "filter.all"),
			new ToolFilterChip(this, ToolFilter.Installed, "filter.installed"),
			new ToolFilterChip(this, ToolFilter.Updates, "filter.updates"),
		];
		Retry = new Command(LoadAsync);
		ClearSearch = new Command(() =>
		{
			Search = "";
			Filter = ToolFilter.All;
		});
		CloseDetails = new Command(() => { DetailsOpen = false; });
	}

	public LoadState State
	{
		get => state;
		private set
		{
			Set(ref state, value);
			// Every flag derived from the state is raised here, since the view binds to them, not
			// to the state itself.
			Raise(nameof(IsLoading), nameof(IsReady), nameof(IsEmpty), nameof(IsError), nameof(NothingMatches), nameof(ShowList), nameof(ShowDetails), nameof(ShowColumns), nameof(ShowFilters), nameof(CountText));
		}
	}

	public bool IsLoading => State is LoadState.Loading;
	public bool IsReady => State is LoadState.Ready;
	public bool IsEmpty => State is LoadState.Empty;
	public bool IsError => State is LoadState.Error;

	private string error = "";
	public string Error { get => error; private set => Set(ref error, value); }

	/// <summary>"14 tools" — blank while loading or empty, where there is no list to count.</summary>
	public string CountText => IsReady ? L.Format(all.Count == 1 ? "tools.countOne" : "tools.count", all.Count) : "";

	private string search = "";

	/// <summary>Live search box. Lives here, not in code-behind, so it is synthesizable.</summary>
	public string Search
	{
		get => search;
		set
		{
			// A null from the binding becomes an empty query, and an unchanged value does not
			// rebuild the list.
			if (Set(ref search, value ?? ""))
			{
				log.Debug("tools: search \"" + search + "\"");
				Rebuild();
			}
		}
	}

	public ToolFilter Filter
	{
		get => filter;
		set
		{
			if (!Set(ref filter, value))
				return;
			log.Debug($"tools: filter {value}");
			foreach (var c in Chips)
				c.Refresh();
			Rebuild();
		}
	}

	public ToolViewModel? Selected
	{
		get => selected;
		set
		{
			// Reference, not value, equality: a rebuilt list makes new instances, and those must
			// still be taken as a new selection.
			if (ReferenceEquals(selected, value))
				return;
			if (selected is not null)
				selected.ConfirmingUninstall = false; // never carry one tool's arming onto another
			Set(ref selected, value);
			Raise(nameof(HasSelection), nameof(ShowDetails));
		}
	}

	public bool HasSelection => Selected is not null;

	/// <summary>On phones the details open as a full-screen pane over the list rather than beside
	/// it. There is nowhere to show two panes that narrow, so a tapped row would otherwise sit
	/// behind the toolbar and look like nothing happened. False to close.</summary>
	public bool DetailsOpen
	{
		get => detailsOpen;
		// Details can only open with a tool selected; asking to open with no selection leaves the
		// flag false.
		set { Set(ref detailsOpen, value && Selected is not null); Raise(nameof(ShowDetails)); }
	}

	/// <summary>Only a settled catalog shows a list, so no list shows while loading or after a failure.</summary>
	public bool ShowList => IsReady;

	public bool ShowDetails => IsReady && Selected is not null;
	public bool NothingMatches => IsReady && Visible.Count == 0;
	public bool ShowColumns => IsLoading || (IsReady && Visible.Count > 0);
	public bool ShowFilters => IsLoading || IsReady;

	public string NoMatchTitle => Search.Trim().Length > 0 ? L.Format("tools.noMatch", Search.Trim())
		: Filter is ToolFilter.Updates ? L["tools.noUpdates"]
		: L["tools.noneInstalled"];

	public string NoMatchBody => Search.Trim().Length > 0 ? L["tools.noMatchBody"]
		: Filter is ToolFilter.Updates ? L["tools.noUpdatesBody"]
		: L["tools.noneInstalledBody"];

	internal int CountFor(ToolFilter f) => all.Count(t => Matches(t, f));
	public int UpdateCount => CountFor(ToolFilter.Updates);
	public bool HasUpdates => UpdateCount > 0;
	public string UpdateCountText => UpdateCount.ToString(L.Culture);

	private static bool Matches(ToolViewModel tool, ToolFilter f) => f switch
	{
		ToolFilter.Installed => tool.IsInstalled,
		ToolFilter.Updates => tool.HasUpdate,
		_ => true
	};

	private bool MatchesSearch(ToolViewModel tool)
	{
		var q = Search.Trim();
		// A blank or whitespace-only query shows everything the filter allows.
		if (q.Length == 0)
			return true;
		var c = L.Culture.CompareInfo;
		const CompareOptions opts = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
		// A match in either the name or the summary is enough; case and accents are ignored under
		// the current culture, so "e" finds "é".
		return c.IndexOf(tool.Name, q, opts) >= 0 || c.IndexOf(tool.Summary, q, opts) >= 0;
	}

	/// <summary>First visit: the window calls this every time its visibility turns on, which
	/// covers the first show as well as returning from another page.</summary>
	public Task EnsureLoadedAsync() => loaded ? Task.CompletedTask : LoadAsync();

	/// <summary>Returning to the page reloads the catalog, unless a tool is still installing or
	/// uninstalling.</summary>
	public Task RefreshOnVisitAsync() => all.Any(t => t.IsBusy) ? Task.CompletedTask : LoadAsync();

	// A reload of a page that is already showing entries runs alongside them: no empty state, no toast.
	public async Task LoadAsync()
	{
		// Set before the await, so a second visibility change during the first load does not start
		// a duplicate.
		loaded = true;
		// Only the latest load may apply results, so any earlier one is cancelled first and its
		// token ignored from here on.
		loading?.Cancel();
		var cancel = loading = new CancellationTokenSource();
		// A page that already shows entries keeps them through a reload, so a failed refresh below
		// only logs and never swaps the list for the error state.
		var showing = State is LoadState.Ready or LoadState.Empty;
		if (!showing)
		{
			// Cache first: a second visit paints at once instead of the loading line, and
			// the refresh below replaces it without flicker when the entries are unchanged.
			var cached = service.LoadCached();
			if (cached is { Count: > 0 })
			{
				Show(cached, cancel.Token, "cache");
				showing = true;
			}
		}
		if (!showing)
			State = LoadState.Loading;
		try
		{
			var tools = await service.LoadAsync(cancel.Token);
			// The service can finish after a newer load has cancelled this one; bailing out here
			// keeps its older result from overwriting whatever the newer load shows.
			cancel.Token.ThrowIfCancellationRequested();
			Show(tools, cancel.Token, "network");
		}
		catch (OperationCanceledException) when (cancel.IsCancellationRequested)
		{
			// A newer load superseded this one; it owns the final state.
		}
		catch (Exception ex)
		{
			log.Warn("tools: load failed: " + ex.Message);
			// The error state appears only when nothing, not even the cache, was painted;
			// otherwise the stale list stays and the failure is only logged.
			if (!showing)
			{
				Error = Formatting.Problem(ex);
				State = LoadState.Error;
			}
		}
		Raise(nameof(CountText));
	}

	/// <summary>Applies entries. When they match what is already shown, only the statuses move:
	/// instances, selection, page and any open uninstall confirmation all survive, so a quiet
	/// reload never bounces the user back to the top of the catalog.</summary>
	private void Show(IReadOnlyList<ToolEntry> entries, CancellationToken cancel, string source)
	{
		var signature = Signature(entries);
		// Entries identical to the list already on screen (the cache being confirmed by the
		// network, say) only refresh statuses and re-filter, so rows, selection and any open
		// uninstall confirmation survive.
		if (signature == shownSignature && State is LoadState.Ready or LoadState.Empty)
		{
			foreach (var t in all)
			{
				t.Refresh();
				// This load cancelled the previous one's token, and with it any icon still loading.
				if (artCache is not null && !t.HasIcon)
					t.LoadIconAsync(artCache, cancel);
			}
			Rebuild();
			return;
		}
		shownSignature = signature;

		// The id is captured before the list is cleared, because the new entries build fresh
		// instances and the old selected object will not be among them.
		var selectedId = Selected?.Id;
		// Icons of the instances about to be dropped are cleared so their slots do not keep
		// holding images.
		foreach (var stale in all)
			stale.ClearIcon();
		all.Clear();
		all.AddRange(entries.Select(e => new ToolViewModel(this, service, log, e))
			.OrderBy(t => t.Name, StringComparer.Create(L.Culture, ignoreCase: true)));
		log.Info($"tools: {all.Count} loaded ({source})");
		State = all.Count == 0 ? LoadState.Empty : LoadState.Ready;
		Rebuild();

		// Keep the user where they were after a refresh; otherwise prefer a tool with an
		// update, then the first row.
		var keep = Visible.FirstOrDefault(t => t.Id == selectedId)
			?? Visible.FirstOrDefault(t => t.HasUpdate)
			?? Visible.FirstOrDefault();
		Selected = keep;

		if (artCache is not null)
			foreach (var t in all)
				// Fire and forget: the icon arrives into the row's single page-owned slot
				// whenever it lands, and a slow badge never holds up the list.
				t.LoadIconAsync(artCache, cancel);
	}

	/// <summary>Identity for the shown list: the serialized entries. Serialization cannot
	/// reasonably fail on these records; if it somehow does, change is assumed.</summary>
	private static string Signature(IReadOnlyList<ToolEntry> entries)
	{
		try { return Convert.ToHexString(SHA256.HashData(Json.Serialize(entries))); }
		catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException) { return Guid.NewGuid().ToString(); }
	}

	private void Rebuild()
	{
		ShellViewModel.Reconcile(Visible, all.Where(t => Matches(t, Filter) && MatchesSearch(t)).ToList());
		// Selection must always be a visible row once ready; filtering or searching it away moves
		// selection to the first match, or null when nothing matches.
		if (State is LoadState.Ready && (Selected is null || !Visible.Contains(Selected)))
			Selected = Visible.FirstOrDefault();
		foreach (var c in Chips)
			c.Refresh();
		Raise(nameof(NothingMatches), nameof(ShowColumns), nameof(NoMatchTitle), nameof(NoMatchBody),
			nameof(UpdateCount), nameof(HasUpdates), nameof(UpdateCountText));
		Downloads?.Refresh();
	}

	private void OnStatusChanged(string id) => Dispatcher.UIThread.Post(() =>
	{
		// An id that is not in the list, such as an entry dropped by a reload, is ignored.
		all.FirstOrDefault(t => t.Id == id)?.Refresh();
		// Not Rebuild(): a background reconcile must never reorder the list out from under the user.
	});

	/// <summary>Called by a tool when its own status settles, so the nav badge, the filter
	/// chip counts, and the Downloads catalog state follow completed work too.</summary>
	internal void OnToolChanged(ToolViewModel tool)
	{
		Downloads?.Refresh();
		foreach (var c in Chips)
			c.Refresh();
		Raise(nameof(UpdateCount), nameof(HasUpdates), nameof(UpdateCountText));
		// While a tool is busy its row stays put so its progress stays in view; the list is
		// rebuilt once the work settles.
		if (!tool.IsBusy)
			Rebuild();
	}

	public void Shutdown()
	{
		// Drop any install still running with the window, without waiting for a result nobody will show.
		foreach (var t in all)
			t.Cancel();
		service.StatusChanged -= OnStatusChanged;
		// Stops an in-flight catalog load so it cannot apply entries to a page that is going away.
		loading?.Cancel();
		foreach (var t in all)
			t.ClearIcon();
	}
}

public sealed record ToolReleaseItem(string Version, string Date, IReadOnlyList<string> Notes, bool IsInstalled, bool IsLatest);
