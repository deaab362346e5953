/*
 * Builds a panic-history screen in code: styles, a toolbar with search, filter chips and a
 * test-sound button, stat tiles, a table of rows with a detail pane, and an overlay shown while
 * DesignOverlay is non-null. Everything binds by path to the DataContext. Width changes toggle a
 * "narrow" class that the styles use to hide or shrink parts of the layout. Button clicks bubble
 * to one handler that raises WatchRequested with the clicked row's Id.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using ZalvoVo.Desktop.Core.Localization;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Panic;

public partial class PanicHistoryView : UserControl
{
    public PanicHistoryView()
    {
        InitializeComponent();

        // Recomputed on every resize; while "narrow" is set, the styles hide the open-for column
        // and test label and shrink the search box to 210 and the detail pane to 270.
        this.SizeChanged += (_, e) =>
            Classes.Set("narrow", e.NewSize.Width < NarrowBelow);
        // Catches the bubbling Click of every descendant button, including those built by row
        // templates.
        AddHandler(Button.ClickEvent, OnWatchClicked);
    }

    private void OnWatchClicked(object? sender, RoutedEventArgs e)
    {
        // Only a button whose DataContext is a PanicHistoryItem with an Id raises
        // WatchRequested; other clicks pass through unhandled.
        if (e.Source is not Button { DataContext: PanicHistoryItem p } || string.IsNullOrEmpty(p.Id)) return;
        WatchRequested?.Invoke(p.Id);
    }

    public event Action<string>? WatchRequested;

    internal void CloseWatchIfHubOwned()
    {
        // Hides only the first overlay found, and only while it watches nothing; an overlay with a
        // watcher of its own stays shown.
        if (this.GetVisualDescendants().OfType<PanicOverlayView>().FirstOrDefault()
                is { Watch: false } watch)
            watch.IsVisible = false;
    }

    private void InitializeComponent()
    {
        Styles.Add(Rule(x => x.OfType<Button>().Class("chip"),
            (TemplatedControl.BackgroundProperty, Res("Canvas2Brush")),
            (TemplatedControl.BorderBrushProperty, Res("EdgeBrush")),
            (TemplatedControl.BorderThicknessProperty, new Thickness(1)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(18)),
            (TemplatedControl.PaddingProperty, new Thickness(14, 7)),
            (MarginProperty, new Thickness(0, 0, 8, 0))));
        Styles.Add(Rule(x => x.OfType<Button>().Class("chip").Class("active"),
            (TemplatedControl.BackgroundProperty, Res("TealTintBrush")),
            (TemplatedControl.BorderBrushProperty, Res("TealBrush"))));
        Styles.Add(Rule(x => x.OfType<Button>().Class("chip").Descendant().OfType<TextBlock>().Class("count"),
            (TextBlock.ForegroundProperty, Res("DimBrush")),
            (MarginProperty, new Thickness(8, 0, 0, 0))));
        Styles.Add(Rule(x => x.OfType<Border>().Class("stat"),
            (Border.BackgroundProperty, Res("Canvas2Brush")),
            (Border.BorderBrushProperty, Res("EdgeSoftBrush")),
            (Border.BorderThicknessProperty, new Thickness(1)),
            (Border.CornerRadiusProperty, new CornerRadius(14)),
            (Decorator.PaddingProperty, new Thickness(16, 12)),
            (MarginProperty, new Thickness(0, 0, 12, 0))));
        Styles.Add(Rule(x => x.OfType<TextBlock>().Class("stat-value"),
            (TextBlock.FontSizeProperty, 24d),
            (TextBlock.FontWeightProperty, FontWeight.SemiBold),
            (TextBlock.ForegroundProperty, Res("BrightBrush"))));
        Styles.Add(Rule(x => x.OfType<TextBlock>().Class("stat-value").Class("err"),
            (TextBlock.ForegroundProperty, Res("ErrBrush"))));
        Styles.Add(Rule(x => x.OfType<TextBlock>().Class("colhead"),
            (TextBlock.FontSizeProperty, 12d),
            (TextBlock.FontWeightProperty, FontWeight.SemiBold),
            (TextBlock.ForegroundProperty, Res("DimBrush"))));
        Styles.Add(Rule(x => x.OfType<TextBlock>().Class("cell"),
            (TextBlock.FontSizeProperty, 13.5),
            (TextBlock.ForegroundProperty, Res("BrightBrush")),
            (TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
            (TextBlock.TextWrappingProperty, TextWrapping.NoWrap),
            (TextBlock.MaxLinesProperty, 1),
            (VerticalAlignmentProperty, VerticalAlignment.Center)));
        Styles.Add(Rule(x => x.OfType<TextBlock>().Class("cell").Class("dim"),
            (TextBlock.ForegroundProperty, Res("DimBrush"))));
        Styles.Add(Rule(x => x.OfType<ListBox>().Class("panic-rows").Descendant().OfType<ListBoxItem>(),
            (TemplatedControl.PaddingProperty, new Thickness(0)),
            (MinHeightProperty, 48d)));
        Styles.Add(Rule(x => x.Is<Control>().Class("col-when"), (WidthProperty, 108d)));
        Styles.Add(Rule(x => x.Is<Control>().Class("col-openfor"), (WidthProperty, 84d)));
        Styles.Add(Rule(x => x.Is<Control>().Class("col-status"), (WidthProperty, 92d)));
        Styles.Add(Rule(x => x.Is<UserControl>().Class("narrow").Descendant().Is<Control>().Class("col-openfor"),
            (IsVisibleProperty, false)));
        Styles.Add(Rule(x => x.Is<UserControl>().Class("narrow").Descendant().OfType<TextBlock>().Class("test-label"),
            (IsVisibleProperty, false)));
        Styles.Add(Rule(x => x.Is<UserControl>().Class("narrow").Descendant().OfType<TextBox>().Class("search"),
            (WidthProperty, 210d)));
        Styles.Add(Rule(x => x.Is<UserControl>().Class("narrow").Descendant().OfType<Border>().Class("detail"),
            (WidthProperty, 270d)));
        Styles.Add(Rule(x => x.OfType<TextBlock>().Class("dlabel"),
            (TextBlock.FontSizeProperty, 12d),
            (TextBlock.FontWeightProperty, FontWeight.SemiBold),
            (TextBlock.ForegroundProperty, Res("DimBrush")),
            (MarginProperty, new Thickness(0, 10, 0, 2))));

        var search = Localize(new TextBox
        {
            Classes = { "search" },
            Width = 260,
            MinHeight = 38,
            VerticalContentAlignment = VerticalAlignment.Center,
            [!TextBox.TextProperty] = new Binding("Query"),
            InnerLeftContent = new MaterialIcon
            {
                Kind = MaterialIconKind.Magnify,
                Width = 18,
                Height = 18,
                Margin = new Thickness(10, 0, 0, 0),
                [!TemplatedControl.ForegroundProperty] = Res("DimBrush"),
            },
        }, TextBox.WatermarkProperty, "panic.history.search");

        var chips = new ItemsControl
        {
            [Grid.ColumnProperty] = 1,
            [!ItemsControl.ItemsSourceProperty] = new Binding("Filters"),
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ItemsPanel = new FuncTemplate<Panel>(BuildChipsPanel),
            ItemTemplate = new FuncDataTemplate<PanicFilterChip>((_, _) => BuildChipTemplate()),
        };

        var test = Localize(new Button
        {
            [Grid.ColumnProperty] = 2,
            Classes = { "secondary" },
            [!Button.CommandProperty] = new Binding("TestSoundCommand"),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    Icon(MaterialIconKind.VolumeHigh, 18),
                    Localize(new TextBlock
                    {
                        Classes = { "test-label" },
                        VerticalAlignment = VerticalAlignment.Center,
                    }, TextBlock.TextProperty, "panic.test.button"),
                },
            },
        }, ToolTip.TipProperty, "panic.test.tip");

        var toolbar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 0, 0, 14),
            Children = { search, chips, test },
        };

        var banner = new Border
        {
            [Grid.RowProperty] = 1,
            Classes = { "banner", "err" },
            Margin = new Thickness(0, 0, 0, 14),
            [!IsVisibleProperty] = new Binding("ErrorMessage") { Converter = ObjectConverters.IsNotNull },
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children =
                {
                    new MaterialIcon
                    {
                        Kind = MaterialIconKind.AlertCircleOutline,
                        Width = 18,
                        Height = 18,
                        [!TemplatedControl.ForegroundProperty] = Res("ErrBrush"),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 1,
                        Classes = { "body" },
                        Margin = new Thickness(12, 0, 12, 0),
                        TextWrapping = TextWrapping.Wrap,
                        VerticalAlignment = VerticalAlignment.Center,
                        [!TextBlock.TextProperty] = new Binding("ErrorMessage"),
                    },
                    Localize(new Button
                    {
                        [Grid.ColumnProperty] = 2,
                        Classes = { "secondary" },
                        [!Button.CommandProperty] = new Binding("RefreshCommand"),
                    }, ContentControl.ContentProperty, "common.retry"),
                },
            },
        };

        var openValue = StatValue("OpenText");
        openValue.BindClass("err", new Binding("HasOpen"), null!);

        var stats = new UniformGrid
        {
            [Grid.RowProperty] = 2,
            Columns = 4,
            Margin = new Thickness(0, 0, -12, 14),
            [!IsVisibleProperty] = new Binding("!IsEmpty"),
            Children =
            {
                Stat("panic.stat.total", StatValue("TotalText")),
                Stat("panic.stat.open", openValue),
                Stat("panic.stat.month", StatValue("MonthText")),
                Stat("panic.stat.average", StatValue("AverageText")),
            },
        };

        var loading = new ProgressBar
        {
            [Grid.RowProperty] = 3,
            IsIndeterminate = true,
            VerticalAlignment = VerticalAlignment.Top,
            [!IsVisibleProperty] = new Binding("IsLoading"),
        };

        var empty = new StackPanel
        {
            [Grid.RowProperty] = 3,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            [!IsVisibleProperty] = new Binding("IsEmpty"),
            Children =
            {
                new MaterialIcon
                {
                    Kind = MaterialIconKind.ShieldCheckOutline,
                    Width = 44,
                    Height = 44,
                    [!TemplatedControl.ForegroundProperty] = Res("OkBrush"),
                },
                Localize(new TextBlock
                {
                    Classes = { "h3" },
                    HorizontalAlignment = HorizontalAlignment.Center,
                }, TextBlock.TextProperty, "panic.empty.title"),
                Localize(new TextBlock
                {
                    Classes = { "body", "muted" },
                    HorizontalAlignment = HorizontalAlignment.Center,
                }, TextBlock.TextProperty, "panic.empty.body"),
            },
        };

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
            Margin = new Thickness(18, 12, 18, 10),
            Children =
            {
                Localize(new TextBlock { Classes = { "colhead" } }, TextBlock.TextProperty, "panic.col.raised_by"),
                Localize(new TextBlock
                {
                    [Grid.ColumnProperty] = 1,
                    Classes = { "colhead", "col-when" },
                }, TextBlock.TextProperty, "panic.col.when"),
                Localize(new TextBlock
                {
                    [Grid.ColumnProperty] = 2,
                    Classes = { "colhead", "col-openfor" },
                }, TextBlock.TextProperty, "panic.col.open_for"),
                Localize(new TextBlock
                {
                    [Grid.ColumnProperty] = 3,
                    Classes = { "colhead", "col-status" },
                }, TextBlock.TextProperty, "panic.col.status"),
            },
        };

        var rows = new ListBox
        {
            Classes = { "panic-rows" },
            Background = Brushes.Transparent,
            [!ItemsControl.ItemsSourceProperty] = new Binding("Rows"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("Selected"),
            ItemTemplate = new FuncDataTemplate<PanicHistoryItem>((_, _) => BuildHistoryRow()),
        };

        var table = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(0),
            ClipToBounds = true,
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                Children =
                {
                    header,
                    new Border
                    {
                        [Grid.RowProperty] = 1,
                        [!Border.BorderBrushProperty] = Res("EdgeSoftBrush"),
                        BorderThickness = new Thickness(0, 1, 0, 0),
                        Child = new Panel
                        {
                            Children =
                            {
                                rows,
                                Localize(new TextBlock
                                {
                                    Classes = { "body", "muted" },
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    [!IsVisibleProperty] = new Binding("NoMatches"),
                                }, TextBlock.TextProperty, "panic.history.no_matches"),
                            },
                        },
                    },
                },
            },
        };

        var status = new Border
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "pill" },
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8, 2, 0, 0),
            Child = new TextBlock { [!TextBlock.TextProperty] = new Binding("StatusText") },
        };
        status.BindClass("ok", new Binding("IsResolved"), null!);
        status.BindClass("err", new Binding("IsOpen"), null!);

        var map = new Button
        {
            Classes = { "link" },
            Padding = new Thickness(0),
            Margin = new Thickness(0, 4, 0, 0),
            [!IsVisibleProperty] = new Binding("HasLocation"),
            [!ToolTip.TipProperty] = new Binding("MapUrl"),
            [!Button.CommandProperty] = FromView("OpenMapCommand"),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children =
                {
                    Localize(new TextBlock(), TextBlock.TextProperty, "panic.map.open"),
                    Icon(MaterialIconKind.OpenInNew, 14),
                },
            },
        };

        var resolve = new Button
        {
            Classes = { "danger" },
            Margin = new Thickness(0, 16, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            [!IsVisibleProperty] = new Binding("IsOpen"),
            [!Button.CommandProperty] = FromView("ResolveSelectedCommand"),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    Icon(MaterialIconKind.CheckCircleOutline, 18),
                    Localize(new TextBlock
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                    }, TextBlock.TextProperty, "panic.resolve.button"),
                },
            },
        };

        var detail = new Border
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "card", "detail" },
            Width = 310,
            Margin = new Thickness(14, 0, 0, 0),
            Padding = new Thickness(20),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new Panel
            {
                Children =
                {
                    Localize(new TextBlock
                    {
                        Classes = { "body", "muted" },
                        TextWrapping = TextWrapping.Wrap,
                        [!IsVisibleProperty] = new Binding("!HasSelection"),
                    }, TextBlock.TextProperty, "panic.detail.pick"),
                    new StackPanel
                    {
                        [!DataContextProperty] = new Binding("Selected"),
                        [!IsVisibleProperty] = FromView("HasSelection"),
                        Children =
                        {
                            new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        Classes = { "h3" },
                                        TextWrapping = TextWrapping.Wrap,
                                        [!TextBlock.TextProperty] = new Binding("Name"),
                                    },
                                    status,
                                },
                            },
                            Localize(new TextBlock { Classes = { "dlabel" } }, TextBlock.TextProperty, "panic.detail.raised"),
                            DetailBody("RaisedLong"),
                            Localize(new TextBlock { Classes = { "dlabel" } }, TextBlock.TextProperty, "panic.detail.note"),
                            DetailBody("NoteOrDash"),
                            Localize(new TextBlock { Classes = { "dlabel" } }, TextBlock.TextProperty, "panic.detail.location"),
                            new SelectableTextBlock
                            {
                                Classes = { "body" },
                                [!TextBlock.TextProperty] = new Binding("LocationText"),
                            },
                            map,
                            Localize(new TextBlock { Classes = { "dlabel" } }, TextBlock.TextProperty, "panic.detail.outcome"),
                            DetailBody("ResolvedText"),
                            resolve,
                        },
                    },
                },
            },
        };

        var body = new Grid
        {
            [Grid.RowProperty] = 3,
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            [!IsVisibleProperty] = new Binding("!IsEmpty"),
            Children = { table, detail },
        };

        var main = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
            [!MaxWidthProperty] = Res("ContentMaxWidth"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 4, 0, 0),
            Children = { toolbar, banner, stats, loading, empty, body },
        };

        var overlay = new PanicOverlayView
        {
            Watch = false,
            [!DataContextProperty] = new Binding("DesignOverlay"),
            [!PanicOverlayView.OverLockProperty] = FromView("DesignOverLock"),
        };

        Content = new Panel
        {
            Children =
            {
                main,
                new Panel
                {
                    [!IsVisibleProperty] = new Binding("DesignOverlay") { Converter = ObjectConverters.IsNotNull },
                    Children = { overlay },
                },
            },
        };
    }

    /// <summary>
    /// Each tuple becomes one Setter, added in the order given.
    /// </summary>
    private static Style Rule(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object Value)[] setters)
    {
        var style = new Style(selector);
        foreach (var (property, value) in setters)
            style.Setters.Add(new Setter(property, value));
        return style;
    }

    private static DynamicResourceExtension Res(string key) => new(key);

    /// <summary>
    /// Inside the detail pane the DataContext is the selected row, so this climbs to the nearest
    /// UserControl ancestor and reads DataContext plus the given path from there.
    /// </summary>
    private static Binding FromView(string path) => new("DataContext." + path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
    };

    private static T Localize<T>(T target, AvaloniaProperty property, string key) where T : AvaloniaObject
    {
        // A binding result is bound so the text can follow later changes; any other value is set
        // once.
        var value = new TExtension(key).ProvideValue(null!);
        if (value is IBinding binding) target.Bind(property, binding);
        else target.SetValue(property, value);
        return target;
    }

    private static MaterialIcon Icon(MaterialIconKind kind, double size) => new()
    {
        Kind = kind,
        Width = size,
        Height = size,
    };

    private static TextBlock StatValue(string path) => new()
    {
        Classes = { "stat-value" },
        [!TextBlock.TextProperty] = new Binding(path),
    };

    private static Border Stat(string captionKey, TextBlock value) => new()
    {
        Classes = { "stat" },
        Child = new StackPanel
        {
            Spacing = 2,
            Children =
            {
                Localize(new TextBlock { Classes = { "caption" } }, TextBlock.TextProperty, captionKey),
                value,
            },
        },
    };

    private static TextBlock DetailBody(string path) => new()
    {
        Classes = { "body" },
        TextWrapping = TextWrapping.Wrap,
        [!TextBlock.TextProperty] = new Binding(path),
    };
}
