using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Evnomex.Avalonia.Controls;
using Evnomex.Avalonia.Localization;
using Evnomex.Avalonia.ViewModels;

namespace Evnomex.Avalonia.Views;

public partial class FriendsView : UserControl
{
    private void InitializeLayout()
    {
        // This binds PersonAvatar.Images on the view itself to AvatarImages from the data context.
        this.Bind(PersonAvatar.ImagesProperty, new Binding("AvatarImages"));
        // The friend-status lists built by CreateFriendSection set no ItemTemplate. Their
        // FriendItem rows are found through this view-level template. Removing it leaves those
        // three lists with no row layout of their own.
        DataTemplates.Add(new FuncDataTemplate<FriendItem>((_, _) => CreateFriendRow()));

        // Dot colours are chosen by the status class on an Ellipse. A status class without an
        // entry here gets no fill from these styles.
        Styles.Add(StatusDotStyle("inGame", "Lk.AccentBrush"));
        Styles.Add(StatusDotStyle("online", "Lk.SuccessBrush"));
        Styles.Add(StatusDotStyle("away", "Lk.WarningBrush"));
        Styles.Add(StatusDotStyle("offline", "Lk.TextFaintBrush"));
        Styles.Add(new Style(x => x.OfType<Grid>().Class("friendRow"))
        {
            Setters = { new Setter(Layoutable.HeightProperty, 52d) }
        });
        // Row actions are hidden by default. They only become visible through the pointerover rule
        // that follows.
        Styles.Add(new Style(x => x.OfType<Grid>().Class("friendRow").Descendant().OfType<StackPanel>().Class("rowActions"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0d) }
        });
        // This rule must stay after the plain rowActions rule. Both set Opacity, and the later
        // style is the one that shows the actions while a row is hovered. Without it the actions
        // stay at opacity 0 but remain in the layout.
        Styles.Add(new Style(x => x.OfType<Grid>().Class("friendRow").Class(":pointerover").Descendant().OfType<StackPanel>().Class("rowActions"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 1d) }
        });

        var card = new Border
        {
            Width = 320,
            Margin = new Thickness(12),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
        };
        // Corner radius, colours and shadow come from resources so they follow the theme.
        // ClipToBounds keeps children inside the rounded corners.
        BindResource(card, Border.CornerRadiusProperty, "Lk.RadiusLarge");
        BindResource(card, Border.BackgroundProperty, "Lk.SurfaceBrush");
        BindResource(card, Border.BorderBrushProperty, "Lk.StrokeBrush");
        BindResource(card, Border.BoxShadowProperty, "Lk.Elevation2");
        // The slideIn class only marks the card. Any motion comes from a style keyed on this class
        // elsewhere in the app.
        card.Classes.Add("slideIn");
        Content = card;

        // The header is sized to content, and row 1 takes the rest. The guest panel and the
        // scroller both sit in row 1, so only their IsVisible bindings decide which one shows.
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        card.Child = layout;

        // Header
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(20, 16, 12, 8),
        };
        Grid.SetRow(header, 0);
        layout.Children.Add(header);

        var titleStack = new StackPanel { Spacing = 2 };
        header.Children.Add(titleStack);

        var title = new TextBlock { FontSize = 20 };
        SetTranslation(title, TextBlock.TextProperty, new TrExtension("friends.title"));
        title.Classes.Add("h2");
        titleStack.Children.Add(title);

        var summary = new TextBlock();
        summary.Bind(TextBlock.TextProperty, new Binding("Friends.Summary"));
        summary.Classes.Add("caption");
        summary.Bind(Visual.IsVisibleProperty, new Binding("Friends.IsSignedIn"));
        titleStack.Children.Add(summary);

        var headerActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(headerActions, 1);
        header.Children.Add(headerActions);

        var refreshButton = new Button();
        refreshButton.Classes.Add("icon");
        refreshButton.Classes.Add("small");
        refreshButton.Bind(Button.CommandProperty, new Binding("Friends.RefreshCommand"));
        SetTranslation(refreshButton, ToolTip.TipProperty, new TrExtension("friends.refresh"));
        refreshButton.Content = CreateIcon("Icon.Refresh", 15);
        headerActions.Children.Add(refreshButton);

        var closeButton = new Button();
        closeButton.Classes.Add("icon");
        closeButton.Classes.Add("small");
        closeButton.Bind(Button.CommandProperty, new Binding("CloseFriendsCommand"));
        closeButton.Content = CreateIcon("Icon.Close", 15);
        headerActions.Children.Add(closeButton);

        // Guest
        var guestPanel = new StackPanel
        {
            Margin = new Thickness(20, 24, 20, 24),
            Spacing = 14,
        };
        // This shares row 1 with the signed-in scroller. It relies on IsGuest and IsSignedIn not
        // both being true.
        Grid.SetRow(guestPanel, 1);
        guestPanel.Bind(Visual.IsVisibleProperty, new Binding("Friends.IsGuest"));
        layout.Children.Add(guestPanel);

        var guestBadge = new Border
        {
            Width = 56,
            Height = 56,
            CornerRadius = new CornerRadius(16),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        BindResource(guestBadge, Border.BackgroundProperty, "Lk.AccentSoftBrush");
        var guestIcon = CreateIcon("Icon.Users", 26);
        BindResource(guestIcon, Icon.ForegroundProperty, "Lk.AccentBrush");
        guestBadge.Child = guestIcon;
        guestPanel.Children.Add(guestBadge);

        var signInTitle = new TextBlock();
        SetTranslation(signInTitle, TextBlock.TextProperty, new TrExtension("friends.signInTitle"));
        signInTitle.Classes.Add("title");
        guestPanel.Children.Add(signInTitle);

        var guestBody = new TextBlock { FontSize = 13, LineHeight = 20 };
        SetTranslation(guestBody, TextBlock.TextProperty, new TrExtension("friends.guestBody"));
        guestBody.Classes.Add("body");
        guestPanel.Children.Add(guestBody);

        var signInButton = new Button { HorizontalAlignment = HorizontalAlignment.Left };
        signInButton.Classes.Add("secondary");
        signInButton.Bind(Button.CommandProperty, new Binding("SignInCommand"));
        SetTranslation(signInButton, ContentControl.ContentProperty, new TrExtension("account.signIn"));
        guestPanel.Children.Add(signInButton);

        // Signed in
        var scroller = new ScrollViewer();
        Grid.SetRow(scroller, 1);
        scroller.Bind(Visual.IsVisibleProperty, new Binding("Friends.IsSignedIn"));
        layout.Children.Add(scroller);

        var body = new StackPanel
        {
            Margin = new Thickness(20, 4, 20, 24),
            Spacing = 18,
        };
        scroller.Content = body;

        // Friend code
        var codeCard = new Border { Padding = new Thickness(14) };
        codeCard.Classes.Add("inset");
        body.Children.Add(codeCard);

        var codeStack = new StackPanel { Spacing = 10 };
        codeCard.Child = codeStack;

        var codeHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        codeStack.Children.Add(codeHeader);

        var yourCodeLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        // Upper asks the translation for upper-case text, in line with the overline style.
        SetTranslation(yourCodeLabel, TextBlock.TextProperty, new TrExtension("friends.yourCode") { Upper = true });
        yourCodeLabel.Classes.Add("overline");
        codeHeader.Children.Add(yourCodeLabel);

        var codeChip = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 3, 8, 3),
        };
        Grid.SetColumn(codeChip, 1);
        BindResource(codeChip, Border.BackgroundProperty, "Lk.Fill14Brush");
        codeHeader.Children.Add(codeChip);

        // Left-to-right is forced so the code keeps its character order in right-to-left
        // languages.
        var codeText = new TextBlock
        {
            FlowDirection = FlowDirection.LeftToRight,
            FontFamily = new FontFamily("Cascadia Mono, Consolas, Menlo, monospace"),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
        };
        codeText.Bind(TextBlock.TextProperty, new Binding("Friends.FriendCode"));
        codeChip.Child = codeText;

        // The middle column is a fixed 8-pixel gap, so the button goes in column 2, not 1.
        var addRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,Auto") };
        codeStack.Children.Add(addRow);

        // Typed codes stay left-to-right under right-to-left UI, matching the displayed code.
        var codeInput = new TextBox { FlowDirection = FlowDirection.LeftToRight };
        codeInput.Bind(TextBox.TextProperty, new Binding("Friends.CodeInput"));
        SetTranslation(codeInput, TextBox.PlaceholderTextProperty, new TrExtension("friends.codeWatermark"));
        addRow.Children.Add(codeInput);

        var addButton = new Button();
        Grid.SetColumn(addButton, 2);
        addButton.Classes.Add("accentSmall");
        addButton.Bind(Button.CommandProperty, new Binding("Friends.AddFriendCommand"));
        var addIcon = CreateIcon("Icon.Plus", 16);
        // A thicker stroke than the default for this small plus icon.
        addIcon.Thickness = 2.2;
        addButton.Content = addIcon;
        addRow.Children.Add(addButton);

        var addStatus = new TextBlock();
        addStatus.Bind(TextBlock.TextProperty, new Binding("Friends.AddStatus"));
        addStatus.Classes.Add("caption");
        addStatus.Bind(Visual.IsVisibleProperty, new Binding("Friends.HasAddStatus"));
        codeStack.Children.Add(addStatus);

        // Suggestions
        var suggestions = new StackPanel { Spacing = 8 };
        // Providers and Suggestions appear together only while HasSuggestions is true. Otherwise
        // the empty card below takes over.
        suggestions.Bind(Visual.IsVisibleProperty, new Binding("Friends.HasSuggestions"));
        body.Children.Add(suggestions);

        var suggestedLabel = new TextBlock();
        SetTranslation(suggestedLabel, TextBlock.TextProperty, new TrExtension("friends.suggested"));
        suggestedLabel.Classes.Add("overline");
        suggestions.Children.Add(suggestedLabel);

        var providerList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ProviderStatusItem>((_, _) => CreateProviderStatusRow()),
        };
        providerList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Friends.Providers"));
        suggestions.Children.Add(providerList);

        var suggestionList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<SuggestionItem>((_, _) => CreateSuggestionRow()),
        };
        suggestionList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Friends.Suggestions"));
        suggestions.Children.Add(suggestionList);

        // No suggestions
        var emptySuggestions = new Border { Padding = new Thickness(14) };
        emptySuggestions.Classes.Add("inset");
        // This is a separate panel rather than a hidden state of the suggestions block. It repeats
        // the label and lists the same Providers with a different row template.
        emptySuggestions.Bind(Visual.IsVisibleProperty, new Binding("Friends.ShowSuggestionsEmpty"));
        body.Children.Add(emptySuggestions);

        var emptyStack = new StackPanel { Spacing = 8 };
        emptySuggestions.Child = emptyStack;

        var emptyLabel = new TextBlock();
        // The same key as the suggestions label, so the heading reads the same in both states.
        SetTranslation(emptyLabel, TextBlock.TextProperty, new TrExtension("friends.suggested"));
        emptyLabel.Classes.Add("overline");
        emptyStack.Children.Add(emptyLabel);

        var emptyProviderList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ProviderStatusItem>((_, _) => CreateEmptyProviderStatusRow()),
        };
        emptyProviderList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Friends.Providers"));
        emptyStack.Children.Add(emptyProviderList);

        var noMatches = new TextBlock { TextWrapping = TextWrapping.Wrap };
        SetTranslation(noMatches, TextBlock.TextProperty, new TrExtension("friends.noMatches"));
        noMatches.Classes.Add("caption");
        noMatches.Bind(Visual.IsVisibleProperty, new Binding("Friends.ShowNoMatches"));
        emptyStack.Children.Add(noMatches);

        var linkedAccountsButton = new Button { HorizontalAlignment = HorizontalAlignment.Left };
        linkedAccountsButton.Classes.Add("secondary");
        linkedAccountsButton.Bind(Button.CommandProperty, new Binding("Friends.OpenLinkedAccountsCommand"));
        // The button shows only when CanLinkAccounts is true. The card can then hold just the
        // providers and, when present, the no-matches text.
        linkedAccountsButton.Bind(Visual.IsVisibleProperty, new Binding("Friends.CanLinkAccounts"));
        SetTranslation(linkedAccountsButton, ContentControl.ContentProperty, new TrExtension("profile.linkedAccounts"));
        emptyStack.Children.Add(linkedAccountsButton);

        // Invites
        var invites = new StackPanel { Spacing = 8 };
        invites.Bind(Visual.IsVisibleProperty, new Binding("Friends.HasInvites"));
        body.Children.Add(invites);

        var invitesHeader = new TextBlock();
        invitesHeader.Bind(TextBlock.TextProperty, new Binding("Friends.InvitesHeader"));
        invitesHeader.Classes.Add("overline");
        invites.Children.Add(invitesHeader);

        var inviteList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<InviteItem>((_, _) => CreateInviteRow()),
        };
        inviteList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Friends.Invites"));
        invites.Children.Add(inviteList);

        // Requests
        var requests = new StackPanel { Spacing = 8 };
        requests.Bind(Visual.IsVisibleProperty, new Binding("Friends.HasRequests"));
        body.Children.Add(requests);

        var requestsHeader = new TextBlock();
        requestsHeader.Bind(TextBlock.TextProperty, new Binding("Friends.RequestsHeader"));
        requestsHeader.Classes.Add("overline");
        requests.Children.Add(requestsHeader);

        var requestList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<RequestItem>((_, _) => CreateRequestRow()),
        };
        requestList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Friends.Requests"));
        requests.Children.Add(requestList);

        // Friends by status
        body.Children.Add(CreateFriendSection("Friends.HasInGame", "Friends.InGameHeader", "Friends.InGame"));
        body.Children.Add(CreateFriendSection("Friends.HasOnline", "Friends.OnlineHeader", "Friends.Online"));
        var offline = CreateFriendSection("Friends.HasOffline", "Friends.OfflineHeader", "Friends.Offline");
        // Offline friends are dimmed as a whole section. The 0.7 also applies to their row actions
        // and status dots.
        offline.Opacity = 0.7;
        body.Children.Add(offline);
    }

    private static Style StatusDotStyle(string statusClass, string brushKey)
    {
        // DynamicResourceExtension keeps the dot colour in step with resource changes. The status
        // text must be applied as a class on the Ellipse to match.
        return new Style(x => x.OfType<Ellipse>().Class(statusClass))
        {
            Setters = { new Setter(Shape.FillProperty, new DynamicResourceExtension(brushKey)) }
        };
    }

    private static StackPanel CreateFriendSection(string visiblePath, string headerPath, string itemsPath)
    {
        var section = new StackPanel { Spacing = 4 };
        section.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));

        var header = new TextBlock { Margin = new Thickness(0, 0, 0, 4) };
        header.Bind(TextBlock.TextProperty, new Binding(headerPath));
        header.Classes.Add("overline");
        section.Children.Add(header);

        // There is no ItemTemplate here on purpose. FriendItem rows pick up the FuncDataTemplate
        // registered on the view's DataTemplates.
        var list = new ItemsControl();
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        section.Children.Add(list);

        return section;
    }

    private static Icon CreateIcon(string dataKey, double size)
    {
        var icon = new Icon { Size = size };
        // Application.Current can be null, and the key may be missing. In either case the icon is
        // returned without data instead of throwing.
        if (Application.Current?.TryFindResource(dataKey, out var data) == true)
        {
            icon.SetValue(Icon.DataProperty, data);
        }
        return icon;
    }

    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        // This follows the resource through an observable, so theme or resource changes reach the
        // control. Setting the value once would not update.
        target.Bind(property, target.GetResourceObservable(key));
    }

    private static void SetTranslation(AvaloniaObject target, AvaloniaProperty property, TrExtension translation)
    {
        // The extension is resolved with no service provider. It may return a binding, for a live
        // translation, or a plain value. Both cases are handled below.
        var value = translation.ProvideValue(null!);
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }
}
