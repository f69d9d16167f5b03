using Avalonia.Headless.XUnit;
using Evnomex.Avalonia.Localization;
using Xunit;

namespace Evnomex.Tests.Localization;

[CollectionDefinition(nameof(LocalizerTests), DisableParallelization = true)]
[Collection(nameof(LocalizerTests))]
public class LocalizerTests
{
    // On the UI thread: live text bindings of views built by other tests follow the switch.
    [AvaloniaFact]
    public void UseHandsTheSubscribersToTheNewLanguage()
    {
        var heard = new List<string>();
        EventHandler listener = (sender, _) => heard.Add(((Localizer)sender!).Language);
        Localizer.Current.CultureChanged += listener;
        try
        {
            Localizer.Use("de");
            Localizer.Use("en");
        }
        finally { Localizer.Current.CultureChanged -= listener; }

        Assert.Equal(["de", "en"], heard);
    }
}
