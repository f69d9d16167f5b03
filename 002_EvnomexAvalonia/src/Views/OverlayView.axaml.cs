using Avalonia.Controls;

namespace Evnomex.Avalonia.Views;

/// <summary>Friend-invitation overlay card: avatar, presence dot, activity and join / decline buttons.</summary>
public partial class OverlayView : UserControl
{
}
