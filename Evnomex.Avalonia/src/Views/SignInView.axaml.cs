/*
 * Declares a user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Evnomex.Avalonia.Controls;

namespace Evnomex.Avalonia.Views;

public partial class SignInView : UserControl
{
    public SignInView()
    {
        InitializeComponent();
    }
}
