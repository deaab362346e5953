/*
 * Builds the people list screen in code. It has a header with search, a brand filter and a split
 * add button, then role filter chips, warning and error banners, and a data grid with overlays for
 * the loading, skeleton and no-match states. An empty-state card and a summary footer follow.
 * Almost every visible state comes from string bindings to data context properties such as
 * HasRows, ShowTable, IsEmpty and IsLoading, so visibility is decided by those properties and not
 * by code here. Localized text goes through SetLocalized, and repeated pieces come from the small
 * Create helpers and from GridTemplates. Clicks are routed to instance handlers on the view, and
 * four controls are registered in a name scope that is attached to the view at the end.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using ZalvoVo.Desktop.Core.Localization;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.People.List;

public partial class PeopleListView : UserControl
{
    /// <summary>
    /// Fills the given view with a new control tree and name scope, and makes the root grid its
    /// Content. It is meant to run once per view: a second call would reach Resources.Add with a
    /// key that already exists, and Add fails on a duplicate key.
    /// </summary>
    private static void PopulateLayout(IServiceProvider serviceProvider, PeopleListView view)
    {
        // Names registered here stay local to this scope until it is attached to the view and
        // completed at the end of the method.
        var nameScope = new NameScope();

        // The d suffix stores the value as a double rather than an int, so a lookup that expects a
        // double width gets that type.
        view.Resources.Add("DataGridSortIconMinWidth", 20d);

        // From the top, the rows are: 0 header, 1 role chips, 2 warning banner, 3 error banner, 4
        // grid card or empty card, 5 footer. Only row 4 is star-sized, so it takes the height the
        // five Auto rows leave. A hidden banner or footer measures as zero and takes none of it.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*,Auto") };
        view.Content = root;

        // Header: search, brand filter, add buttons
        var header = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        Grid.SetRow(header, 0);
        // Column 0 holds the search box and column 2 is an empty spacer, so spare width is shared
        // 20:1 between them. With 420 px spare, the search column would get 400 px but is held to
        // 360, and the spacer's share pushes the add buttons in column 3 to the right edge.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20, GridUnitType.Star), MinWidth = 180, MaxWidth = 360 });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.Children.Add(header);

        // Its MinHeight of 40 matches the brand box, so the two controls line up in the header.
        var searchBox = new TextBox
        {
            Name = "SearchBox",
            MinHeight = 40,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // SearchBox is one of four controls registered by name; the others are AddMainButton,
        // AddMoreButton and PeopleGrid.
        nameScope.Register("SearchBox", searchBox);
        // The accessible name reuses the tooltip key, so a screen reader announces the same text
        // the tooltip shows.
        SetLocalized(searchBox, AutomationProperties.NameProperty, "people-list.search.tip", serviceProvider);
        // TextBox.Text binds two-way by default, so typing writes straight into Query.
        searchBox.Bind(TextBox.TextProperty, new Binding("Query"));
        SetLocalized(searchBox, TextBox.WatermarkProperty, "people-list.search.watermark", serviceProvider);
        SetLocalized(searchBox, ToolTip.TipProperty, "people-list.search.tip", serviceProvider);
        // The search box, role chips and footer all follow HasRows, so none of the filters can be
        // used before the list has people in it.
        searchBox.Bind(InputElement.IsEnabledProperty, new Binding("HasRows"));
        header.Children.Add(searchBox);

        var searchIcon = CreateIcon(MaterialIconKind.Magnify, 18);
        searchIcon.Margin = new Thickness(12, 0, 0, 0);
        // A dynamic resource is looked up again when the resource changes, so the icon colour
        // follows FaintBrush after a theme switch.
        searchIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FaintBrush"));
        searchBox.InnerLeftContent = searchIcon;

        var clearSearchButton = new Button
        {
            Padding = new Thickness(6),
            Margin = new Thickness(0, 0, 4, 0)
        };
        clearSearchButton.Classes.Add("icon");
        // Shown only while HasQuery is true. The button itself does nothing but invoke
        // ClearSearchCommand.
        clearSearchButton.Bind(Visual.IsVisibleProperty, new Binding("HasQuery"));
        clearSearchButton.Bind(Button.CommandProperty, new Binding("ClearSearchCommand"));
        SetLocalized(clearSearchButton, ToolTip.TipProperty, "people-list.search.clear", serviceProvider);
        SetLocalized(clearSearchButton, AutomationProperties.NameProperty, "people-list.search.clear", serviceProvider);
        clearSearchButton.Content = CreateIcon(MaterialIconKind.Close, 16);
        searchBox.InnerRightContent = clearSearchButton;

        var brandBox = new ComboBox
        {
            Width = BrandFilterWidth,
            MinHeight = 40,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0)
        };
        Grid.SetColumn(brandBox, 1);
        // When ShowBrandFilter is false, the combo box is hidden and its Auto column collapses to
        // zero width, margin included.
        brandBox.Bind(Visual.IsVisibleProperty, new Binding("ShowBrandFilter"));
        brandBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("BrandOptions"));
        // SelectedItem is matched against the items from BrandOptions, so SelectedBrand must be
        // one of those objects for the box to show it as selected.
        brandBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedBrand"));
        SetLocalized(brandBox, ToolTip.TipProperty, "people-list.brand.tip", serviceProvider);
        // Both template arguments, the item and the name scope, are ignored. The built control
        // receives the BrandOption as its data context, so BrandOptionText only needs the service
        // provider.
        brandBox.ItemTemplate = new FuncDataTemplate<BrandOption>((_, _) => (Control)GridTemplates.BrandOptionText(serviceProvider));
        header.Children.Add(brandBox);

        var addPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0)
        };
        Grid.SetColumn(addPanel, 3);
        // CanAdd shows or hides both halves of the split button and the divider between them as
        // one unit.
        addPanel.Bind(Visual.IsVisibleProperty, new Binding("CanAdd"));
        header.Children.Add(addPanel);

        var addMainButton = new Button { Name = "AddMainButton" };
        nameScope.Register("AddMainButton", addMainButton);
        addMainButton.Classes.Add("split");
        addMainButton.Classes.Add("main");
        // Only the main half has a click handler. The chevron half does nothing on click except
        // open its flyout.
        addMainButton.Click += view.OnAddMainClick;
        SetLocalized(addMainButton, ToolTip.TipProperty, "people-list.add.tip", serviceProvider);
        var addMainContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        addMainContent.Children.Add(CreateIcon(MaterialIconKind.AccountPlusOutline, 18));
        var addMainLabel = new TextBlock();
        addMainLabel.Bind(TextBlock.TextProperty, new Binding("PrimaryAddLabel"));
        addMainContent.Children.Add(addMainLabel);
        addMainButton.Content = addMainContent;
        addPanel.Children.Add(addMainButton);

        // A 1 px strip drawn between the two halves of the split button.
        var splitDivider = new Border { Width = 1 };
        splitDivider.Bind(Border.BackgroundProperty, new DynamicResourceExtension("TealDarkBrush"));
        addPanel.Children.Add(splitDivider);

        var addMoreButton = new Button { Name = "AddMoreButton" };
        nameScope.Register("AddMoreButton", addMoreButton);
        addMoreButton.Classes.Add("split");
        addMoreButton.Classes.Add("more");
        SetLocalized(addMoreButton, ToolTip.TipProperty, "people-list.add.more", serviceProvider);
        SetLocalized(addMoreButton, AutomationProperties.NameProperty, "people-list.add.more", serviceProvider);
        // Opens below the chevron, lined up with its right edge. All four entries share
        // OnAddItemClick and differ only by Tag, so the Tag string is what marks which entry was
        // picked.
        var addMenu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        addMenu.Items.Add(CreateAddItem(view, "add-staff", MaterialIconKind.BriefcaseAccountOutline, "people-list.menu.staff", "people-list.menu.staff_hint", serviceProvider));
        addMenu.Items.Add(CreateAddItem(view, "add-parent", MaterialIconKind.HumanMaleFemaleChild, "people-list.menu.parent", "people-list.menu.parent_hint", serviceProvider));
        addMenu.Items.Add(CreateAddItem(view, "add-external", MaterialIconKind.AccountTieOutline, "people-list.menu.external", "people-list.menu.external_hint", serviceProvider));
        addMenu.Items.Add(CreateAddItem(view, "add-terminal", MaterialIconKind.TabletDashboard, "people-list.menu.terminal", "people-list.menu.terminal_hint", serviceProvider));
        addMoreButton.Flyout = addMenu;
        addMoreButton.Content = CreateIcon(MaterialIconKind.ChevronDown, 18);
        addPanel.Children.Add(addMoreButton);

        // Role filter chips
        var roleFilters = new ItemsControl { Margin = new Thickness(0, 0, 0, 6) };
        Grid.SetRow(roleFilters, 1);
        roleFilters.Bind(ItemsControl.ItemsSourceProperty, new Binding("RoleFilters"));
        roleFilters.Bind(InputElement.IsEnabledProperty, new Binding("HasRows"));
        // The FuncTemplate calls ChipPanel each time a panel is needed, so the items control gets
        // a new panel instead of a shared one.
        roleFilters.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)GridTemplates.ChipPanel(serviceProvider));
        roleFilters.ItemTemplate = new FuncDataTemplate<RoleFilterChip>((_, _) => (Control)GridTemplates.RoleChip(serviceProvider));
        root.Children.Add(roleFilters);

        // Warning banner
        var warningBanner = new Border { Margin = new Thickness(0, 0, 0, 12) };
        Grid.SetRow(warningBanner, 2);
        warningBanner.Classes.Add("banner");
        warningBanner.Classes.Add("warn");
        // The stale-data banner follows IsStale and shows StaleMessage. Its retry button comes
        // from CreateBannerContent.
        warningBanner.Bind(Visual.IsVisibleProperty, new Binding("IsStale"));
        warningBanner.Child = CreateBannerContent(MaterialIconKind.CloudOffOutline, "WarnBrush", new Binding("StaleMessage"), serviceProvider);
        root.Children.Add(warningBanner);

        // Error banner
        var errorBanner = new Border { Margin = new Thickness(0, 0, 0, 12) };
        Grid.SetRow(errorBanner, 3);
        errorBanner.Classes.Add("banner");
        errorBanner.Classes.Add("err");
        // Shown whenever ErrorMessage is not null. An empty string still counts as not null, so
        // the banner would appear with no text.
        errorBanner.Bind(Visual.IsVisibleProperty, new Binding("ErrorMessage") { Converter = ObjectConverters.IsNotNull });
        errorBanner.Child = CreateBannerContent(MaterialIconKind.AlertCircleOutline, "ErrBrush", new Binding("ErrorMessage"), serviceProvider);
        root.Children.Add(errorBanner);

        // Grid card
        var gridCard = new Border { Padding = new Thickness(0), ClipToBounds = true };
        Grid.SetRow(gridCard, 4);
        gridCard.Classes.Add("card");
        gridCard.Bind(Visual.IsVisibleProperty, new Binding("ShowTable"));
        root.Children.Add(gridCard);

        // A Panel puts every child in the same area, and later children draw over earlier ones:
        // grid, then loading bar, skeleton rows and no-match panel. All four live inside the grid
        // card, so none of them shows while ShowTable is false.
        var gridHost = new Panel();
        gridCard.Child = gridHost;

        var peopleGrid = new DataGrid { Name = "PeopleGrid" };
        nameScope.Register("PeopleGrid", peopleGrid);
        peopleGrid.Classes.Add("people");
        peopleGrid.Bind(DataGrid.ItemsSourceProperty, new Binding("Rows"));
        peopleGrid.Bind(DataGrid.SelectedItemProperty, new Binding("SelectedRow"));

        var contextMenu = new ContextMenu();
        // The menu actions call instance handlers on the view directly. The Separator splits Open
        // from the two copy actions.
        contextMenu.Items.Add(CreateContextItem("people-list.ctx.open", MaterialIconKind.OpenInNew, view.OnContextOpen, serviceProvider));
        contextMenu.Items.Add(new Separator());
        contextMenu.Items.Add(CreateContextItem("people-list.ctx.copy_name", MaterialIconKind.ContentCopy, view.OnContextCopyName, serviceProvider));
        contextMenu.Items.Add(CreateContextItem("people-list.ctx.copy_email", MaterialIconKind.EmailOutline, view.OnContextCopyEmail, serviceProvider));
        peopleGrid.ContextMenu = contextMenu;

        // Template columns have no bound value to sort on, so each column's SortMemberPath names
        // the row property used when its header is clicked.
        var personColumn = CreateColumn("person", "people-list.col.person", new DataGridLength(1, DataGridLengthUnitType.Star), "SortName", GridTemplates.PersonCell, serviceProvider);
        // The columns after this one add up to 1116 px (240+104+172+128+92+122+132+108+18). The
        // star-sized person column gets whatever width is beyond that, but never less than 200 px.
        personColumn.MinWidth = 200;
        // Users cannot drag this column to a different position.
        personColumn.CanUserReorder = false;
        peopleGrid.Columns.Add(personColumn);
        peopleGrid.Columns.Add(CreateColumn("email", "people-list.col.email", new DataGridLength(240), "SortEmail", GridTemplates.EmailCell, serviceProvider));
        peopleGrid.Columns.Add(CreateColumn("role", "people-list.col.role", new DataGridLength(104), "RoleSortKey", GridTemplates.RoleCell, serviceProvider));
        peopleGrid.Columns.Add(CreateColumn("brand", "people-list.col.brand", new DataGridLength(172), "SortBrand", GridTemplates.BrandCell, serviceProvider));
        peopleGrid.Columns.Add(CreateColumn("location", "people-list.col.location", new DataGridLength(128), "SortLocation", GridTemplates.LocationCell, serviceProvider));
        peopleGrid.Columns.Add(CreateColumn("status", "people-list.col.status", new DataGridLength(92), "StatusSortKey", GridTemplates.StatusCell, serviceProvider));
        peopleGrid.Columns.Add(CreateColumn("setup", "people-list.col.setup", new DataGridLength(122), "SetupSortKey", GridTemplates.SetupCell, serviceProvider));
        peopleGrid.Columns.Add(CreateColumn("twofa", "people-list.col.twofa", new DataGridLength(132), "TwoFactorSortKey", GridTemplates.TwoFactorCell, serviceProvider));
        // Sorted on CreatedAt itself, while the other columns sort on separate keys such as
        // SortName or StatusSortKey.
        peopleGrid.Columns.Add(CreateColumn("created", "people-list.col.created", new DataGridLength(108), "CreatedAt", GridTemplates.CreatedCell, serviceProvider));

        // An 18 px last column with no header, and with resizing, sorting and reordering switched
        // off. It has a Tag like the others but no SortMemberPath.
        var gutterColumn = new DataGridTemplateColumn
        {
            Tag = "gutter",
            Width = new DataGridLength(18),
            CanUserResize = false,
            CanUserSort = false,
            CanUserReorder = false,
            CellTemplate = new FuncDataTemplate<PersonRow>((_, _) => (Control)GridTemplates.GutterCell(serviceProvider))
        };
        peopleGrid.Columns.Add(gutterColumn);
        gridHost.Children.Add(peopleGrid);

        // An indeterminate 2 px bar laid over the grid while IsLoading is true. Its 39 px top
        // margin leaves the grid's top 39 pixels uncovered.
        var loadingBar = new ProgressBar
        {
            IsIndeterminate = true,
            VerticalAlignment = VerticalAlignment.Top,
            Height = 2,
            MinHeight = 2,
            Margin = new Thickness(0, 39, 0, 0)
        };
        loadingBar.Bind(Visual.IsVisibleProperty, new Binding("IsLoading"));
        // A zero alpha byte makes the track fully transparent, so only the moving indicator is
        // drawn over the grid.
        loadingBar.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
        gridHost.Children.Add(loadingBar);

        // Starts at 41 px, which is the bar's 39 px offset plus its 2 px height, so the skeleton
        // begins directly below the loading bar.
        var skeletonRows = new ItemsControl { Margin = new Thickness(0, 41, 0, 0) };
        skeletonRows.Bind(Visual.IsVisibleProperty, new Binding("ShowSkeleton"));
        skeletonRows.Bind(ItemsControl.ItemsSourceProperty, new Binding("SkeletonRows"));
        // The Canvas2Brush background is drawn over the real grid rows while ShowSkeleton is true,
        // so the two are not seen mixed together.
        skeletonRows.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Canvas2Brush"));
        skeletonRows.ClipToBounds = true;
        // SkeletonRows supplies items typed as int, and one placeholder row is built for each
        // item.
        skeletonRows.ItemTemplate = new FuncDataTemplate<int>((_, _) => (Control)GridTemplates.SkeletonRow(serviceProvider));
        gridHost.Children.Add(skeletonRows);

        var noMatchPanel = new StackPanel();
        // Drawn last in the host panel, so when NoMatches is true it sits on top of the grid, bar
        // and skeleton. The 60 px top margin keeps it clear of the top of the grid.
        noMatchPanel.Bind(Visual.IsVisibleProperty, new Binding("NoMatches"));
        noMatchPanel.HorizontalAlignment = HorizontalAlignment.Center;
        noMatchPanel.VerticalAlignment = VerticalAlignment.Center;
        noMatchPanel.Margin = new Thickness(24, 60, 24, 24);
        noMatchPanel.Spacing = 8;
        noMatchPanel.MaxWidth = 360;
        gridHost.Children.Add(noMatchPanel);

        var noMatchIcon = CreateIcon(MaterialIconKind.AccountSearchOutline, 36);
        noMatchIcon.HorizontalAlignment = HorizontalAlignment.Center;
        noMatchIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FaintBrush"));
        noMatchPanel.Children.Add(noMatchIcon);

        var noMatchTitle = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center };
        noMatchTitle.Classes.Add("h3");
        SetLocalized(noMatchTitle, TextBlock.TextProperty, "people-list.nomatch.title", serviceProvider);
        noMatchPanel.Children.Add(noMatchTitle);

        var noMatchBody = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center };
        noMatchBody.Classes.Add("body");
        noMatchBody.Classes.Add("muted");
        SetLocalized(noMatchBody, TextBlock.TextProperty, "people-list.nomatch.body", serviceProvider);
        noMatchPanel.Children.Add(noMatchBody);

        var clearFiltersButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0)
        };
        clearFiltersButton.Classes.Add("secondary");
        // This button only invokes ClearFiltersCommand, which is a separate command from
        // ClearSearchCommand in the header.
        clearFiltersButton.Bind(Button.CommandProperty, new Binding("ClearFiltersCommand"));
        var clearFiltersContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        clearFiltersContent.Children.Add(CreateIcon(MaterialIconKind.FilterRemoveOutline, 16));
        var clearFiltersLabel = new TextBlock();
        SetLocalized(clearFiltersLabel, TextBlock.TextProperty, "people-list.nomatch.clear", serviceProvider);
        clearFiltersLabel.VerticalAlignment = VerticalAlignment.Center;
        clearFiltersContent.Children.Add(clearFiltersLabel);
        clearFiltersButton.Content = clearFiltersContent;
        noMatchPanel.Children.Add(clearFiltersButton);

        // Empty state card
        var emptyCard = new Border();
        // Shares row 4 with the grid card, and the ShowTable and IsEmpty bindings decide
        // which one is seen. If both are true, this card is drawn on top because it is added
        // later. Top alignment keeps it from stretching to fill the star row.
        Grid.SetRow(emptyCard, 4);
        emptyCard.Classes.Add("card");
        emptyCard.Bind(Visual.IsVisibleProperty, new Binding("IsEmpty"));
        emptyCard.VerticalAlignment = VerticalAlignment.Top;
        emptyCard.Padding = new Thickness(40, 48, 40, 48);
        root.Children.Add(emptyCard);

        var emptyPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 8,
            MaxWidth = 440
        };
        emptyCard.Child = emptyPanel;

        var emptyIcon = CreateIcon(MaterialIconKind.AccountGroupOutline, 40);
        emptyIcon.HorizontalAlignment = HorizontalAlignment.Center;
        emptyIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FaintBrush"));
        emptyIcon.Margin = new Thickness(0, 0, 0, 8);
        emptyPanel.Children.Add(emptyIcon);

        var emptyTitle = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center };
        emptyTitle.Classes.Add("h3");
        // Unlike the no-match panel, which uses fixed localization keys, the empty card's title
        // and body come from EmptyTitle and EmptyBody. This lets the data context choose the
        // wording.
        emptyTitle.Bind(TextBlock.TextProperty, new Binding("EmptyTitle"));
        emptyPanel.Children.Add(emptyTitle);

        var emptyBody = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center };
        emptyBody.Classes.Add("body");
        emptyBody.Classes.Add("muted");
        emptyBody.Bind(TextBlock.TextProperty, new Binding("EmptyBody"));
        emptyPanel.Children.Add(emptyBody);

        // Footer summary
        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetRow(footer, 5);
        footer.Margin = new Thickness(4, 10, 4, 0);
        // Hidden until there are rows, like the search box and role chips.
        footer.Bind(Visual.IsVisibleProperty, new Binding("HasRows"));
        root.Children.Add(footer);

        var summaryText = new TextBlock();
        summaryText.Classes.Add("caption");
        summaryText.Bind(TextBlock.TextProperty, new Binding("ResultSummary"));
        summaryText.TextWrapping = TextWrapping.NoWrap;
        footer.Children.Add(summaryText);

        var summaryHint = new TextBlock();
        Grid.SetColumn(summaryHint, 1);
        summaryHint.Classes.Add("caption");
        SetLocalized(summaryHint, TextBlock.TextProperty, "people-list.summary.hint", serviceProvider);
        summaryHint.TextWrapping = TextWrapping.NoWrap;
        footer.Children.Add(summaryHint);

        // The scope is attached to the view before Complete is called, so name lookups from the
        // view resolve the four registered controls.
        NameScope.SetNameScope(view, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Asks TExtension for the key's value. If the result is an IBinding, the property is bound and
    /// keeps following it; any other result is set once as a fixed value. Every localized text in
    /// this file goes through here.
    /// </summary>
    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
    {
        var value = new TExtension(key).ProvideValue(serviceProvider);
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// Icons are always square: the one size sets both width and height, so 18 gives an 18 by 18
    /// icon.
    /// </summary>
    private static MaterialIcon CreateIcon(MaterialIconKind kind, double size)
    {
        return new MaterialIcon { Kind = kind, Width = size, Height = size };
    }

    /// <summary>
    /// Lays out a banner's inside in three columns: icon, message and retry button. The brush key
    /// colours only the icon. The retry button in both banners binds to the same RefreshCommand,
    /// and the message comes from the binding passed in.
    /// </summary>
    private static Grid CreateBannerContent(MaterialIconKind kind, string brushKey, Binding messageBinding, IServiceProvider serviceProvider)
    {
        // The star middle column gives the message all the width the icon and button leave.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var icon = CreateIcon(kind, 18);
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension(brushKey));
        grid.Children.Add(icon);

        var message = new TextBlock
        {
            Margin = new Thickness(10, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(message, 1);
        message.Classes.Add("body");
        message.Bind(TextBlock.TextProperty, messageBinding);
        grid.Children.Add(message);

        var retryButton = new Button();
        Grid.SetColumn(retryButton, 2);
        retryButton.Classes.Add("secondary");
        retryButton.Bind(Button.CommandProperty, new Binding("RefreshCommand"));
        SetLocalized(retryButton, ContentControl.ContentProperty, "common.retry", serviceProvider);
        grid.Children.Add(retryButton);

        return grid;
    }

    /// <summary>
    /// Builds one entry of the add menu. The Tag is for the shared click handler, the icon is 18
    /// px, and the header is a two-line stack with a semi-bold title above a hint-styled line.
    /// </summary>
    private static MenuItem CreateAddItem(PeopleListView view, string tag, MaterialIconKind kind, string titleKey, string hintKey, IServiceProvider serviceProvider)
    {
        var item = new MenuItem { Tag = tag };
        item.Click += view.OnAddItemClick;
        item.Icon = CreateIcon(kind, 18);

        var headerPanel = new StackPanel { Spacing = 1, Margin = new Thickness(0, 3, 0, 3) };

        var title = new TextBlock();
        SetLocalized(title, TextBlock.TextProperty, titleKey, serviceProvider);
        title.FontWeight = FontWeight.SemiBold;
        headerPanel.Children.Add(title);

        var hint = new TextBlock();
        hint.Classes.Add("hint");
        SetLocalized(hint, TextBlock.TextProperty, hintKey, serviceProvider);
        headerPanel.Children.Add(hint);

        item.Header = headerPanel;
        return item;
    }

    /// <summary>
    /// Context entries take their own handler, so unlike the add entries they carry no Tag. Their
    /// icons are 16 px, against 18 px in the add menu.
    /// </summary>
    private static MenuItem CreateContextItem(string headerKey, MaterialIconKind kind, EventHandler<RoutedEventArgs> onClick, IServiceProvider serviceProvider)
    {
        var item = new MenuItem();
        SetLocalized(item, HeaderedSelectingItemsControl.HeaderProperty, headerKey, serviceProvider);
        item.Click += onClick;
        item.Icon = CreateIcon(kind, 16);
        return item;
    }

    /// <summary>
    /// The cell template calls buildCell every time it builds a cell, so each cell gets its own
    /// control tree, and the captured service provider is passed through on each call.
    /// </summary>
    private static DataGridTemplateColumn CreateColumn(string tag, string headerKey, DataGridLength width, string sortMemberPath, Func<IServiceProvider, object> buildCell, IServiceProvider serviceProvider)
    {
        var column = new DataGridTemplateColumn { Tag = tag };
        SetLocalized(column, DataGridColumn.HeaderProperty, headerKey, serviceProvider);
        column.Width = width;
        column.SortMemberPath = sortMemberPath;
        column.CellTemplate = new FuncDataTemplate<PersonRow>((_, _) => (Control)buildCell(serviceProvider));
        return column;
    }
}
