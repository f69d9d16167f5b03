using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Media;

namespace Evnomex.Avalonia.Views;

/// <summary>
/// Two lines for a PersonActivity data context: the name with its discriminator, then the activity
/// with the game name emphasised and the relative time, which follows UpdateTime.
/// </summary>
public class PersonActivityView : UserControl
{
    public PersonActivityView()
    {
        var name = new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        name.Inlines!.Add(Bound("Title"));
        name.Inlines.Add(Faint(Bound("DiscriminatorCaption")));

        var game = Bound("GameName");
        game.FontWeight = FontWeight.SemiBold;
        game.Bind(TextElement.ForegroundProperty, game.GetResourceObservable("Lk.AccentBrush"));
        var activity = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
        activity.Bind(TextBlock.ForegroundProperty, activity.GetResourceObservable("Lk.TextMutedBrush"));
        activity.Inlines!.Add(Bound("BeforeGame"));
        activity.Inlines.Add(game);
        activity.Inlines.Add(Bound("AfterGame"));
        activity.Inlines.Add(Faint(Bound("TimeCaption")));

        Content = new StackPanel { Spacing = 2, Children = { name, activity } };
    }

    private static Run Bound(string path)
    {
        var run = new Run();
        run.Bind(Run.TextProperty, new Binding(path));
        return run;
    }

    private static Run Faint(Run run)
    {
        run.FontWeight = FontWeight.Normal;
        run.Bind(TextElement.ForegroundProperty, run.GetResourceObservable("Lk.TextFaintBrush"));
        return run;
    }
}
