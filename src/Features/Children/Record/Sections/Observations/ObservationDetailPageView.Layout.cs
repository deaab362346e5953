/*
 * Builds the observation detail page's visual tree in code, binding every shown value, visibility
 * flag and command by property name to the DataContext the view inherits. InitializeComponent
 * stacks an error banner, a gone banner and a read-only bar above a two-column body of cards, then
 * places a photo viewer in the same root grid cell as the scroller. Small static helpers create
 * bound or localized text, pills, fact blocks and intake rows, so each card only names binding
 * paths, style classes and resource keys. The named columns are registered in a name scope that is
 * attached to the view and completed only after the whole tree exists.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using ZalvoVo.Desktop.Core.Localization;
using Material.Icons;
using Material.Icons.Avalonia;
using System;
using System.ComponentModel.Design;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;

public partial class ObservationDetailPageView : UserControl
{
    /// <summary>
    /// One empty service container, shared by every Localize call, is passed to the localization
    /// extension's ProvideValue because code-built controls have no XAML context to supply
    /// services.
    /// </summary>
    private static readonly IServiceProvider NoServices = new ServiceContainer();

    /// <summary>
    /// The tree is built before the key handler is attached; InitializeComponent also sets
    /// Focusable, which lets the view itself receive the key presses OnKeyDown handles.
    /// </summary>
    public ObservationDetailPageView()
    {
        InitializeComponent();
        KeyDown += OnKeyDown;
    }

    /// <summary>
    /// Order matters here: the photo viewer is added to the root grid after the scroller, so both
    /// share one cell and the viewer draws over the page while visible. The outer star column is
    /// capped at 1080 so wide windows do not stretch the cards. The body gives the side column a
    /// fixed 300 and the main column the rest. Names are registered as the columns are created, and
    /// the scope is set on the view before Complete is called, which closes it to further
    /// registrations.
    /// </summary>
    private void InitializeComponent()
    {
        var names = new NameScope();

        Focusable = true;
        Styles.Add(CreatePageStyles());

        var root = new Grid();
        Content = root;

        var scroller = new ScrollViewer();
        root.Children.Add(scroller);

        var layout = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(1, GridUnitType.Star) { MaxWidth = 1080 },
                new ColumnDefinition(GridLength.Auto),
            },
        };
        scroller.Content = layout;

        var page = new StackPanel { Spacing = 16, Margin = new Thickness(0, 4, 14, 8) };
        layout.Children.Add(page);

        page.Children.Add(CreateErrorBanner());
        page.Children.Add(CreateGoneBanner());
        page.Children.Add(CreateReadOnlyBar());

        var body = new Grid
        {
            Name = "Body",
            ColumnDefinitions = new ColumnDefinitions("*,300"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };
        names.Register("Body", body);
        page.Children.Add(body);

        var mainColumn = MainColumn = new StackPanel { Name = "MainColumn", Spacing = 16 };
        names.Register("MainColumn", mainColumn);
        Grid.SetColumn(mainColumn, 0);
        Grid.SetRow(mainColumn, 0);
        mainColumn.Children.Add(CreateSummaryCard());
        mainColumn.Children.Add(CreatePhotosCard());
        body.Children.Add(mainColumn);

        var sideColumn = SideColumn = new StackPanel { Name = "SideColumn", Spacing = 16, Margin = new Thickness(16, 0, 0, 0) };
        names.Register("SideColumn", sideColumn);
        Grid.SetColumn(sideColumn, 1);
        Grid.SetRow(sideColumn, 0);
        sideColumn.Children.Add(CreateDetailsCard());
        sideColumn.Children.Add(CreateFoodDrinkCard());
        body.Children.Add(sideColumn);

        root.Children.Add(CreatePhotoViewer());

        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    private static Control CreateErrorBanner()
    {
        var banner = new Border { Classes = { "banner", "err" } };
        // IsNotNull shows the banner for any non-null message, so an empty string still makes it
        // visible.
        banner.Bind(Visual.IsVisibleProperty, new Binding("ErrorMessage") { Converter = ObjectConverters.IsNotNull });

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        banner.Child = grid;

        var icon = new MaterialIcon
        {
            Kind = MaterialIconKind.AlertCircleOutline,
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A dynamic resource rather than a fixed brush lets the icon colour follow theme changes
        // at runtime.
        icon.Bind(MaterialIcon.ForegroundProperty, new DynamicResourceExtension("ErrBrush"));
        grid.Children.Add(icon);

        // The middle star column lets the message take the spare width between the icon and the
        // retry button.
        var message = BoundText("ErrorMessage", "body");
        message.Margin = new Thickness(12, 0, 12, 0);
        message.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(message, 1);
        grid.Children.Add(message);

        var retry = new Button { Classes = { "secondary" } };
        Grid.SetColumn(retry, 2);
        // Retry runs RefreshCommand, and the button's enabled state follows that command's
        // CanExecute.
        retry.Bind(Button.CommandProperty, new Binding("RefreshCommand"));
        Localize(retry, ContentControl.ContentProperty, "common.retry");
        grid.Children.Add(retry);

        return banner;
    }

    private static Control CreateGoneBanner()
    {
        var banner = new Border { Classes = { "banner", "warn" } };
        // The gone banner is driven by IsEmpty alone, independent of the error banner, so both can
        // show at once if both flags are set.
        BindVisible(banner, "IsEmpty");
        banner.Child = LocalizedText("child-sec-observations.detail.gone", "body");
        return banner;
    }

    /// <summary>
    /// Three columns with a star in the middle keep the read-only notice at the left edge and the
    /// navigation buttons pushed to the right edge.
    /// </summary>
    private static Control CreateReadOnlyBar()
    {
        var bar = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var notice = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        bar.Children.Add(notice);

        var lockIcon = new MaterialIcon
        {
            Kind = MaterialIconKind.LockOutline,
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center,
        };
        lockIcon.Bind(MaterialIcon.ForegroundProperty, new DynamicResourceExtension("FaintBrush"));
        notice.Children.Add(lockIcon);

        var noticeText = LocalizedText("child-sec-observations.read_only", "caption");
        noticeText.VerticalAlignment = VerticalAlignment.Center;
        // The same caption carries a localized tooltip so the short notice can be expanded on
        // hover.
        Localize(noticeText, ToolTip.TipProperty, "child-sec-observations.read_only.tooltip");
        notice.Children.Add(noticeText);

        var navigation = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Grid.SetColumn(navigation, 2);
        bar.Children.Add(navigation);

        // PositionText sits just left of the navigation buttons, with a small right margin
        // separating it from the first button.
        var position = BoundText("PositionText", "caption");
        position.VerticalAlignment = VerticalAlignment.Center;
        position.Margin = new Thickness(0, 0, 6, 0);
        navigation.Children.Add(position);

        // The Alt+Up hot key invokes NewerCommand through the button, so the keyboard path gets
        // the same CanExecute gating as a click.
        var newer = new Button { Classes = { "secondary" }, HotKey = KeyGesture.Parse("Alt+Up") };
        newer.Bind(Button.CommandProperty, new Binding("NewerCommand"));
        Localize(newer, ToolTip.TipProperty, "child-sec-observations.detail.newer.tooltip");
        var newerContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        newerContent.Children.Add(new MaterialIcon
        {
            Kind = MaterialIconKind.ChevronLeft,
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var newerText = LocalizedText("child-sec-observations.detail.newer");
        newerText.VerticalAlignment = VerticalAlignment.Center;
        newerContent.Children.Add(newerText);
        newer.Content = newerContent;
        navigation.Children.Add(newer);

        // Older mirrors Newer with Alt+Down; its icon is added after the text so the right chevron
        // ends the button, while Newer puts its left chevron first.
        var older = new Button { Classes = { "secondary" }, HotKey = KeyGesture.Parse("Alt+Down") };
        older.Bind(Button.CommandProperty, new Binding("OlderCommand"));
        Localize(older, ToolTip.TipProperty, "child-sec-observations.detail.older.tooltip");
        var olderContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var olderText = LocalizedText("child-sec-observations.detail.older");
        olderText.VerticalAlignment = VerticalAlignment.Center;
        olderContent.Children.Add(olderText);
        olderContent.Children.Add(new MaterialIcon
        {
            Kind = MaterialIconKind.ChevronRight,
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
        });
        older.Content = olderContent;
        navigation.Children.Add(older);

        return bar;
    }

    private static Control CreateSummaryCard()
    {
        var content = new StackPanel { Spacing = 16 };

        // A WrapPanel lets the pills flow onto extra lines; each pill hides itself through its own
        // Has flag, so absent values leave no gap.
        var pills = new WrapPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(pills);

        var statusPill = Pill("HasMood", "MoodPill");
        // The prefix selects the tone flags, here MoodIsTeal, MoodIsOk, MoodIsWarn and MoodIsErr,
        // each toggling the matching style class.
        BindTone(statusPill, "Mood");
        pills.Children.Add(statusPill);

        var zonePill = Pill("HasZone", "ZoneLabel");
        BindTone(zonePill, "Zone");
        pills.Children.Add(zonePill);

        pills.Children.Add(Pill("HasArea", "Area"));

        var objective = new StackPanel { Spacing = 4 };
        // The whole objective block, heading included, disappears when HasObjective is false.
        BindVisible(objective, "HasObjective");
        objective.Children.Add(LocalizedText("child-sec-observations.detail.objective", "section"));
        objective.Children.Add(BoundText("Objective", "strong"));
        content.Children.Add(objective);

        var story = new StackPanel { Spacing = 6 };
        story.Children.Add(LocalizedText("child-sec-observations.detail.what_happened", "section"));

        var text = new ObservationTextBlock
        {
            Classes = { "reading" },
            MaxWidth = 720,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The observation text goes to the custom text block's Source property rather than to
        // plain Text.
        text.Bind(ObservationTextBlock.SourceProperty, new Binding("Content"));
        BindVisible(text, "HasContent");
        story.Children.Add(text);

        var noText = LocalizedText("child-sec-observations.no_text", "body", "muted");
        // A path starting with "!" negates the boolean, so exactly one of the text block and this
        // placeholder shows for a given HasContent value.
        BindVisible(noText, "!HasContent");
        story.Children.Add(noText);

        content.Children.Add(story);

        return new Border { Classes = { "card" }, Child = content };
    }

    private static Control CreatePhotosCard()
    {
        var content = new StackPanel { Spacing = 12 };

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        content.Children.Add(header);

        // The heading is a bound string, not a localized key, so the view model decides its
        // wording.
        var title = BoundText("PhotosHeading", "h3");
        title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(title);

        var hint = LocalizedText("child-sec-observations.detail.photos_hint", "caption");
        Grid.SetColumn(hint, 1);
        hint.Margin = new Thickness(12, 2, 0, 0);
        hint.VerticalAlignment = VerticalAlignment.Center;
        BindVisible(hint, "HasPhotos");
        header.Children.Add(hint);

        var empty = BoundText("PhotosEmptyText", "body", "muted");
        BindVisible(empty, "!HasPhotos");
        content.Children.Add(empty);

        // The template ignores its arguments and builds a bare thumb; the ItemsControl supplies
        // each PhotoThumb item as that thumb's DataContext, and CreatePhotoPanel supplies the
        // panel that lays the thumbs out.
        var photos = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CreatePhotoPanel),
            ItemTemplate = new FuncDataTemplate<PhotoThumb>((_, _) => CreatePhotoThumb()),
        };
        photos.Bind(ItemsControl.ItemsSourceProperty, new Binding("Photos"));
        // The list and the empty text use opposite HasPhotos bindings, and the hint in the header
        // shows only alongside the list.
        BindVisible(photos, "HasPhotos");
        content.Children.Add(photos);

        return new Border { Classes = { "card" }, Child = content };
    }

    private static Control CreateDetailsCard()
    {
        var content = new StackPanel { Spacing = 14 };
        content.Children.Add(LocalizedText("child-sec-observations.detail.details", "h3"));

        // The negative right and bottom margins cancel the 16 and 14 trailing margins each Fact
        // adds, so the last column and row end flush with the card's content edge.
        var facts = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, -16, -14),
        };
        content.Children.Add(facts);

        // Fact returns a panel already holding its caption; the value lines added here stack
        // beneath it.
        var date = Fact("child-sec-observations.detail.date");
        date.Children.Add(BoundText("DateText", "strong"));
        date.Children.Add(BoundText("WeekdayText", "caption"));
        facts.Children.Add(date);

        var author = Fact("child-sec-observations.detail.written_by");
        author.Children.Add(BoundText("Author", "strong"));
        author.Children.Add(BoundText("WrittenAt", "caption"));
        facts.Children.Add(author);

        var area = Fact("child-sec-observations.detail.area");
        area.Children.Add(BoundText("AreaText", "strong"));
        facts.Children.Add(area);

        var zone = Fact("child-sec-observations.detail.zone");
        var zoneValue = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The zone dot reuses the Zone tone classes so it takes the same colour as the zone pill,
        // and hides when there is no zone.
        var dot = new Border { Classes = { "zdot" } };
        BindVisible(dot, "HasZone");
        BindTone(dot, "Zone");
        zoneValue.Children.Add(dot);
        zoneValue.Children.Add(BoundText("ZoneText", "strong"));
        zone.Children.Add(zoneValue);
        facts.Children.Add(zone);

        var mood = Fact("child-sec-observations.detail.mood");
        mood.Children.Add(BoundText("MoodText", "strong"));
        facts.Children.Add(mood);

        return new Border { Classes = { "card" }, Child = content };
    }

    private static Control CreateFoodDrinkCard()
    {
        var content = new StackPanel { Spacing = 14 };
        content.Children.Add(LocalizedText("child-sec-observations.detail.food_drink", "h3"));
        // Each intake row hides itself through its own flag, while the card as a whole is hidden
        // by HasFoodOrDrink below.
        content.Children.Add(Intake("HasFood", MaterialIconKind.SilverwareForkKnife, "child-sec-observations.detail.food", "Food"));
        content.Children.Add(Intake("HasDrink", MaterialIconKind.CupWater, "child-sec-observations.detail.drink", "Drink"));

        var card = new Border { Classes = { "card" }, Child = content };
        BindVisible(card, "HasFoodOrDrink");
        return card;
    }

    private static Control CreatePhotoViewer()
    {
        // The right margin mirrors the 14-unit right margin of the page StackPanel.
        var viewer = new Border
        {
            Margin = new Thickness(0, 0, 14, 0),
            BorderThickness = new Thickness(1),
        };
        BindVisible(viewer, "IsViewerOpen");
        viewer.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CanvasBrush"));
        viewer.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("EdgeSoftBrush"));
        viewer.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("RadiusLg"));

        // The Auto header row takes only its content's height and the star row gives the image
        // stage all remaining height.
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        viewer.Child = layout;

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Margin = new Thickness(18, 14, 14, 10),
        };
        layout.Children.Add(header);

        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        titles.Children.Add(BoundText("ViewerCaption", "strong"));
        titles.Children.Add(BoundText("ViewerPosition", "caption"));
        header.Children.Add(titles);

        // Save sits in the first Auto column, so it stays next to Close however long the caption
        // is.
        var save = new Button { Classes = { "secondary" }, Margin = new Thickness(0, 0, 8, 0) };
        Grid.SetColumn(save, 1);
        save.Bind(Button.CommandProperty, new Binding("SavePhotoCommand"));
        Localize(save, ToolTip.TipProperty, "child-sec-observations.photo.save.tooltip");
        var saveContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        saveContent.Children.Add(new MaterialIcon
        {
            Kind = MaterialIconKind.TrayArrowDown,
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var saveText = LocalizedText("child-sec-observations.photo.save");
        saveText.VerticalAlignment = VerticalAlignment.Center;
        saveContent.Children.Add(saveText);
        save.Content = saveContent;
        header.Children.Add(save);

        var close = new Button
        {
            Classes = { "secondary" },
            Content = new MaterialIcon { Kind = MaterialIconKind.Close, Width = 18, Height = 18 },
        };
        Grid.SetColumn(close, 2);
        close.Bind(Button.CommandProperty, new Binding("CloseViewerCommand"));
        Localize(close, ToolTip.TipProperty, "common.close");
        header.Children.Add(close);

        var stage = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(12, 0, 12, 18),
        };
        Grid.SetRow(stage, 1);
        layout.Children.Add(stage);

        var previous = new Button
        {
            Classes = { "secondary" },
            VerticalAlignment = VerticalAlignment.Center,
            Content = new MaterialIcon { Kind = MaterialIconKind.ChevronLeft, Width = 22, Height = 22 },
        };
        previous.Bind(Button.CommandProperty, new Binding("PreviousPhotoCommand"));
        Localize(previous, ToolTip.TipProperty, "child-sec-observations.photo.previous");
        stage.Children.Add(previous);

        // Centering plus ClipToBounds lets the frame's rounded corners clip the image edges
        // instead of leaving them square.
        var frame = new Border
        {
            Margin = new Thickness(14, 0, 14, 0),
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(frame, 1);
        frame.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("RadiusMd"));
        // Uniform scales the image to fit the frame while keeping its aspect ratio.
        var image = new Image { Stretch = Stretch.Uniform };
        image.Bind(Image.SourceProperty, new Binding("ViewerImage"));
        frame.Child = image;
        stage.Children.Add(frame);

        // The progress bar shares the image's column and is bottom aligned, so while ViewerLoading
        // is true it overlays the lower edge of the image rather than taking its own space.
        var loading = new ProgressBar
        {
            IsIndeterminate = true,
            VerticalAlignment = VerticalAlignment.Bottom,
            Width = 160,
            Margin = new Thickness(0, 0, 0, 8),
        };
        Grid.SetColumn(loading, 1);
        BindVisible(loading, "ViewerLoading");
        stage.Children.Add(loading);

        var next = new Button
        {
            Classes = { "secondary" },
            VerticalAlignment = VerticalAlignment.Center,
            Content = new MaterialIcon { Kind = MaterialIconKind.ChevronRight, Width = 22, Height = 22 },
        };
        Grid.SetColumn(next, 2);
        next.Bind(Button.CommandProperty, new Binding("NextPhotoCommand"));
        Localize(next, ToolTip.TipProperty, "child-sec-observations.photo.next");
        stage.Children.Add(next);

        return viewer;
    }

    /// <summary>
    /// The right and bottom margins give the gaps between pills when the wrap panel breaks them
    /// onto several lines.
    /// </summary>
    private static Border Pill(string visiblePath, string textPath)
    {
        var pill = new Border { Classes = { "pill" }, Margin = new Thickness(0, 0, 8, 6) };
        BindVisible(pill, visiblePath);
        pill.Child = BoundText(textPath);
        return pill;
    }

    /// <summary>
    /// Each class is bound separately to prefix plus a tone suffix; for example prefix Zone binds
    /// the warn class to ZoneIsWarn.
    /// </summary>
    private static void BindTone(StyledElement element, string prefix)
    {
        element.BindClass("teal", new Binding(prefix + "IsTeal"), null);
        element.BindClass("ok", new Binding(prefix + "IsOk"), null);
        element.BindClass("warn", new Binding(prefix + "IsWarn"), null);
        element.BindClass("err", new Binding(prefix + "IsErr"), null);
    }

    /// <summary>
    /// The 200 width fixes each fact's cell size in the wrap panel, and the trailing margins are
    /// the spacing the details card cancels on its outer edge.
    /// </summary>
    private static StackPanel Fact(string captionKey)
    {
        var fact = new StackPanel { Spacing = 2, Width = 200, Margin = new Thickness(0, 0, 16, 14) };
        fact.Children.Add(LocalizedText(captionKey, "caption"));
        return fact;
    }

    /// <summary>
    /// For example, ("HasFood", fork icon, food caption key, "Food") gives a row hidden when
    /// HasFood is false, showing the icon beside the localized caption and the bound Food text.
    /// </summary>
    private static Grid Intake(string visiblePath, MaterialIconKind kind, string captionKey, string textPath)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        BindVisible(row, visiblePath);

        var icon = new MaterialIcon
        {
            Kind = kind,
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
        };
        // The icon is top aligned with a 2-unit top margin so it lines up with the caption line
        // rather than the middle of a multi-line value.
        icon.Bind(MaterialIcon.ForegroundProperty, new DynamicResourceExtension("TealBrightBrush"));
        row.Children.Add(icon);

        var lines = new StackPanel { Margin = new Thickness(12, 0, 0, 0), Spacing = 2 };
        Grid.SetColumn(lines, 1);
        lines.Children.Add(LocalizedText(captionKey, "caption"));
        lines.Children.Add(BoundText(textPath, "body"));
        row.Children.Add(lines);

        return row;
    }

    /// <summary>
    /// With no classes passed, the params array is empty and the text block gets no style classes.
    /// </summary>
    private static TextBlock LocalizedText(string key, params string[] classes)
    {
        var text = new TextBlock();
        text.Classes.AddRange(classes);
        Localize(text, TextBlock.TextProperty, key);
        return text;
    }

    /// <summary>
    /// The text binds by path to the inherited DataContext, so it stays blank until a matching
    /// property resolves.
    /// </summary>
    private static TextBlock BoundText(string path, params string[] classes)
    {
        var text = new TextBlock();
        text.Classes.AddRange(classes);
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    private static void BindVisible(Control control, string path)
    {
        // A plain binding is used, so paths starting with "!" pass their negation straight through
        // to IsVisible.
        control.Bind(Visual.IsVisibleProperty, new Binding(path));
    }

    private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The extension's result is checked at runtime: an IBinding is bound so the property
        // follows it, and any other value is set once.
        var value = new TExtension(key).ProvideValue(NoServices);
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
