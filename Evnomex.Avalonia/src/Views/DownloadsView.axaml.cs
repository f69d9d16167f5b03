/*
 * Avalonia user control whose visual content comes from its paired XAML markup.
 */
using Avalonia.Controls;

namespace Evnomex.Avalonia.Views
{
    public partial class DownloadsView : UserControl
    {
        public DownloadsView()
        {
            // Loads the XAML-defined controls; without this call the view stays empty.
            InitializeComponent();
        }
    }
}
