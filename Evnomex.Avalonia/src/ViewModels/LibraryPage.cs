using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Threading;
using Evnomex.Avalonia.Infrastructure;

namespace Evnomex.Avalonia.ViewModels;

/// <summary>The library page, bound to its shell.</summary>
public sealed record LibraryPage(ShellViewModel Shell);
