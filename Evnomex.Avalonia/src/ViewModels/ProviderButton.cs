using Evnomex.Avalonia.Infrastructure;
using Evnomex.Avalonia.Localization;

namespace Evnomex.Avalonia.ViewModels;

/// <summary>One provider action: a label and the command it runs.</summary>
public sealed record ProviderButton(string Label, Command Command);

/// <summary>
/// One line in the notification summary. Title and body split the headline and
/// its explanation; <see cref="IsUpdate"/> marks update entries.
/// </summary>
public sealed record NotificationItem(string Title, string Body, bool IsUpdate, Command Action);
