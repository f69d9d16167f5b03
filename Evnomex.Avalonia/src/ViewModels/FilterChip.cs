/*
 * Two chip view models for filter strips. Each reports itself active when its own filter equals
 * the filter held by its owner, the shell or the tools page. Its Select command writes that filter
 * back to the owner. The chips never watch the owner, so changes to IsActive and the count fields
 * reach bindings only when Refresh is called.
 */
using Evnomex.Avalonia.Infrastructure;
using Evnomex.Avalonia.Localization;

namespace Evnomex.Avalonia.ViewModels;

/// <summary>One library filter, carrying how it looks so the strip is plain data.</summary>
public sealed class FilterChip : Observable
{
    private ShellViewModel shell;
    private LibraryFilter filter;
    private string label;

    public FilterChip(ShellViewModel shell, LibraryFilter filter, string label)
    {
        this.shell = shell;
        this.filter = filter;
        this.label = label;
    }

    public string Label => label;

    public LibraryFilter Filter => filter;

    public bool IsActive => shell.Filter == filter;

    /// <summary>
    /// Each read builds a new Command that captures this chip's filter.
    /// </summary>
    public Command Select => new(() => shell.Filter = filter);

    internal void Refresh() => Raise(nameof(IsActive));
}

/// <summary>One tools filter chip with a live label and exact count.</summary>
public sealed class ToolFilterChip : Observable
{
    private ToolsViewModel page;
    private ToolFilter filter;
    private string labelKey;

    public ToolFilterChip(ToolsViewModel page, ToolFilter filter, string labelKey)
    {
        this.page = page;
        this.filter = filter;
        this.labelKey = labelKey;
    }

    public ToolFilter Filter => filter;
    public string Label => Localizer.Current[labelKey];
    public int Count => page.CountFor(filter);
    public string CountText => Count.ToString(Localizer.Current.Culture);
    /// <summary>
    /// Only the Updates chip ever shows a count, and only when it is above zero.
    /// </summary>
    public bool ShowCount => filter == ToolFilter.Updates && Count > 0;
    public bool IsActive => page.Filter == filter;
    public string AutomationName => ShowCount ? Label + " (" + CountText + ")" : Label;
    public Command Select => new(() => page.Filter = filter);

    internal void Refresh() => Raise(nameof(IsActive), nameof(Count), nameof(CountText),
        nameof(ShowCount), nameof(AutomationName));
}
