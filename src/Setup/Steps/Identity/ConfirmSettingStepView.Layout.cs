/*
 * Builds the confirm-setting step's visual tree entirely in code. BuildLayout adds three local
 * styles, then stacks four state views (loading, loaded, offline and signed-out) in one Panel cell
 * inside a ScrollViewer, and gives the view a name scope. Every state and most sub-parts show or
 * hide through IsVisible bindings to boolean paths on the data context, and buttons bind their
 * commands by path, so all behaviour lives in that bound object. Text comes from SetLocalized,
 * which binds or sets a localized value per key, and colours come from dynamic resources through
 * BindResource. The loading state copies the loaded card's grid shape with skeleton blocks, so the
 * layout keeps its outline while data arrives.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Material.Icons;
using Material.Icons.Avalonia;

using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Setup;

namespace ZalvoVo.Desktop.Setup.Steps.Identity;

/// <summary>
/// Confirm-setting step: shows the signed-in account, the organisation and the site it resolves to,
/// with loading, incomplete, offline and signed-out states and a path to support or a different account.
/// </summary>
public partial class ConfirmSettingStepView : UserControl
{
    /// <summary>
    /// Each icon kind is named once here. WarningIcon, EmailIcon and SwitchAccountIcon are each
    /// used by more than one builder, so changing one of these constants changes every place that
    /// shows it.
    /// </summary>
    private const MaterialIconKind WarningIcon = MaterialIconKind.AlertCircleOutline;
    private const MaterialIconKind SiteIcon = MaterialIconKind.MapMarkerOutline;
    private const MaterialIconKind AdminOnlyIcon = MaterialIconKind.ShieldAccountOutline;
    private const MaterialIconKind WrongAccountIcon = MaterialIconKind.HelpCircleOutline;
    private const MaterialIconKind EmailIcon = MaterialIconKind.EmailOutline;
    private const MaterialIconKind SwitchAccountIcon = MaterialIconKind.AccountSwitchOutline;
    private const MaterialIconKind ContinueIcon = MaterialIconKind.CheckCircleOutline;
    private const MaterialIconKind OfflineIcon = MaterialIconKind.WifiOff;

    /// <summary>
    /// Builds the whole tree for the given view. Order matters for the name scope: BuildLoadedState
    /// registers WrongHelp into nameScope while the states are built, and the scope is attached to
    /// the view and completed only after every builder has run.
    /// </summary>
    private static void BuildLayout(IServiceProvider services, ConfirmSettingStepView view)
    {
        // One scope serves the whole view. It is passed down only to the builders that register
        // names.
        var nameScope = new NameScope();

        // Targets a Grid that is the direct child of any UserControl inside a ContentControl of
        // class signin-host. It gives that Grid a brush whose alpha byte is zero, so the hosted
        // view's root grid paints no visible background over this view.
        view.Styles.Add(new Style(x => x.OfType<ContentControl>().Class("signin-host").Descendant().OfType<UserControl>().Child().OfType<Grid>())
        {
            Setters = { new Setter(Panel.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)) },
        });
        // Skeleton blocks take their fill from the Canvas3Brush resource and keep following it if
        // that resource changes. They align left and are centred vertically within their slot.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("skeleton"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Canvas3Brush")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });
        // Shared by the organisation badge and by the site and not-set status badges. It gives a
        // 52 by 52 square with corner radius 26, half the side, so each badge draws as a circle.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("badge"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 52d),
                new Setter(Layoutable.HeightProperty, 52d),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(26)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("EdgeBrush")),
            },
        });

        // A Panel draws every child in the same cell, so the IsVisible bindings alone keep the
        // four states apart. At most one of IsLoading, HasIdentity, IsOffline and IsSignedOut should
        // be true at a time.
        var root = new Panel { Margin = new Thickness(0, 8, 14, 24) };
        // Children draw in the order they are added, so if two states were visible at once, a
        // later one would paint over an earlier one.
        root.Children.Add(BuildLoadingState(services));
        root.Children.Add(BuildLoadedState(services, nameScope));
        root.Children.Add(BuildOfflineState(services));
        root.Children.Add(BuildSignedOutState(services));
        // The ScrollViewer lets a state that is taller than the available space scroll instead of
        // being clipped.
        view.Content = new ScrollViewer { Content = root };

        // The scope already holds WrongHelp at this point, because every builder has run before it
        // is set on the view and completed.
        NameScope.SetNameScope(view, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Placeholder shown while IsLoading is true. It holds the real title, an indeterminate
    /// progress bar with the loading text, and a card whose grid has the same rows and columns as
    /// BuildSummaryCard, filled with skeleton blocks.
    /// </summary>
    private static StackPanel BuildLoadingState(IServiceProvider services)
    {
        var state = new StackPanel { Spacing = 18, MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Stretch };
        state.Bind(Visual.IsVisibleProperty, new Binding("IsLoading"));

        var loadingText = Localized(services, "setup-identity.confirm.loading", "body", "muted");
        loadingText.VerticalAlignment = VerticalAlignment.Center;
        // The title uses the same key as the complete header of the loaded state, so the heading
        // text stays the same when loading ends in a ready setup. The bar sets MinWidth 80 as well
        // as Width 80, because Avalonia clamps Width to MinWidth and a larger minimum from a style
        // would otherwise widen it.
        state.Children.Add(new StackPanel
        {
            Spacing = 6,
            Children =
            {
                Localized(services, "setup-identity.confirm.title", "h2"),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        new ProgressBar { IsIndeterminate = true, Width = 80, MinWidth = 80, VerticalAlignment = VerticalAlignment.Center },
                        loadingText,
                    },
                },
            },
        });

        // The avatar placeholder is 48 by 48 with corner radius 24, half its side, so it draws as
        // a circle. The local radius overrides the skeleton style's radius of 6.
        var accountAvatar = Skeleton(48, 48);
        accountAvatar.CornerRadius = new CornerRadius(24);
        var accountLines = new StackPanel
        {
            Margin = new Thickness(14, 0, 0, 0),
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { Skeleton(180, 14), Skeleton(120, 10) },
        };
        // Column 1 of the IconRow grid (Auto,*), to the right of the avatar in column 0.
        Grid.SetColumn(accountLines, 1);
        var accountRow = IconRow();
        accountRow.Children.Add(accountAvatar);
        accountRow.Children.Add(accountLines);

        var accountSection = new StackPanel
        {
            Margin = new Thickness(22, 20, 22, 20),
            Spacing = 14,
            Children = { Skeleton(44, 10), accountRow },
        };
        // Row 0 of the card grid, above RowDivider in row 1 and the detail columns in row 2,
        // matching the shape of the summary card.
        Grid.SetRow(accountSection, 0);

        // The two star columns, 0 and 2, split the width evenly around the one-pixel ColumnDivider
        // in the Auto column 1.
        var details = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*") };
        Grid.SetRow(details, 2);
        // The heading and name widths differ per column, and indices 0 and 2 place the columns on
        // either side of the divider.
        details.Children.Add(SkeletonColumn(0, 96, 160));
        details.Children.Add(ColumnDivider());
        details.Children.Add(SkeletonColumn(2, 40, 140));

        state.Children.Add(Card(new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            Children = { accountSection, RowDivider(), details },
        }));
        return state;
    }

    /// <summary>
    /// Builds one detail-column placeholder at grid column index. It holds a heading bar of
    /// headingWidth by 10, then an IconRow with a 52-wide circular badge and a name bar of
    /// nameWidth by 14. This mirrors the organisation and site columns.
    /// </summary>
    private static StackPanel SkeletonColumn(int index, double headingWidth, double nameWidth)
    {
        var column = DetailColumn(index);
        column.Children.Add(Skeleton(headingWidth, 10));

        // Radius 26 on a 52 square gives the same circle as the badge style, which does not apply
        // here because this border has the skeleton class, not badge.
        var badge = Skeleton(52, 52);
        badge.CornerRadius = new CornerRadius(26);
        var name = Skeleton(nameWidth, 14);
        name.Margin = new Thickness(14, 0, 0, 0);
        Grid.SetColumn(name, 1);

        var row = IconRow();
        row.Children.Add(badge);
        row.Children.Add(name);
        column.Children.Add(row);
        return column;
    }

    /// <summary>
    /// Shown while HasIdentity is true. Its children stack in order: the two headers, the summary
    /// card shared by both cases, and the two footers. nameScope is passed on only to the complete
    /// footer, which registers the WrongHelp banner.
    /// </summary>
    private static StackPanel BuildLoadedState(IServiceProvider services, INameScope nameScope)
    {
        var state = new StackPanel { Spacing = 18, MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Stretch };
        state.Bind(Visual.IsVisibleProperty, new Binding("HasIdentity"));

        var completeHeader = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                Localized(services, "setup-identity.confirm.title", "h2"),
                Localized(services, "setup-identity.confirm.subtitle", "body", "muted"),
            },
        };
        // IsReady and IsIncomplete choose the header and footer inside the loaded state. Only
        // one of them should be true while HasIdentity is.
        completeHeader.Bind(Visual.IsVisibleProperty, new Binding("IsReady"));
        state.Children.Add(completeHeader);

        var incompleteHeader = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                Localized(services, "setup-identity.confirm.incomplete_title", "h2"),
                Localized(services, "setup-identity.confirm.incomplete_body", "body", "muted"),
            },
        };
        incompleteHeader.Bind(Visual.IsVisibleProperty, new Binding("IsIncomplete"));
        state.Children.Add(incompleteHeader);

        // The summary card has no visibility binding of its own, so it shows in both the complete
        // and the incomplete case.
        state.Children.Add(BuildSummaryCard(services));
        state.Children.Add(BuildCompleteFooter(services, nameScope));
        state.Children.Add(BuildIncompleteFooter(services));
        return state;
    }

    /// <summary>
    /// Builds a card with the account in row 0, a RowDivider in row 1, and the organisation and
    /// site columns on either side of a ColumnDivider in row 2. The loading skeleton copies this
    /// grid shape.
    /// </summary>
    private static Border BuildSummaryCard(IServiceProvider services)
    {
        var account = new ContentControl();
        // The Account object becomes the content of this control, so how it is drawn depends on
        // the data template that matches its type.
        account.Bind(ContentControl.ContentProperty, new Binding("Account"));
        var accountSection = new StackPanel
        {
            Margin = new Thickness(22, 20, 22, 20),
            Spacing = 14,
            Children =
            {
                Localized(services, "setup-identity.confirm.you", "section"),
                account,
            },
        };
        Grid.SetRow(accountSection, 0);

        var details = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*") };
        Grid.SetRow(details, 2);
        details.Children.Add(BuildOrganisationColumn(services));
        details.Children.Add(ColumnDivider());
        details.Children.Add(BuildSiteColumn(services));

        return Card(new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            Children = { accountSection, RowDivider(), details },
        });
    }

    /// <summary>
    /// Organisation column at grid column 0. It holds the section heading, then either the found
    /// row with brand badge and name, or the not-set row, depending on HasBrand.
    /// </summary>
    private static StackPanel BuildOrganisationColumn(IServiceProvider services)
    {
        var column = DetailColumn(0);
        column.Children.Add(Localized(services, "setup-identity.confirm.organisation", "section"));

        // The logo and the initials share one Panel cell. HasLogo and ShowInitial decide which
        // one shows, so both can show, overlapping, or neither.
        var logo = new Image { Width = 32, Height = 32, Stretch = Stretch.Uniform };
        // The fallback values cover a missing Brand: nothing is drawn, and the found row is
        // hidden anyway while HasBrand is false.
        logo.Bind(Image.SourceProperty, new Binding("Brand.Logo") { FallbackValue = null });
        logo.Bind(Visual.IsVisibleProperty, new Binding("Brand.HasLogo") { FallbackValue = false });

        var initials = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 22,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        initials.Bind(TextBlock.TextProperty, new Binding("Brand.Initial") { FallbackValue = "" });
        initials.Bind(Visual.IsVisibleProperty, new Binding("Brand.ShowInitial") { FallbackValue = false });
        initials.Bind(TextBlock.ForegroundProperty, new Binding("Brand.Ink") { FallbackValue = null });
        // HeadingFont is looked up as a dynamic resource, so the initials follow that font if the
        // resource changes.
        BindResource(initials, TextBlock.FontFamilyProperty, "HeadingFont");

        // ClipToBounds keeps the 32-pixel logo and the initials inside the badge. The badge class
        // sizes it to a 52-pixel circle with a 1-pixel EdgeBrush border, and its fill comes from
        // Brand.Swatch.
        var badge = new Border { ClipToBounds = true, Child = new Panel { Children = { logo, initials } } };
        badge.Classes.Add("badge");
        badge.Bind(Border.BackgroundProperty, new Binding("Brand.Swatch") { FallbackValue = null });

        var name = new TextBlock
        {
            FontSize = 19,
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        name.Classes.Add("h3");
        // Column 1 of the found IconRow, to the right of the badge. The left margin of 14 matches
        // the gap used by the site text and the skeleton lines.
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Brand.Name") { FallbackValue = "" });

        var found = IconRow();
        // This row and the NotSetRow below bind to HasBrand and its negation, so exactly
        // one of them shows.
        found.Bind(Visual.IsVisibleProperty, new Binding("HasBrand"));
        found.Children.Add(badge);
        found.Children.Add(name);
        column.Children.Add(found);

        // NotSetRow uses this string as a binding path. The leading ! is Avalonia's negation
        // operator, so the bound object needs no separate "no brand" property.
        column.Children.Add(NotSetRow(services, "!HasBrand", "setup-identity.confirm.not_set_brand"));
        return column;
    }

    /// <summary>
    /// Site column at grid column 2. It holds the section heading, then either the found row (a
    /// teal status badge with the site name and an optional address) or the not-set row.
    /// </summary>
    private static StackPanel BuildSiteColumn(IServiceProvider services)
    {
        var column = DetailColumn(2);
        column.Children.Add(Localized(services, "setup-identity.confirm.site", "section"));

        var name = new TextBlock { FontSize = 19 };
        name.Classes.Add("h3");
        name.Bind(TextBlock.TextProperty, new Binding("Site.Name") { FallbackValue = "" });

        var address = new TextBlock();
        address.Classes.AddRange(new[] { "body", "muted" });
        address.Bind(TextBlock.TextProperty, new Binding("Site.Address") { FallbackValue = "" });
        // The address line collapses unless Site.HasAddress is true. The name is then left alone,
        // centred vertically beside the badge, because the text stack is centred.
        address.Bind(Visual.IsVisibleProperty, new Binding("Site.HasAddress") { FallbackValue = false });

        var text = new StackPanel
        {
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
            Children = { name, address },
        };
        Grid.SetColumn(text, 1);

        var found = IconRow();
        // HasSite and the !HasSite path given to NotSetRow below are complements, so exactly one
        // of the two rows shows for any value.
        found.Bind(Visual.IsVisibleProperty, new Binding("HasSite"));
        // A teal tint fill, teal border and bright teal map-marker icon, all dynamic resources,
        // mark a resolved site.
        found.Children.Add(StatusBadge("TealTintBrush", "TealBrush", SiteIcon, "TealBrightBrush"));
        found.Children.Add(text);
        column.Children.Add(found);

        column.Children.Add(NotSetRow(services, "!HasSite", "setup-identity.confirm.not_set_site"));
        return column;
    }

    /// <summary>
    /// Footer for a complete setup. "Not right?" toggles the wrong-account help, and the help
    /// banner and the continue hint bind to ShowWrongHelp and its negation, so one always
    /// replaces the other.
    /// </summary>
    private static StackPanel BuildCompleteFooter(IServiceProvider services, INameScope nameScope)
    {
        // The whole footer shows only while IsReady is true.
        var footer = new StackPanel { Spacing = 14 };
        footer.Bind(Visual.IsVisibleProperty, new Binding("IsReady"));

        var adminIcon = new MaterialIcon
        {
            Kind = AdminOnlyIcon,
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        // FaintBrush is bound as a dynamic resource, so the icon follows the resource if it
        // changes.
        BindResource(adminIcon, TemplatedControl.ForegroundProperty, "FaintBrush");

        var adminText = Localized(services, "setup-identity.confirm.admin_only", "caption");
        adminText.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(adminText, 1);

        // The link button sits in the Auto column 2, right of the star column that holds the admin
        // caption. A long caption takes the free width while the button stays at the right edge.
        // The admin icon has no column set, so it lands in column 0.
        var notRight = CommandButton("link", "ToggleWrongHelpCommand", new Thickness(16, 0, 0, 0));
        notRight.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(notRight, 2);
        // The label is set through SetLocalized, so it is bound when the localization yields a
        // binding and set once otherwise.
        SetLocalized(services, notRight, ContentControl.ContentProperty, "setup-identity.confirm.not_right");

        footer.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Children = { adminIcon, adminText, notRight },
        });

        var wrongIcon = new MaterialIcon
        {
            Kind = WrongAccountIcon,
            Width = 22,
            Height = 22,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 12, 0),
        };
        BindResource(wrongIcon, TemplatedControl.ForegroundProperty, "WarnBrush");

        var wrongTitle = Localized(services, "setup-identity.confirm.wrong_title", "body");
        wrongTitle.FontWeight = FontWeight.SemiBold;

        // The bottom margin of 6 keeps space between rows if the WrapPanel wraps the two buttons.
        // The tooltip shows the localized text for setup-identity.support.address.
        var emailButton = CommandButton("secondary", "ContactSupportCommand", new Thickness(0, 0, 10, 6));
        SetLocalized(services, emailButton, ToolTip.TipProperty, "setup-identity.support.address");
        // ButtonContent supplies an icon with a label, and the label follows the button's
        // Foreground.
        emailButton.Content = ButtonContent(services, EmailIcon, "setup-identity.common.email_support");

        var switchButton = CommandButton("secondary", "UseDifferentAccountCommand", new Thickness(0, 0, 10, 6));
        switchButton.Content = ButtonContent(services, SwitchAccountIcon, "setup-identity.common.use_different_account");

        var wrongText = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                wrongTitle,
                Localized(services, "setup-identity.confirm.wrong_body", "body", "muted"),
                new WrapPanel { Margin = new Thickness(0, 8, 0, 0), Children = { emailButton, switchButton } },
            },
        };
        Grid.SetColumn(wrongText, 1);

        // The banner carries the name WrongHelp both as its Name and through nameScope.Register,
        // so it can be found by name in the view's scope once BuildLayout attaches and completes
        // that scope.
        var wrongHelp = new Border
        {
            Name = "WrongHelp",
            Padding = new Thickness(18, 16, 18, 16),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children = { wrongIcon, wrongText },
            },
        };
        nameScope.Register("WrongHelp", wrongHelp);
        wrongHelp.Classes.AddRange(new[] { "banner", "warn" });
        wrongHelp.Bind(Visual.IsVisibleProperty, new Binding("ShowWrongHelp"));
        footer.Children.Add(wrongHelp);

        var continueIcon = new MaterialIcon
        {
            Kind = ContinueIcon,
            Width = 18,
            Height = 18,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // TealBrightBrush is the same resource the site badge icon uses.
        BindResource(continueIcon, TemplatedControl.ForegroundProperty, "TealBrightBrush");

        var continueText = Localized(services, "setup-identity.confirm.continue_hint", "body");
        continueText.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(continueText, 1);

        var continueHint = new Border
        {
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children = { continueIcon, continueText },
            },
        };
        continueHint.Classes.Add("banner");
        continueHint.Bind(Visual.IsVisibleProperty, new Binding("!ShowWrongHelp"));
        footer.Children.Add(continueHint);

        return footer;
    }

    /// <summary>
    /// Footer for an incomplete setup, shown while IsIncomplete is true. It holds a warning banner
    /// with the hint, then a WrapPanel with retry, switch-account and contact-support buttons and a
    /// checking caption.
    /// </summary>
    private static StackPanel BuildIncompleteFooter(IServiceProvider services)
    {
        var footer = new StackPanel { Spacing = 14 };
        footer.Bind(Visual.IsVisibleProperty, new Binding("IsIncomplete"));

        var hintIcon = new MaterialIcon
        {
            Kind = WarningIcon,
            Width = 18,
            Height = 18,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // WarnBrush is shared with the banner's warn class and the not-set rows.
        BindResource(hintIcon, TemplatedControl.ForegroundProperty, "WarnBrush");

        var hintText = Localized(services, "setup-identity.confirm.incomplete_hint", "body");
        Grid.SetColumn(hintText, 1);

        var hint = new Border
        {
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children = { hintIcon, hintText },
            },
        };
        hint.Classes.AddRange(new[] { "banner", "warn" });
        footer.Children.Add(hint);

        // All three buttons share the margin 0,0,10,8, so they keep a gap of 10 between them and 8
        // below each row when the panel wraps.
        var retryButton = CommandButton("primary", "TryAgainCommand", new Thickness(0, 0, 10, 8));
        SetLocalized(services, retryButton, ContentControl.ContentProperty, "common.retry");

        var switchButton = CommandButton("secondary", "UseDifferentAccountCommand", new Thickness(0, 0, 10, 8));
        switchButton.Content = ButtonContent(services, SwitchAccountIcon, "setup-identity.common.use_different_account");

        // ContactSupportCommand is the same command the complete footer's email button binds. Only
        // the ghost class and the label key differ.
        var contactButton = CommandButton("ghost", "ContactSupportCommand", new Thickness(0, 0, 10, 8));
        SetLocalized(services, contactButton, ToolTip.TipProperty, "setup-identity.support.address");
        contactButton.Content = ButtonContent(services, EmailIcon, "setup-identity.common.contact_support");

        // The caption's bottom margin of 8 matches the buttons' bottom margin, so on a shared row
        // it centres against the buttons themselves. It shows only while IsBusy is true.
        var checking = Localized(services, "setup-identity.common.checking", "caption");
        checking.VerticalAlignment = VerticalAlignment.Center;
        checking.Margin = new Thickness(4, 0, 0, 8);
        checking.Bind(Visual.IsVisibleProperty, new Binding("IsBusy"));

        footer.Children.Add(new WrapPanel { Children = { retryButton, switchButton, contactButton, checking } });
        return footer;
    }

    /// <summary>
    /// Offline state, shown while IsOffline is true. It is a centred card at most 520 wide, 40
    /// below the top, holding a wifi-off icon, a title, a body and the retry and switch-account
    /// buttons.
    /// </summary>
    private static Border BuildOfflineState(IServiceProvider services)
    {
        var icon = new MaterialIcon
        {
            Kind = OfflineIcon,
            Width = 32,
            Height = 32,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        BindResource(icon, TemplatedControl.ForegroundProperty, "WarnBrush");

        var retryButton = CommandButton("primary", "TryAgainCommand", new Thickness(0, 0, 10, 8));
        SetLocalized(services, retryButton, ContentControl.ContentProperty, "common.retry");

        var switchButton = CommandButton("secondary", "UseDifferentAccountCommand", new Thickness(0, 0, 10, 8));
        // Unlike the footers, this switch button gets a plain localized label with no icon, set on
        // Content through SetLocalized.
        SetLocalized(services, switchButton, ContentControl.ContentProperty, "setup-identity.common.use_different_account");

        var card = new Border
        {
            Padding = new Thickness(28),
            MaxWidth = 520,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 40, 0, 0),
            Child = new StackPanel
            {
                Spacing = 14,
                Children =
                {
                    icon,
                    Localized(services, "setup-identity.confirm.offline_title", "h2"),
                    Localized(services, "setup-identity.confirm.offline_body", "body", "muted"),
                    new WrapPanel { Margin = new Thickness(0, 6, 0, 0), Children = { retryButton, switchButton } },
                },
            },
        };
        card.Bind(Visual.IsVisibleProperty, new Binding("IsOffline"));
        // The card class is added here directly rather than through Card, because Card would set
        // the padding to 0 instead of the 28 set above.
        card.Classes.Add("card");
        return card;
    }

    /// <summary>
    /// Signed-out state, fixed at 420 wide and centred, shown while IsSignedOut is true. It holds a
    /// title and body, then a ContentControl whose content is bound to SignIn.
    /// </summary>
    private static StackPanel BuildSignedOutState(IServiceProvider services)
    {
        var state = new StackPanel { Spacing = 18, Width = 420, HorizontalAlignment = HorizontalAlignment.Center };
        state.Bind(Visual.IsVisibleProperty, new Binding("IsSignedOut"));

        state.Children.Add(new StackPanel
        {
            Spacing = 6,
            Children =
            {
                Localized(services, "setup-identity.confirm.signed_out_title", "h2"),
                Localized(services, "setup-identity.confirm.signed_out_body", "body", "muted"),
            },
        });

        var signInHost = new ContentControl();
        // The signin-host class is the anchor for the transparent-background style added in
        // BuildLayout.
        signInHost.Classes.Add("signin-host");
        signInHost.Bind(ContentControl.ContentProperty, new Binding("SignIn"));
        state.Children.Add(signInHost);
        return state;
    }

    /// <summary>
    /// Builds a row for a missing value: a warning status badge in column 0 and, in column 1, a
    /// not-set title in WarnBrush above the caption for captionKey. visibilityPath is used as a
    /// binding path, so callers pass a negated flag such as !HasSite.
    /// </summary>
    private static Grid NotSetRow(IServiceProvider services, string visibilityPath, string captionKey)
    {
        var row = IconRow();
        row.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        row.Children.Add(StatusBadge("WarnTintBrush", "WarnBrush", WarningIcon, "WarnBrush"));

        // Both detail columns share this title key. Only the caption key passed in differs.
        var title = Localized(services, "setup-identity.confirm.not_set", "h3");
        BindResource(title, TextBlock.ForegroundProperty, "WarnBrush");

        var text = new StackPanel
        {
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
            Children = { title, Localized(services, captionKey, "caption") },
        };
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        return row;
    }

    /// <summary>
    /// Builds a badge-class circle whose fill, border and icon colour all come from resource keys,
    /// looked up dynamically. The local BorderBrush binding takes priority over the badge style's
    /// EdgeBrush.
    /// </summary>
    private static Border StatusBadge(string backgroundKey, string borderKey, MaterialIconKind kind, string iconBrushKey)
    {
        var badge = new Border();
        badge.Classes.Add("badge");
        BindResource(badge, Border.BackgroundProperty, backgroundKey);
        BindResource(badge, Border.BorderBrushProperty, borderKey);

        var icon = new MaterialIcon { Kind = kind, Width = 24, Height = 24 };
        BindResource(icon, TemplatedControl.ForegroundProperty, iconBrushKey);
        badge.Child = icon;
        return badge;
    }

    /// <summary>
    /// Puts an icon and a localized label side by side as button content. The label binds its
    /// Foreground to the nearest ancestor Button's Foreground, so it takes the button's colour as
    /// styles change it. The icon gets no binding here.
    /// </summary>
    private static StackPanel ButtonContent(IServiceProvider services, MaterialIconKind kind, string key)
    {
        var label = Localized(services, key);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.Bind(TextBlock.ForegroundProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) },
        });

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { new MaterialIcon { Kind = kind, Width = 18, Height = 18 }, label },
        };
    }

    /// <summary>
    /// Creates a button styled by cssClass whose Command binds to commandPath on the data context.
    /// The caller sets its content.
    /// </summary>
    private static Button CommandButton(string cssClass, string commandPath, Thickness margin)
    {
        var button = new Button { Margin = margin };
        button.Classes.Add(cssClass);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    /// <summary>
    /// Wraps child in a card-class Border with zero padding. The sections inside supply their own
    /// margins, such as 22,20.
    /// </summary>
    private static Border Card(Control child)
    {
        var card = new Border { Padding = new Thickness(0), Child = child };
        card.Classes.Add("card");
        return card;
    }

    /// <summary>
    /// Places a detail column at grid column index. The summary and skeleton grids call it only
    /// with 0 and 2, which leaves column 1 to the divider.
    /// </summary>
    private static StackPanel DetailColumn(int index)
    {
        var column = new StackPanel { Margin = new Thickness(22, 20, 22, 22), Spacing = 14 };
        Grid.SetColumn(column, index);
        return column;
    }

    /// <summary>
    /// Always sits in row 1, between the account section in row 0 and the details in row 2 of the
    /// card grids. It sets no size, so its look comes entirely from the divider class.
    /// </summary>
    private static Border RowDivider()
    {
        var divider = new Border();
        Grid.SetRow(divider, 1);
        divider.Classes.Add("divider");
        return divider;
    }

    /// <summary>
    /// Always sits in column 1, the Auto column of the details grid, so its Width of 1 makes that
    /// column one pixel wide.
    /// </summary>
    private static Border ColumnDivider()
    {
        var divider = new Border { Width = 1 };
        Grid.SetColumn(divider, 1);
        BindResource(divider, Border.BackgroundProperty, "EdgeSoftBrush");
        return divider;
    }

    /// <summary>
    /// Two columns: Auto for a badge or avatar, and star for the text that fills the rest.
    /// </summary>
    private static Grid IconRow() => new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

    /// <summary>
    /// Width and height are local values, so they take priority over anything a style sets. The
    /// skeleton style supplies fill, radius and alignment.
    /// </summary>
    private static Border Skeleton(double width, double height)
    {
        var border = new Border { Width = width, Height = height };
        border.Classes.Add("skeleton");
        return border;
    }

    /// <summary>
    /// Creates a TextBlock with the given style classes and its Text localized from key. With no
    /// classes the params array is empty and no class is added.
    /// </summary>
    private static TextBlock Localized(IServiceProvider services, string key, params string[] classes)
    {
        var text = new TextBlock();
        text.Classes.AddRange(classes);
        SetLocalized(services, text, TextBlock.TextProperty, key);
        return text;
    }

    /// <summary>
    /// Resolves key through TExtension.ProvideValue with the given service provider. If the result
    /// is an IBinding, it is bound so the property can change later; any other value is set once as
    /// a local value.
    /// </summary>
    private static void SetLocalized(IServiceProvider services, AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new TExtension(key).ProvideValue(services);
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// Binds the property to a dynamic resource, so it takes the value for key from the element's
    /// resource scope and follows it when that resource changes.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
        => target.Bind(property, new DynamicResourceExtension(key));
}
