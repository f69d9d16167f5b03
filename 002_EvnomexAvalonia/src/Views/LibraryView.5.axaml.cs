using Avalonia.Controls;

namespace Evnomex.Avalonia.Views;

public partial class LibraryView : UserControl
{
}
