/*
 * Builds the attendance admin page in code: InitializeComponent registers local styles and a data
 * template, then stacks an error banner, a busy bar, a ratios card and a windows card inside a
 * scroll viewer. Each changing part is bound by a path string to the DataContext (names such as
 * HasRatios, WindowRows and SaveCommand), so the view model must expose exactly those names. The
 * layout code keeps no fields of its own. The static helpers at the end each return their
 * argument, so a single call can add style classes, attach a binding and apply a translation.
 * Colors and fonts come from dynamic resources, so a theme change repaints the page without
 * rebuilding it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using ZalvoVo.Desktop.Core.Localization;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Admin.Attendance;

/// Admin attendance: live ratios (clocked / on shift, per brand) and an editor for the attendance windows.
public partial class AdminAttendanceView : UserControl
{
    /// <summary>
    /// The template is registered on the view itself, so any RatioCell shown as content below it is
    /// drawn by CreateRatioCellView. The lambda ignores its arguments and builds a new control for
    /// each cell. The page's width is capped by the ContentMaxWidth resource, and the top banner
    /// appears only while Error is not null.
    /// </summary>
    private void InitializeComponent()
    {
        AddStyles();
        DataTemplates.Add(new FuncDataTemplate<RatioCell>((_, _) => CreateRatioCellView()));

        var page = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Spacing = 18,
            Margin = new Thickness(0, 4, 14, 16),
        };
        page.Bind(MaxWidthProperty, new DynamicResourceExtension("ContentMaxWidth"));

        page.Children.Add(CreateErrorBanner(new Binding("Error") { Converter = ObjectConverters.IsNotNull }, "Error"));
        page.Children.Add(Bound(new ProgressBar { IsIndeterminate = true, Height = 3, MinHeight = 3 },
            Visual.IsVisibleProperty, new Binding("IsBusy")));
        page.Children.Add(CreateRatiosCard());
        page.Children.Add(CreateWindowsCard());

        Content = new ScrollViewer { Content = page };
    }

    /// <summary>
    /// Every style here is selected by class name, and the builders below attach those names
    /// through WithClasses. A control only gets this look if its class string matches exactly.
    /// </summary>
    private void AddStyles()
    {
        // Time boxes are capped at 5 characters, which is enough for a value like "08:30". The
        // MinWidth of 0 lets the boxes shrink to the 110-pixel grid columns they sit in.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("time"))
        {
            Setters =
            {
                new Setter(TextBox.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(TemplatedControl.FontFamilyProperty, new DynamicResourceExtension("MonoFont")),
                new Setter(TextBox.MaxLengthProperty, 5),
                new Setter(Layoutable.MinWidthProperty, 0d),
            },
        });
        // This style reaches into the TextBox template and recolors only the border part named
        // PART_BorderElement. It therefore relies on the theme's TextBox template containing a
        // Border with that name; without one, the invalid state shows nothing.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("time").Class("invalid").Template().OfType<Border>().Name("PART_BorderElement"))
        {
            Setters = { new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("ErrBrush")) },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("daycell"))
        {
            Setters =
            {
                new Setter(Decorator.PaddingProperty, new Thickness(4, 10, 4, 10)),
                new Setter(Layoutable.MarginProperty, new Thickness(3, 0, 3, 0)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
            },
        });
        // The style matches only a daycell that also carries the today class, and adds a tint on
        // top of the base daycell padding and corners.
        Styles.Add(new Style(x => x.OfType<Border>().Class("daycell").Class("today"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TealTintBrush")) },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("tablerow"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("EdgeSoftBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0)),
            },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("kind"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 32d),
                new Setter(Layoutable.HeightProperty, 32d),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TealTintBrush")),
            },
        });
        // Icons inside a kind tile take their color from this descendant style. Their color is set
        // here because CreateCardHeader creates those icons without a brush key, and a locally
        // bound Foreground would override this setter.
        Styles.Add(new Style(x => x.OfType<Border>().Class("kind").Descendant().OfType<MaterialIcon>())
        {
            Setters = { new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TealBrightBrush")) },
        });
    }

    /// <summary>
    /// The ratios card has a header with two summary pills, error and warning banners, an empty
    /// state, and a table of brand rows under day headers, followed by a legend.
    /// </summary>
    private Control CreateRatiosCard()
    {
        var pills = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(pills, 2);
        pills.Bind(Visual.IsVisibleProperty, new Binding("HasRatios"));
        // Both pills show the same RatioSummary text, but one is bound to HasBreaches and the
        // other to its negation. Exactly one pill is visible at a time, styled either err or ok.
        pills.Children.Add(CreatePill(new Binding("HasBreaches"), "RatioSummary", "pill", "err"));
        pills.Children.Add(CreatePill(new Binding("!HasBreaches"), "RatioSummary", "pill", "ok"));

        var body = new StackPanel { Spacing = 16 };
        body.Children.Add(CreateCardHeader(MaterialIconKind.AccountGroup, "admin-attendance.ratios.title", "admin-attendance.ratios.body", pills));
        body.Children.Add(CreateErrorBanner(new Binding("HasRatiosError"), "RatiosError"));
        body.Children.Add(CreateNoteBanner(new Binding("HasRatiosWarning"), MaterialIconKind.CloudAlert, "WarnBrush",
            Bound(new TextBlock(), TextBlock.TextProperty, new Binding("RatiosWarning")), "banner", "warn"));

        // The empty state and the table use separate flags (ShowRatiosEmpty and HasRatios), so the
        // view model decides whether both can be visible at once.
        var empty = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 6,
            Margin = new Thickness(0, 18, 0, 18),
        };
        empty.Bind(Visual.IsVisibleProperty, new Binding("ShowRatiosEmpty"));
        empty.Children.Add(CreateIcon(MaterialIconKind.PauseCircleOutline, 28, "FaintBrush"));
        empty.Children.Add(Localize(WithClasses(new TextBlock { HorizontalAlignment = HorizontalAlignment.Center }, "body", "muted"),
            TextBlock.TextProperty, "admin-attendance.ratios.empty"));
        body.Children.Add(empty);

        var table = new StackPanel();
        table.Bind(Visual.IsVisibleProperty, new Binding("HasRatios"));

        // The setting label takes 1.5 of 6.5 star units, about 23% of the width, and the day
        // headers fill the remaining 5 units.
        var headerRow = new Grid { ColumnDefinitions = new ColumnDefinitions("1.5*,5*"), Margin = new Thickness(0, 0, 0, 6) };
        headerRow.Children.Add(Localize(WithClasses(new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 2),
        }, "label"), TextBlock.TextProperty, "admin-attendance.ratios.col_setting"));
        // The panel and the per-day header visuals are both delegated to RatioTemplates, the same
        // helper that builds each brand row. The template lambdas ignore their arguments.
        var dayHeaders = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => RatioTemplates.BuildDaysPanel(null!)),
            ItemTemplate = new FuncDataTemplate<DayHeader>((_, _) => RatioTemplates.BuildDayHeader(null!)),
        };
        Grid.SetColumn(dayHeaders, 1);
        dayHeaders.Bind(ItemsControl.ItemsSourceProperty, new Binding("DayHeaders"));
        headerRow.Children.Add(dayHeaders);
        table.Children.Add(headerRow);

        table.Children.Add(Bound(new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<BrandRatioRow>((_, _) => RatioTemplates.BuildBrandRatioRow(null!)),
        }, ItemsControl.ItemsSourceProperty, new Binding("BrandRows")));

        // The first two legend entries are text only, and the last two pair an icon with the brush
        // that matches its meaning. The WrapPanel lets entries flow onto a new line when the card
        // is narrow.
        var legend = new WrapPanel();
        legend.Children.Add(CreateLegendText("admin-attendance.ratios.legend_ratio"));
        legend.Children.Add(CreateLegendText("admin-attendance.ratios.legend_closed"));
        legend.Children.Add(CreateLegendItem(MaterialIconKind.AccountOff, "FaintBrush", "admin-attendance.ratios.legend_no_children"));
        legend.Children.Add(CreateLegendItem(MaterialIconKind.AlertOutline, "ErrBrush", "admin-attendance.ratios.legend_no_staff"));
        table.Children.Add(WithClasses(new Border { Padding = new Thickness(0, 12, 0, 0), Child = legend }, "tablerow"));
        body.Children.Add(table);

        return WithClasses(new Border { Padding = new Thickness(22, 20, 22, 20), Child = body }, "card");
    }

    /// <summary>
    /// The windows card has a header with a scope pill, banners for errors, read-only mode and
    /// default values, a loading line, the editable window rows, and a row of hints and buttons at
    /// the bottom.
    /// </summary>
    private Control CreateWindowsCard()
    {
        var scope = WithClasses(new Border
        {
            VerticalAlignment = VerticalAlignment.Top,
            Child = Localize(new TextBlock(), TextBlock.TextProperty, "admin-attendance.windows.scope"),
        }, "pill", "teal");
        Grid.SetColumn(scope, 2);

        var body = new StackPanel { Spacing = 16 };
        body.Children.Add(CreateCardHeader(MaterialIconKind.ClockTimeFourOutline, "admin-attendance.windows.title", "admin-attendance.windows.body", scope));
        body.Children.Add(CreateErrorBanner(new Binding("HasWindowsError"), "WindowsError"));
        // The lock banner binds to the negation of CanEditWindows, so it shows exactly when
        // editing is not allowed.
        body.Children.Add(CreateNoteBanner(new Binding("!CanEditWindows"), MaterialIconKind.LockOutline, "TealBrightBrush",
            Localize(new TextBlock(), TextBlock.TextProperty, "admin-attendance.windows.readonly"), "banner"));
        body.Children.Add(CreateNoteBanner(new Binding("UsingDefaults"), MaterialIconKind.InformationOutline, "WarnBrush",
            Localize(new TextBlock(), TextBlock.TextProperty, "admin-attendance.windows.defaults"), "banner", "warn"));

        var loading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        loading.Bind(Visual.IsVisibleProperty, new Binding("IsWindowsLoading"));
        var loadingIcon = CreateIcon(MaterialIconKind.ClockOutline, 16, "FaintBrush");
        loadingIcon.VerticalAlignment = VerticalAlignment.Center;
        loading.Children.Add(loadingIcon);
        loading.Children.Add(Localize(WithClasses(new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        }, "caption", "muted"), TextBlock.TextProperty, "admin-attendance.windows.loading"));
        body.Children.Add(loading);

        var windows = new StackPanel();
        windows.Bind(Visual.IsVisibleProperty, new Binding("HasWindows"));
        // The column widths are: flexible window name, 110 pixels for opens, a 28-pixel gap, and
        // 110 pixels for closes. The header fills columns 0, 1 and 3 and leaves column 2 empty.
        var columns = new Grid { ColumnDefinitions = new ColumnDefinitions("*,110,28,110"), Margin = new Thickness(0, 0, 0, 8) };
        columns.Children.Add(Localize(WithClasses(new TextBlock(), "label"), TextBlock.TextProperty, "admin-attendance.windows.col_window"));
        var opens = Localize(WithClasses(new TextBlock { HorizontalAlignment = HorizontalAlignment.Center }, "label"),
            TextBlock.TextProperty, "admin-attendance.windows.col_opens");
        Grid.SetColumn(opens, 1);
        columns.Children.Add(opens);
        var closes = Localize(WithClasses(new TextBlock { HorizontalAlignment = HorizontalAlignment.Center }, "label"),
            TextBlock.TextProperty, "admin-attendance.windows.col_closes");
        Grid.SetColumn(closes, 3);
        columns.Children.Add(closes);
        windows.Children.Add(columns);
        windows.Children.Add(Bound(new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<WindowRow>((_, _) => BuildWindowRow()),
        }, ItemsControl.ItemsSourceProperty, new Binding("WindowRows")));
        body.Children.Add(windows);

        var actions = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        actions.Bind(Visual.IsVisibleProperty, new Binding("ShowWindowActions"));

        // The validation message and the format hint share one spot. HasValidationError and its
        // negation make one replace the other.
        var hints = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        var validation = WithClasses(new TextBlock { TextWrapping = TextWrapping.Wrap }, "error");
        validation.Bind(TextBlock.TextProperty, new Binding("ValidationError"));
        validation.Bind(Visual.IsVisibleProperty, new Binding("HasValidationError"));
        hints.Children.Add(validation);
        var formatHint = Localize(WithClasses(new TextBlock { TextWrapping = TextWrapping.Wrap }, "caption", "faint"),
            TextBlock.TextProperty, "admin-attendance.windows.format_hint");
        formatHint.Bind(Visual.IsVisibleProperty, new Binding("!HasValidationError"));
        hints.Children.Add(formatHint);
        actions.Children.Add(hints);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        Grid.SetColumn(buttons, 1);
        // The reset button is hidden entirely whenever CanReset is false, rather than left visible
        // and disabled.
        var reset = WithClasses(new Button(), "ghost");
        reset.Bind(Visual.IsVisibleProperty, new Binding("CanReset"));
        reset.Bind(Button.CommandProperty, new Binding("ResetCommand"));
        Localize(reset, ContentControl.ContentProperty, "admin-attendance.windows.reset");
        buttons.Children.Add(reset);

        // The button's enabled state follows SaveCommand's CanExecute, as with any command bound
        // to an Avalonia button.
        var save = WithClasses(new Button(), "primary");
        save.Bind(Button.CommandProperty, new Binding("SaveCommand"));
        Localize(save, ToolTip.TipProperty, "admin-attendance.windows.save_tip");
        // The Panel places both labels in the same cell, and the IsSaving binding and its negation
        // show one label at a time. This swaps "save" for "saving" without rebuilding the button
        // content.
        var saveContent = new Panel();
        saveContent.Children.Add(Bound(Localize(new TextBlock(), TextBlock.TextProperty, "common.save"),
            Visual.IsVisibleProperty, new Binding("!IsSaving")));
        saveContent.Children.Add(Bound(Localize(new TextBlock(), TextBlock.TextProperty, "admin-attendance.windows.saving"),
            Visual.IsVisibleProperty, new Binding("IsSaving")));
        save.Content = saveContent;
        buttons.Children.Add(save);
        actions.Children.Add(buttons);
        body.Children.Add(actions);

        return WithClasses(new Border { Padding = new Thickness(22, 20, 22, 20), Child = body }, "card");
    }

    /// <summary>
    /// The header grid has three columns: icon tile, title with body text, and a trailing control.
    /// The trailing control is added as it is, so callers must set Grid.Column to 2 on it first,
    /// which both callers do. Without that, it would land in column 0 over the icon.
    /// </summary>
    private static Control CreateCardHeader(MaterialIconKind kind, string titleKey, string bodyKey, Control trailing)
    {
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        // The local Width and Height of 38 override the 32 set by the kind style, because local
        // values take precedence over style setters.
        header.Children.Add(WithClasses(new Border
        {
            VerticalAlignment = VerticalAlignment.Top,
            Width = 38,
            Height = 38,
            Child = CreateIcon(kind, 20),
        }, "kind"));

        var texts = new StackPanel { Margin = new Thickness(14, 0, 12, 0), Spacing = 4 };
        Grid.SetColumn(texts, 1);
        texts.Children.Add(Localize(WithClasses(new TextBlock(), "h3"), TextBlock.TextProperty, titleKey));
        texts.Children.Add(Localize(WithClasses(new TextBlock { TextWrapping = TextWrapping.Wrap }, "caption", "muted"),
            TextBlock.TextProperty, bodyKey));
        header.Children.Add(texts);

        header.Children.Add(trailing);
        return header;
    }

    /// <summary>
    /// The banner's text comes from textPath, and its visibility comes from the binding the caller
    /// passes in. The retry button always binds to RefreshCommand, so every error banner triggers
    /// the same refresh, whichever section failed.
    /// </summary>
    private static Control CreateErrorBanner(IBinding visible, string textPath)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        var icon = CreateIcon(MaterialIconKind.AlertCircleOutline, 18, "ErrBrush");
        icon.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(icon);

        var text = WithClasses(new TextBlock
        {
            Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        }, "body");
        Grid.SetColumn(text, 1);
        text.Bind(TextBlock.TextProperty, new Binding(textPath));
        grid.Children.Add(text);

        var retry = WithClasses(new Button(), "secondary");
        Grid.SetColumn(retry, 2);
        retry.Bind(Button.CommandProperty, new Binding("RefreshCommand"));
        Localize(retry, ContentControl.ContentProperty, "common.retry");
        grid.Children.Add(retry);

        return Bound(WithClasses(new Border { Child = grid }, "banner", "err"), Visual.IsVisibleProperty, visible);
    }

    /// <summary>
    /// The caller's TextBlock is changed in place: the body class is added to any classes it
    /// already has, and its column, margin, alignment and wrapping are set. The classes parameter
    /// styles the outer border, for example "banner" alone or "banner" and "warn".
    /// </summary>
    private static Control CreateNoteBanner(IBinding visible, MaterialIconKind kind, string brushKey, TextBlock text, params string[] classes)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var icon = CreateIcon(kind, 18, brushKey);
        icon.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(icon);

        Grid.SetColumn(text, 1);
        text.Classes.Add("body");
        text.Margin = new Thickness(12, 0, 0, 0);
        text.VerticalAlignment = VerticalAlignment.Center;
        text.TextWrapping = TextWrapping.Wrap;
        grid.Children.Add(text);

        return Bound(WithClasses(new Border { Child = grid }, classes), Visual.IsVisibleProperty, visible);
    }

    /// <summary>
    /// A pill is a Border with the given classes. It wraps a TextBlock bound to textPath and is
    /// shown or hidden by the visible binding.
    /// </summary>
    private static Control CreatePill(IBinding visible, string textPath, params string[] classes) =>
        Bound(WithClasses(new Border
        {
            Child = Bound(new TextBlock(), TextBlock.TextProperty, new Binding(textPath)),
        }, classes), Visual.IsVisibleProperty, visible);

    /// <summary>
    /// The right margin of 20 and bottom margin of 4 act as spacing between entries and between
    /// wrapped lines in the legend's WrapPanel.
    /// </summary>
    private static TextBlock CreateLegendText(string key) =>
        Localize(WithClasses(new TextBlock
        {
            Margin = new Thickness(0, 0, 20, 4),
            VerticalAlignment = VerticalAlignment.Center,
        }, "caption", "faint"), TextBlock.TextProperty, key);

    private static Control CreateLegendItem(MaterialIconKind kind, string brushKey, string key)
    {
        var item = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 0, 20, 4),
        };
        item.Children.Add(CreateIcon(kind, 14, brushKey));
        item.Children.Add(Localize(WithClasses(new TextBlock { VerticalAlignment = VerticalAlignment.Center }, "caption", "faint"),
            TextBlock.TextProperty, key));
        return item;
    }

    /// <summary>
    /// When brushKey is null, Foreground is left unset, so a style or an inherited value decides
    /// the color. The icons in the kind tiles depend on this.
    /// </summary>
    private static MaterialIcon CreateIcon(MaterialIconKind kind, double size, string? brushKey = null)
    {
        var icon = new MaterialIcon { Kind = kind, Width = size, Height = size };
        if (brushKey != null)
            icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension(brushKey));
        return icon;
    }

    /// <summary>
    /// Both kinds of result from TExtension are handled. A returned IBinding is attached, so the
    /// property follows that binding's updates, and any other value is set once with SetValue.
    /// </summary>
    private static T Localize<T>(T target, AvaloniaProperty property, string key) where T : AvaloniaObject
    {
        var value = new TExtension(key).ProvideValue(null!);
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
        return target;
    }

    /// <summary>
    /// The helper returns its target so that a binding can be attached inline while a control is
    /// being built and added.
    /// </summary>
    private static T Bound<T>(T target, AvaloniaProperty property, IBinding binding) where T : AvaloniaObject
    {
        target.Bind(property, binding);
        return target;
    }

    /// <summary>
    /// The helper adds the classes in the order given and returns the same element, so it can be
    /// nested inside Localize and Bound calls.
    /// </summary>
    private static T WithClasses<T>(T element, params string[] classes) where T : StyledElement
    {
        element.Classes.AddRange(classes);
        return element;
    }
}
