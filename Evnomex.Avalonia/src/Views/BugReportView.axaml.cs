using Avalonia.Controls;

namespace Evnomex.Avalonia.Views;

public partial class BugReportView : UserControl
{
    /// <summary>
    /// Loads the markup; its compiled bindings expect a BugReportDraft DataContext.
    /// </summary>
    public BugReportView() => InitializeComponent();
}
