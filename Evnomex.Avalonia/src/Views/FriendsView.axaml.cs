/*
 * Builds the friends side panel entirely in code as a fixed-width card whose controls bind by path
 * to the data context, mostly under its Friends property. The header holds a title, an online
 * summary, a refresh button and a button bound to ToggleFriends. The body row shows either a
 * sign-in prompt or a scrolling signed-in view, chosen by the Unavailable and Available bindings.
 * The signed-in view stacks the friend code and add box, suggestions or their empty state,
 * invites, requests, friends grouped by presence, and privacy settings. Per-item rows come from
 * static builders handed to FuncDataTemplate and bind relative to their item, while styles and the
 * friend row template are registered on the view first so every row below can use them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Evnomex.Avalonia.Controls;
using Evnomex.Avalonia.Localization;
using Evnomex.Avalonia.ViewModels;

namespace Evnomex.Avalonia.Views;

/// <summary>Friends tab.</summary>
public partial class FriendsView : UserControl
{
    public FriendsView()
    {
        // The whole panel is built in code; there is no markup.
        InitializeLayout();
    }

    /// <summary>
    /// Registers styles and the friend row template on the view before any content is created, then
    /// builds the card from top to bottom. Which sections appear is left to boolean bindings, so
    /// the view model alone decides what is visible.
    /// </summary>
    private void InitializeLayout()
    {
        // This binds PersonAvatar.Images on the view itself to Avatars from the data context.
        this.Bind(PersonAvatar.ImagesProperty, new Binding("Avatars"));
        // Friend lists built by CreateFriendSection set no ItemTemplate, so their FriendItem
        // entries are matched by this view-level template as the lookup walks up the tree to the
        // view; each item gets a freshly built row.
        DataTemplates.Add(new FuncDataTemplate<FriendItem>((_, _) => CreateFriendRow()));

        // Each presence dot takes its fill from the status class its row binds on.
        // DynamicResourceExtension keeps the fill in step with later changes to the named brush
        // resource.
        Styles.Add(StatusDotStyle("inGame", "Lk.AccentBrush"));
        Styles.Add(StatusDotStyle("online", "Lk.SuccessBrush"));
        Styles.Add(StatusDotStyle("away", "Lk.WarningBrush"));
        Styles.Add(StatusDotStyle("offline", "Lk.TextFaintBrush"));
        // Gives every friend row a height of 52, matched through the friendRow class that
        // CreateFriendRow adds.
        Styles.Add(new Style(x => x.OfType<Grid>().Class("friendRow"))
        {
            Setters = { new Setter(Layoutable.HeightProperty, 52d) }
        });
        // Hides a row's remove and block buttons by opacity rather than visibility, so they keep
        // their space and the row layout does not shift when they appear.
        Styles.Add(new Style(x => x.OfType<Grid>().Class("friendRow").Descendant().OfType<StackPanel>().Class("rowActions"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0d) }
        });
        // This selector adds the pointerover pseudo-class and is more specific than the hiding
        // style above, so the actions return to full opacity only while the pointer is over that
        // particular row.
        Styles.Add(new Style(x => x.OfType<Grid>().Class("friendRow").Class(":pointerover").Descendant().OfType<StackPanel>().Class("rowActions"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 1d) }
        });

        // The card is 320 wide; ClipToBounds keeps the children inside the card's bounds.
        var card = new Border
        {
            Width = 320,
            Margin = new Thickness(12),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
        };
        // Theme values come through resource observables rather than one-time lookups, so the card
        // follows later changes to these keys.
        BindResource(card, Border.CornerRadiusProperty, "Lk.RadiusLarge");
        BindResource(card, Border.BackgroundProperty, "Lk.SurfaceBrush");
        BindResource(card, Border.BorderBrushProperty, "Lk.StrokeBrush");
        BindResource(card, Border.BoxShadowProperty, "Lk.Elevation2");
        card.Classes.Add("slideIn");
        Content = card;

        // Row 0 is the header, sized to its content; row 1 takes all remaining height and holds
        // either the guest panel or the scroller.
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
        // The online summary shows only on the same Available flag that shows the signed-in
        // scroller.
        summary.Bind(TextBlock.TextProperty, new Binding("Friends.OnlineSummary"));
        summary.Classes.Add("caption");
        summary.Bind(Visual.IsVisibleProperty, new Binding("Friends.Available"));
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
        // Refresh goes through Friends, while the close button binds ToggleFriends directly on the
        // view's data context.
        refreshButton.Bind(Button.CommandProperty, new Binding("Friends.Refresh"));
        SetTranslation(refreshButton, ToolTip.TipProperty, new TrExtension("friends.refresh"));
        refreshButton.Content = CreateIcon("Icon.Refresh", 15);
        headerActions.Children.Add(refreshButton);

        var closeButton = new Button();
        closeButton.Classes.Add("icon");
        closeButton.Classes.Add("small");
        closeButton.Bind(Button.CommandProperty, new Binding("ToggleFriends"));
        closeButton.Content = CreateIcon("Icon.Close", 15);
        headerActions.Children.Add(closeButton);

        // Guest
        var guestPanel = new StackPanel
        {
            Margin = new Thickness(20, 24, 20, 24),
            Spacing = 14,
        };
        // This shares row 1 with the signed-in scroller. Unavailable and Available are never both
        // true.
        Grid.SetRow(guestPanel, 1);
        guestPanel.Bind(Visual.IsVisibleProperty, new Binding("Friends.Unavailable"));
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
        // The icon's foreground is bound to the accent brush over the soft accent badge
        // background.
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
        // Sign-in binds OpenSignIn on the view's own data context, not on Friends.
        signInButton.Bind(Button.CommandProperty, new Binding("OpenSignIn"));
        SetTranslation(signInButton, ContentControl.ContentProperty, new TrExtension("account.signIn"));
        guestPanel.Children.Add(signInButton);

        // Signed in
        var scroller = new ScrollViewer();
        Grid.SetRow(scroller, 1);
        // Visible on Friends.Available, the same row the guest panel uses.
        scroller.Bind(Visual.IsVisibleProperty, new Binding("Friends.Available"));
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

        // Left-to-right flow keeps the code's characters in order even when the surrounding UI
        // flows right to left; the font list is tried in order until one is found.
        var codeText = new TextBlock
        {
            FlowDirection = FlowDirection.LeftToRight,
            FontFamily = new FontFamily("Cascadia Mono, Consolas, Menlo, monospace"),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
        };
        codeText.Bind(TextBlock.TextProperty, new Binding("Friends.FriendCode"));
        codeChip.Child = codeText;
        // A click on the code copies it, as the profile menu does.
        codeChip.Cursor = new Cursor(StandardCursorType.Hand);
        // The data context is cast at click time; if it is not a ShellViewModel the press does
        // nothing. The command is run with a null parameter.
        codeChip.PointerPressed += (_, _) => (DataContext as ShellViewModel)?.CopyFriendCode.Execute(null);

        // The middle column of 8 is only a gap between the text box in column 0 and the add button
        // in column 2.
        var addRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,Auto") };
        codeStack.Children.Add(addRow);

        var codeInput = new TextBox { FlowDirection = FlowDirection.LeftToRight };
        // The typed code is written to Friends.Code through the text box's default two-way Text
        // binding; adding is left to the Friends.Add command.
        codeInput.Bind(TextBox.TextProperty, new Binding("Friends.Code"));
        SetTranslation(codeInput, TextBox.PlaceholderTextProperty, new TrExtension("friends.codeWatermark"));
        addRow.Children.Add(codeInput);

        var addButton = new Button();
        Grid.SetColumn(addButton, 2);
        addButton.Classes.Add("accentSmall");
        addButton.Bind(Button.CommandProperty, new Binding("Friends.Add"));
        var addIcon = CreateIcon("Icon.Plus", 16);
        addIcon.Thickness = 2.2;
        addButton.Content = addIcon;
        addRow.Children.Add(addButton);

        var addStatus = new TextBlock();
        // Friends.Message appears under the add row only while Friends.HasMessage is true.
        addStatus.Bind(TextBlock.TextProperty, new Binding("Friends.Message"));
        addStatus.Classes.Add("caption");
        addStatus.Bind(Visual.IsVisibleProperty, new Binding("Friends.HasMessage"));
        codeStack.Children.Add(addStatus);

        // Suggestions
        var suggestions = new StackPanel { Spacing = 8 };
        // The whole suggestions block, provider lines and suggestion cards, hides on
        // Friends.HasSuggestions.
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
        // Provider lines come first, then one card per suggestion from the second list.
        providerList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Friends.ProviderStatuses"));
        suggestions.Children.Add(providerList);

        var suggestionList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<SuggestionItem>((_, _) => BuildSuggestionCard()),
        };
        suggestionList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Friends.Suggestions"));
        suggestions.Children.Add(suggestionList);

        // No suggestions
        var emptySuggestions = new Border { Padding = new Thickness(14) };
        emptySuggestions.Classes.Add("inset");
        // The empty-state card has its own flag, ShowSuggestionEmpty. It reuses the suggested
        // heading and the same ProviderStatuses collection, but renders each provider through the
        // two-column CreateEmptyProviderStatusRow.
        emptySuggestions.Bind(Visual.IsVisibleProperty, new Binding("Friends.ShowSuggestionEmpty"));
        body.Children.Add(emptySuggestions);

        var emptyStack = new StackPanel { Spacing = 8 };
        emptySuggestions.Child = emptyStack;

        var emptyLabel = new TextBlock();
        SetTranslation(emptyLabel, TextBlock.TextProperty, new TrExtension("friends.suggested"));
        emptyLabel.Classes.Add("overline");
        emptyStack.Children.Add(emptyLabel);

        var emptyProviderList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ProviderStatusItem>((_, _) => CreateEmptyProviderStatusRow()),
        };
        emptyProviderList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Friends.ProviderStatuses"));
        emptyStack.Children.Add(emptyProviderList);

        var noMatches = new TextBlock { TextWrapping = TextWrapping.Wrap };
        SetTranslation(noMatches, TextBlock.TextProperty, new TrExtension("friends.noMatches"));
        noMatches.Classes.Add("caption");
        // The no-matches text hides on its own flag, so the card can show providers without it.
        noMatches.Bind(Visual.IsVisibleProperty, new Binding("Friends.ShowNoMatches"));
        emptyStack.Children.Add(noMatches);

        var linkedAccountsButton = new Button { HorizontalAlignment = HorizontalAlignment.Left };
        linkedAccountsButton.Classes.Add("secondary");
        linkedAccountsButton.Bind(Button.CommandProperty, new Binding("Friends.OpenLinkedAccounts"));
        // The button shows only when ShowLinkPrompt is true. The card can then hold just the
        // providers and, when present, the no-matches text.
        linkedAccountsButton.Bind(Visual.IsVisibleProperty, new Binding("Friends.ShowLinkPrompt"));
        SetTranslation(linkedAccountsButton, ContentControl.ContentProperty, new TrExtension("profile.linkedAccounts"));
        emptyStack.Children.Add(linkedAccountsButton);

        // Invites
        var invites = new StackPanel { Spacing = 8 };
        // The invites header text comes from the view model rather than a translation key.
        invites.Bind(Visual.IsVisibleProperty, new Binding("Friends.HasInvites"));
        body.Children.Add(invites);

        var invitesHeader = new TextBlock();
        invitesHeader.Bind(TextBlock.TextProperty, new Binding("Friends.InvitesHeader"));
        invitesHeader.Classes.Add("overline");
        invites.Children.Add(invitesHeader);

        var inviteList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<InviteItem>((_, _) => BuildInviteRow()),
        };
        inviteList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Friends.Invites"));
        invites.Children.Add(inviteList);

        // Requests
        var requests = new StackPanel { Spacing = 8 };
        // Requests follow invites and hide on Friends.HasRequests, independently of the invites
        // block.
        requests.Bind(Visual.IsVisibleProperty, new Binding("Friends.HasRequests"));
        body.Children.Add(requests);

        var requestsHeader = new TextBlock();
        requestsHeader.Bind(TextBlock.TextProperty, new Binding("Friends.RequestsHeader"));
        requestsHeader.Classes.Add("overline");
        requests.Children.Add(requestsHeader);

        var requestList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<RequestItem>((_, _) => BuildRequestRow()),
        };
        requestList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Friends.Requests"));
        requests.Children.Add(requestList);

        // Friends by status
        body.Children.Add(CreateFriendSection("Friends.HasInGame", "Friends.InGameHeader", "Friends.InGame"));
        body.Children.Add(CreateFriendSection("Friends.HasOnline", "Friends.OnlineHeader", "Friends.Online"));
        var offline = CreateFriendSection("Friends.HasOffline", "Friends.OfflineHeader", "Friends.Offline");
        // Dims the whole offline group, header included, to 70 percent opacity.
        offline.Opacity = 0.7;
        body.Children.Add(offline);
        // The privacy section has no visibility binding, so it shows whenever the signed-in
        // scroller does.
        body.Children.Add(CreatePrivacySection());
    }

    /// <summary>Who may reach the signed-in user; each change is saved at once.</summary>
    private static StackPanel CreatePrivacySection()
    {
        var section = new StackPanel { Spacing = 6 };
        var header = new TextBlock();
        SetTranslation(header, TextBlock.TextProperty, new TrExtension("privacy.title"));
        header.Classes.Add("overline");
        section.Children.Add(header);
        // Each tuple is (translation key, options path, selected path). A caption label and a
        // combo box are added per tuple, so the friend-request choice comes before the invite
        // choice.
        foreach (var (key, options, selected) in new[] { ("privacy.requests", "Friends.FriendRequestOptions", "Friends.PrivacyFriendRequests"),
            ("privacy.invites", "Friends.InviteOptions", "Friends.PrivacyInvites") })
        {
            var label = new TextBlock();
            SetTranslation(label, TextBlock.TextProperty, new TrExtension(key));
            label.Classes.Add("caption");
            // DisplayMemberBinding shows each option's Label; the chosen option object itself is
            // written back two-way to the Friends property named by selected.
            var choice = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, DisplayMemberBinding = new Binding("Label") };
            choice.Bind(ItemsControl.ItemsSourceProperty, new Binding(options));
            choice.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selected) { Mode = BindingMode.TwoWay });
            section.Children.Add(label);
            section.Children.Add(choice);
        }
        // Each pair is (translation key, boolean path), giving four check boxes in this order,
        // each written back two-way.
        foreach (var (key, path) in new[] { ("privacy.discoverable", "Friends.PrivacyDiscoverable"),
            ("privacy.discoverableLinked", "Friends.PrivacyDiscoverableViaLinkedAccounts"),
            ("privacy.showPresence", "Friends.PrivacyShowPresence"), ("privacy.showActivity", "Friends.PrivacyShowActivity") })
        {
            var toggle = new CheckBox();
            SetTranslation(toggle, ContentControl.ContentProperty, new TrExtension(key));
            toggle.Bind(ToggleButton.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
            section.Children.Add(toggle);
        }
        return section;
    }

    /// <summary>
    /// Makes a style for ellipses that carry statusClass, filling them with the brush at brushKey.
    /// For example ("online", "Lk.SuccessBrush") colours a dot whose IsOnline binding has added the
    /// online class.
    /// </summary>
    private static Style StatusDotStyle(string statusClass, string brushKey)
    {
        return new Style(x => x.OfType<Ellipse>().Class(statusClass))
        {
            Setters = { new Setter(Shape.FillProperty, new DynamicResourceExtension(brushKey)) }
        };
    }

    /// <summary>
    /// Builds one presence group from three binding paths: visibility, header text and item list.
    /// The ItemsControl has no template of its own, so its rows come from the FriendItem template
    /// registered on the view.
    /// </summary>
    private static StackPanel CreateFriendSection(string visiblePath, string headerPath, string itemsPath)
    {
        var section = new StackPanel { Spacing = 4 };
        section.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));

        var header = new TextBlock { Margin = new Thickness(0, 0, 0, 4) };
        header.Bind(TextBlock.TextProperty, new Binding(headerPath));
        header.Classes.Add("overline");
        section.Children.Add(header);

        var list = new ItemsControl();
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        section.Children.Add(list);

        return section;
    }

    /// <summary>
    /// Looks up the geometry once in the application resources. If Application.Current is null, the
    /// null-conditional call yields null and the comparison with true is false, so the icon keeps
    /// its size but gets no Data; the same happens when the key is missing.
    /// </summary>
    private static Icon CreateIcon(string dataKey, double size)
    {
        var icon = new Icon { Size = size };
        if (Application.Current?.TryFindResource(dataKey, out var data) == true)
        {
            icon.SetValue(Icon.DataProperty, data);
        }
        return icon;
    }

    /// <summary>
    /// Binds to an observable of the resource key, resolved from the target's place in the tree, so
    /// the property updates when that resource changes.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }

    /// <summary>
    /// ProvideValue is called with no service provider. When the extension returns a binding the
    /// property stays bound; any other result is set once as a local value.
    /// </summary>
    private static void SetTranslation(AvaloniaObject target, AvaloniaProperty property, TrExtension translation)
    {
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

    /// <summary>
    /// Builds one friend row per call. Every binding is relative to the row's DataContext, so
    /// the item must expose Initial, AvatarUrl, Name, Activity, the four presence
    /// flags and Remove and Block.
    /// </summary>
    private static Control CreateFriendRow()
    {
        // A transparent background, rather than none, makes the empty parts of the grid
        // hit-testable, so the pointerover style applies across the whole row and not only over
        // its children.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 0, 0, 2),
            Background = Brushes.Transparent
        };
        row.Classes.Add("friendRow");

        // Avatar with presence indicator
        var avatarHost = new Panel
        {
            Width = 38,
            Height = 38
        };
        row.Children.Add(avatarHost);

        var avatar = new PersonAvatar();
        avatarHost.Children.Add(avatar);
        avatar.Bind(PersonAvatar.BackgroundProperty, avatar.GetResourceObservable("Lk.SurfaceHoverBrush"));
        avatar.Bind(PersonAvatar.InitialProperty, new Binding("Initial"));
        avatar.Bind(PersonAvatar.PictureUrlProperty, new Binding("AvatarUrl"));

        // The negative right and bottom margins push the dot one unit past the avatar's corner;
        // the stroke set below rings it in the surface brush.
        var presenceDot = new Ellipse
        {
            Width = 12,
            Height = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, -1, -1)
        };
        avatarHost.Children.Add(presenceDot);
        presenceDot.Bind(Shape.StrokeProperty, presenceDot.GetResourceObservable("Lk.SurfaceBrush"));
        presenceDot.StrokeThickness = 2.5;
        // Each presence flag toggles its own class, and the matching StatusDotStyle on the view
        // supplies the fill. When no flag is true the dot carries no status class and gets no fill
        // from those styles.
        presenceDot.BindClass("inGame", new Binding("IsInGame"), null);
        presenceDot.BindClass("online", new Binding("IsOnline"), null);
        presenceDot.BindClass("away", new Binding("IsAway"), null);
        presenceDot.BindClass("offline", new Binding("IsOffline"), null);

        // Name and status
        var textStack = new StackPanel
        {
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 1
        };
        Grid.SetColumn(textStack, 1);
        row.Children.Add(textStack);

        var nameText = new TextBlock();
        textStack.Children.Add(nameText);
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.FontSize = 14;
        nameText.FontWeight = FontWeight.SemiBold;

        var statusText = new TextBlock();
        textStack.Children.Add(statusText);
        statusText.Bind(TextBlock.TextProperty, new Binding("Activity"));
        statusText.FontSize = 12;
        statusText.TextTrimming = TextTrimming.CharacterEllipsis;
        statusText.Bind(TextBlock.ForegroundProperty, statusText.GetResourceObservable("Lk.TextFaintBrush"));
        // The status line gets the accent class only while the friend is in game.
        statusText.BindClass("accent", new Binding("IsInGame"), null);

        // Row actions
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2
        };
        Grid.SetColumn(actions, 2);
        actions.Classes.Add("rowActions");
        actions.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(actions);

        // Command paths resolve against the row's FriendItem, so Remove and Block act on this
        // friend only.
        actions.Children.Add(CreateActionButton("Remove", "friends.remove", "Icon.Trash"));
        actions.Children.Add(CreateActionButton("Block", "friends.block", "Icon.Block"));

        return row;

        // Local helper that builds one small icon button from a command path, tooltip key and icon
        // key.
        Button CreateActionButton(string commandPath, string tipKey, string iconKey)
        {
            var button = new Button();
            button.Classes.Add("icon");
            button.Classes.Add("small");
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            // The tooltip and icon are resolved once, when the row is built. They are not live
            // bindings.
            SetTranslation(button, ToolTip.TipProperty, new TrExtension(tipKey));

            var icon = new Icon();
            button.Content = icon;
            // FindResource is used here; when Application.Current is null, Data is set to null.
            icon.SetValue(Icon.DataProperty, Application.Current?.FindResource(iconKey));
            icon.Size = 14;

            return button;
        }
    }

    /// <summary>Wrapped caption line shown above a list.</summary>
    internal static Control BuildCaption()
    {
        var caption = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 4),
        };
        // Binds Message on whatever data context the caption receives.
        caption.Bind(TextBlock.TextProperty, new Binding("Message"));
        caption.Classes.Add("caption");
        return caption;
    }

    /// <summary>Card for one suggested person with add and dismiss buttons.</summary>
    internal static Control BuildSuggestionCard()
    {
        var card = new Border
        {
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 6),
        };
        card.Classes.Add("inset");

        // ColumnSpacing 10 separates avatar, texts and buttons without margins on each child.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10,
        };
        card.Child = grid;

        var avatar = new PersonAvatar
        {
            Width = 36,
            Height = 36,
            VerticalAlignment = VerticalAlignment.Center,
        };
        avatar.Bind(PersonAvatar.BackgroundProperty, avatar.GetResourceObservable("Lk.AccentSoftBrush"));
        avatar.Bind(PersonAvatar.InitialProperty, new Binding("Initial"));
        avatar.Bind(PersonAvatar.PictureUrlProperty, new Binding("AvatarUrl"));
        grid.Children.Add(avatar);

        var texts = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
        };
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);

        var name = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        texts.Children.Add(name);

        var subtitle = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // The second line shows the suggestion's Source, trimmed with an ellipsis when too long.
        subtitle.Bind(TextBlock.TextProperty, new Binding("Source"));
        subtitle.Classes.Add("caption");
        texts.Children.Add(subtitle);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        var add = new Button();
        add.Classes.Add("accentSmall");
        // Add and Dismiss are commands on the SuggestionItem itself, so each card acts on its own
        // suggestion.
        add.Bind(Button.CommandProperty, new Binding("Add"));
        SetTranslation(add, ToolTip.TipProperty, new TrExtension("friends.addSuggested"));
        var plus = new Icon { Size = 14 };
        plus.SetValue(Icon.DataProperty, Application.Current?.FindResource("Icon.Plus"));
        add.Content = plus;
        actions.Children.Add(add);

        var dismiss = new Button();
        dismiss.Classes.Add("icon");
        dismiss.Classes.Add("small");
        dismiss.Bind(Button.CommandProperty, new Binding("Dismiss"));
        SetTranslation(dismiss, ToolTip.TipProperty, new TrExtension("friends.dismiss"));
        var close = new Icon { Size = 13 };
        close.SetValue(Icon.DataProperty, Application.Current?.FindResource("Icon.Close"));
        dismiss.Content = close;
        actions.Children.Add(dismiss);

        return card;
    }

    /// <summary>
    /// Row for a pending invite: avatar with a presence dot, the person's
    /// activity, and Join / Decline buttons bound to the row's data context.
    /// </summary>
    private static Control BuildInviteRow()
    {
        var row = new Border
        {
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 6),
        };
        row.Classes.Add("inset");

        // Two-by-two grid: avatar and activity on the first row, buttons on the second row under
        // the activity and right-aligned; column 0 of the second row stays empty.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };
        row.Child = grid;

        var avatarHost = new Panel { Width = 34, Height = 34 };
        grid.Children.Add(avatarHost);

        var avatar = new PersonAvatar
        {
            Width = 34,
            Height = 34,
            VerticalAlignment = VerticalAlignment.Center,
        };
        avatarHost.Children.Add(avatar);
        avatar.Bind(PersonAvatar.BackgroundProperty, avatar.GetResourceObservable("Lk.AccentSoftBrush"));
        avatar.Bind(PersonAvatar.InitialProperty, new Binding("Initial"));
        avatar.Bind(PersonAvatar.PictureUrlProperty, new Binding("AvatarUrl"));

        // Presence dot in the avatar's bottom-right corner.
        var presenceDot = new Ellipse
        {
            Width = 12,
            Height = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            StrokeThickness = 3,
        };
        avatarHost.Children.Add(presenceDot);
        presenceDot.Bind(Shape.StrokeProperty, presenceDot.GetResourceObservable("Lk.SurfaceRaisedBrush"));
        // Unlike the friend row, this dot hides entirely while HasPresence is false.
        presenceDot.Bind(Visual.IsVisibleProperty, new Binding("HasPresence"));
        presenceDot.BindClass("inGame", new Binding("IsInGame"), null);
        presenceDot.BindClass("online", new Binding("IsOnline"), null);
        presenceDot.BindClass("away", new Binding("IsAway"), null);
        presenceDot.BindClass("offline", new Binding("IsOffline"), null);

        // No binding is set here; the activity view inherits the invite item as its data context.
        var activity = new PersonActivityView
        {
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(activity, 1);
        grid.Children.Add(activity);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0),
        };
        Grid.SetColumn(actions, 1);
        Grid.SetRow(actions, 1);
        grid.Children.Add(actions);

        var joinButton = new Button
        {
            MinHeight = 32,
            Padding = new Thickness(12, 0, 12, 0),
        };
        joinButton.Classes.Add("accentPill");
        joinButton.Bind(Button.CommandProperty, new Binding("Join"));
        actions.Children.Add(joinButton);

        var joinLabel = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
        };
        // The translated text goes through SetMarkupValue with the already provided value, so it
        // follows the same bind-or-set rule as SetTranslation.
        SetMarkupValue(joinLabel, TextBlock.TextProperty,
            new TrExtension("invite.join").ProvideValue(null!));
        // Foreground is taken from the nearest ancestor Button, so the label follows whatever
        // foreground the button's styles give it rather than the default text brush.
        joinLabel.Bind(TextBlock.ForegroundProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) },
        });
        joinButton.Content = joinLabel;

        var declineButton = new Button();
        declineButton.Classes.Add("icon");
        declineButton.Classes.Add("small");
        // Join and Decline resolve against the InviteItem, so each row answers its own invite.
        declineButton.Bind(Button.CommandProperty, new Binding("Decline"));
        SetMarkupValue(declineButton, ToolTip.TipProperty,
            new TrExtension("friends.decline").ProvideValue(null!));
        actions.Children.Add(declineButton);

        // The icon's geometry is looked up once; it won't follow later resource changes the
        // way the dynamic brushes do.
        var closeIcon = new Icon { Size = 14 };
        SetMarkupValue(closeIcon, Icon.DataProperty,
            Application.Current?.FindResource("Icon.Close"));
        declineButton.Content = closeIcon;

        return row;
    }

    /// <summary>Applies a markup-extension result: bindings are bound, plain values set.</summary>
    private static void SetMarkupValue(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        // The value may be null, as FindResource yields with no current application; that null is
        // then set as a plain value.
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// Builds one friend-request row; the Tr and resource lookups below resolve once, when it
    /// is built.
    /// </summary>
    private static Control BuildRequestRow()
    {
        // MinHeight 64 keeps a request row from collapsing when its activity view is short.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            MinHeight = 64,
            Margin = new Thickness(0, 0, 0, 8),
        };

        var avatar = new PersonAvatar
        {
            Width = 38,
            Height = 38,
        };
        grid.Children.Add(avatar);
        avatar.Bind(PersonAvatar.BackgroundProperty, avatar.GetResourceObservable("Lk.AccentSoftBrush"));
        avatar.Bind(PersonAvatar.InitialProperty, new Binding("Initial"));
        avatar.Bind(PersonAvatar.PictureUrlProperty, new Binding("AvatarUrl"));

        var infoPanel = new StackPanel
        {
            Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(infoPanel, 1);
        grid.Children.Add(infoPanel);
        // The activity view gets no binding and inherits the request item as its data context.
        infoPanel.Children.Add(new PersonActivityView());

        var actionsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(actionsPanel, 2);
        grid.Children.Add(actionsPanel);
        // The whole accept/decline pair hides together; only incoming requests can be answered.
        actionsPanel.Bind(Visual.IsVisibleProperty, new Binding("Incoming"));

        var acceptButton = new Button();
        acceptButton.Classes.Add("accentSmall");
        actionsPanel.Children.Add(acceptButton);
        // Accept and Decline are commands on the RequestItem, so each row answers its own request.
        acceptButton.Bind(Button.CommandProperty, new Binding("Accept"));
        SetTranslation(acceptButton, ToolTip.TipProperty, new TrExtension("friends.accept"));
        var acceptIcon = new Icon
        {
            Size = 15,
            Thickness = 2.2,
        };
        // Icon geometry is looked up in the application resources when the row is built.
        acceptIcon.SetValue(Icon.DataProperty, Application.Current?.FindResource("Icon.Check"));
        acceptButton.Content = acceptIcon;

        var declineButton = new Button();
        declineButton.Classes.Add("icon");
        declineButton.Classes.Add("small");
        actionsPanel.Children.Add(declineButton);
        declineButton.Bind(Button.CommandProperty, new Binding("Decline"));
        SetTranslation(declineButton, ToolTip.TipProperty, new TrExtension("friends.decline"));
        var declineIcon = new Icon
        {
            Size = 14,
        };
        // The decline icon uses the same close geometry as the invite row's decline button.
        declineIcon.SetValue(Icon.DataProperty, Application.Current?.FindResource("Icon.Close"));
        declineButton.Content = declineIcon;

        return grid;
    }

    /// <summary>One linked-account line above the suggestions: provider name and its state.</summary>
    private static Control CreateProviderStatusRow()
    {
        // The name and its state sit side by side; only the state is trimmed with an ellipsis, so
        // a long state never hides the provider name.
        var name = new TextBlock { FontSize = 12.5, FontWeight = FontWeight.SemiBold };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        var label = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Classes.Add("caption");
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 4), Children = { name, label } };
    }

    /// <summary>One provider in the no-suggestions card: name on the left, its state on the right.</summary>
    private static Control CreateEmptyProviderStatusRow()
    {
        // The name fills the star column and the state sits in the Auto column at the right;
        // MinHeight 28 keeps lines even when the texts are short.
        var name = new TextBlock { FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(label, 1);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Classes.Add("caption");
        return new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), MinHeight = 28, Children = { name, label } };
    }
}
