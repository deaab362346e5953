/*
 * Builds the region step's whole visual tree in code: a header, three settings cards (time zone,
 * date format, clock and week start), a compact preview strip and a side preview card. Nearly
 * every displayed value is bound by path to the DataContext, so the view keeps no state of its
 * own. Localized strings go through Localize, and theme values are dynamic resources. Elements
 * that other code looks up by name are registered in a local NameScope that is attached and
 * completed only at the end of InitializeLayout. The small static helpers each return one freshly
 * built control, so every call yields a separate instance that can sit in a different parent.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using ZalvoVo.Desktop.Core.Localization;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Setup.Steps.Device;

/// <summary>Device step - region: searchable time-zone list, date format, clock and week start.</summary>
public partial class RegionStepView : UserControl
{
    /// <summary>
    /// Everything is built locally and attached once at the end: Content is replaced by a single
    /// ScrollViewer, and the name scope is set last.
    /// </summary>
    private void InitializeLayout()
    {
        // Collects the named elements. Setting Name on a control built in code does not register
        // it anywhere, so each named element is also passed to Register below.
        var names = new NameScope();

        // Adds the rtlfallback class to this control while the DataContext's IsRtlFallback is true
        // and removes it otherwise. No anchor is passed.
        this.BindClass("rtlfallback", new Binding("IsRtlFallback"), null!);
        // Unlike the other bindings, this one reads IsRightToLeft from Loc.Instance rather than
        // the DataContext, and the converter turns it into a FlowDirection for the whole step.
        this.Bind(FlowDirectionProperty, new Binding("IsRightToLeft")
        {
            Source = Loc.Instance,
            Converter = DeviceConverters.FlowDirection,
        });

        // Base look for the Border elements that carry the day class, as used for the week-day
        // cells of the preview.
        Styles.Add(new Style(x => x.OfType<Border>().Class("day"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 34d),
                new Setter(Border.CornerRadiusProperty, Resource("RadiusSm")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 4, 0)),
                new Setter(Border.BackgroundProperty, Resource("Canvas3Brush")),
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("day").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11.5),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, Resource("DimBrush")),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.NoWrap),
            }
        });
        // Weekend and today are added after the base day styles, so their setters win over the
        // base setters on cells that also carry those classes.
        Styles.Add(new Style(x => x.OfType<Border>().Class("day").Class("weekend").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("FaintBrush")),
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("day").Class("today"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("TealBrush")),
            }
        });
        // This is the last style added, so a cell that is both weekend and today gets OnTealBrush
        // text rather than FaintBrush.
        Styles.Add(new Style(x => x.OfType<Border>().Class("day").Class("today").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("OnTealBrush")),
            }
        });

        // Header
        var lead = LocalizedText("setup-device.region.lead", "lead");
        // Caps the lead paragraph's line length while the page itself can grow up to
        // ContentMaxWidth.
        lead.MaxWidth = 640;
        lead.HorizontalAlignment = HorizontalAlignment.Left;
        var header = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                LocalizedText("setup-device.region.eyebrow", "section", "accent"),
                LocalizedText("setup-device.region.title", "step-title"),
                lead,
            }
        };

        // Time zone card
        var zoneSummary = new StackPanel
        {
            Margin = new Thickness(14, 0, 12, 0),
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                LocalizedText("setup-device.region.zone_label", "caption", "faint"),
                BoundText("ZoneTitle", "h3"),
                BoundText("ZoneSubtitle", "caption"),
            }
        };
        // The Auto,*,Auto row puts the badge in column 0 by default, this summary in the
        // stretching column 1 and the button in column 2.
        Grid.SetColumn(zoneSummary, 1);

        // The two labels are bound to IsZonePickerOpen and its negation, so exactly one is
        // visible. They share one Panel, which makes the button read Change or Done without
        // swapping its content.
        var changeLabel = LocalizedText("setup-device.region.zone_change");
        changeLabel.Bind(IsVisibleProperty, new Binding("!IsZonePickerOpen"));
        var doneLabel = LocalizedText("setup-device.region.zone_done");
        doneLabel.Bind(IsVisibleProperty, new Binding("IsZonePickerOpen"));
        var changeButton = new Button
        {
            Classes = { "secondary" },
            VerticalAlignment = VerticalAlignment.Center,
            Content = new Panel { Children = { changeLabel, doneLabel } },
        };
        Grid.SetColumn(changeButton, 2);
        // The same command both opens and closes the picker; the labels above only reflect the
        // resulting IsZonePickerOpen.
        changeButton.Bind(Button.CommandProperty, new Binding("ToggleZonePickerCommand"));

        var zoneRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Children = { Badge(MaterialIconKind.Earth), zoneSummary, changeButton }
        };

        var warnIcon = Icon(MaterialIconKind.AlertOutline, 18, "WarnBrush");
        warnIcon.Margin = new Thickness(0, 1, 10, 0);
        warnIcon.VerticalAlignment = VerticalAlignment.Top;
        var warnText = BoundText("ZoneWarning", "body");
        Grid.SetColumn(warnText, 1);
        var zoneWarning = new Border
        {
            Classes = { "banner", "warn" },
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children = { warnIcon, warnText }
            }
        };
        // The banner is shown only while ZoneWarning is not null. An empty string still counts as
        // not null and would show an empty banner.
        zoneWarning.Bind(IsVisibleProperty, new Binding("ZoneWarning") { Converter = ObjectConverters.IsNotNull });

        // The zone search box: Enter applies the highlighted match, Escape clears the search.
        var searchIcon = Icon(MaterialIconKind.Magnify, 18, "FaintBrush");
        searchIcon.Margin = new Thickness(10, 0, 0, 0);
        // The search icon sits inside the box on its leading side. The name is registered by hand,
        // as with the other named elements.
        var zoneSearch = new TextBox { Name = "ZoneSearch", InnerLeftContent = searchIcon };
        names.Register("ZoneSearch", zoneSearch);
        // TextBox.Text binds two-way by default, so every keystroke updates ZoneQuery, which the
        // view model is expected to use to filter VisibleZones.
        zoneSearch.Bind(TextBox.TextProperty, new Binding("ZoneQuery"));
        Localize(zoneSearch, TextBox.WatermarkProperty, "setup-device.region.zone_search");
        Localize(zoneSearch, AutomationProperties.NameProperty, "setup-device.region.zone_search");
        var applyMatch = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
        // A KeyBinding is not in the visual tree and has no DataContext; the path goes through the
        // text box's DataContext.
        applyMatch.Bind(KeyBinding.CommandProperty, new Binding("DataContext.PickFirstZoneCommand") { Source = zoneSearch });
        zoneSearch.KeyBindings.Add(applyMatch);
        var clearSearch = new KeyBinding { Gesture = KeyGesture.Parse("Escape") };
        // Escape uses the same DataContext detour as the Enter binding above.
        clearSearch.Bind(KeyBinding.CommandProperty, new Binding("DataContext.EscapeZoneSearchCommand") { Source = zoneSearch });
        zoneSearch.KeyBindings.Add(clearSearch);

        // SelectedItem also binds two-way by default, so clicking a row sets SelectedZoneRow and a
        // change from the view model moves the highlight.
        var zoneList = new ListBox
        {
            Classes = { "options", "tight" },
            ItemTemplate = ZoneOptionTemplate(),
        };
        zoneList.Bind(ItemsControl.ItemsSourceProperty, new Binding("VisibleZones"));
        zoneList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedZoneRow"));
        Localize(zoneList, AutomationProperties.NameProperty, "setup-device.region.zone_label");
        // MaxHeight 260 keeps a long zone list from stretching the card; the ListBox scrolls
        // inside the frame instead.
        var zoneListFrame = new Border
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6),
            MaxHeight = 260,
            Child = zoneList,
        };
        // Resource returns a dynamic resource binding, so these values follow theme changes
        // instead of being read once.
        zoneListFrame.Bind(Border.BorderBrushProperty, Resource("EdgeSoftBrush"));
        zoneListFrame.Bind(Border.CornerRadiusProperty, Resource("RadiusMd"));

        var noMatches = LocalizedText("setup-device.region.zone_none", "caption", "faint");
        // Shown only when the view model reports that the current query matched nothing.
        noMatches.Bind(IsVisibleProperty, new Binding("NoZoneMatches"));

        var useSystem = new Button { Classes = { "link" }, FontSize = 13 };
        // The link is offered only while the zone does not already follow the system setting.
        useSystem.Bind(IsVisibleProperty, new Binding("!FollowsSystem"));
        useSystem.Bind(Button.CommandProperty, new Binding("FollowSystemZoneCommand"));
        Localize(useSystem, ContentControl.ContentProperty, "setup-device.region.zone_use_system");

        var zonePicker = new StackPanel
        {
            Spacing = 10,
            Children = { zoneSearch, zoneListFrame, noMatches, useSystem }
        };
        // Search box, list, empty message and link all hide together when the picker is closed.
        zonePicker.Bind(IsVisibleProperty, new Binding("IsZonePickerOpen"));

        var zoneCard = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(20),
            Child = new StackPanel
            {
                Spacing = 14,
                Children = { zoneRow, zoneWarning, zonePicker }
            }
        };

        // Date format card
        var dateBody = LocalizedText("setup-device.region.date_body", "body", "muted");
        dateBody.FontSize = 13.5;
        var dateHeading = new StackPanel
        {
            Margin = new Thickness(14, 0, 0, 0),
            Spacing = 3,
            Children = { LocalizedText("setup-device.region.date_title", "h3"), dateBody }
        };
        Grid.SetColumn(dateHeading, 1);

        // AutoScrollToSelectedItem is off, so setting SelectedDate does not scroll the options;
        // the item layout comes from DateListPanel.
        var dateList = new ListBox
        {
            Name = "DateList",
            Classes = { "options" },
            AutoScrollToSelectedItem = false,
            ItemsPanel = DateListPanel(),
            ItemTemplate = DateFormatTemplate(),
        };
        names.Register("DateList", dateList);
        dateList.Bind(ItemsControl.ItemsSourceProperty, new Binding("DateOptions"));
        dateList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedDate"));
        Localize(dateList, AutomationProperties.NameProperty, "setup-device.region.date_title");

        var dateCard = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(20),
            Child = new StackPanel
            {
                Spacing = 14,
                Children =
                {
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                        Children = { Badge(MaterialIconKind.CalendarMonth), dateHeading }
                    },
                    dateList,
                }
            }
        };

        // Clock and week start card
        var clockBlock = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 0, 20, 0),
            Children =
            {
                IconHeading(MaterialIconKind.ClockOutline, "setup-device.region.clock_title"),
                SegmentedList("ClockOptions", "SelectedClock", "setup-device.region.clock_title", ClockOptionTemplate()),
                LocalizedText("setup-device.region.clock_body", "caption"),
            }
        };

        // This name is registered so the block can be found by name once the scope is complete.
        var weekBlock = new StackPanel
        {
            Name = "WeekBlock",
            Spacing = 8,
            Children =
            {
                IconHeading(MaterialIconKind.CalendarWeek, "setup-device.region.week_title"),
                SegmentedList("WeekOptions", "SelectedWeek", "setup-device.region.week_title", WeekStartTemplate()),
                LocalizedText("setup-device.region.week_body", "caption"),
            }
        };
        names.Register("WeekBlock", weekBlock);

        // Two equal columns put clock and week start side by side, each taking half the card's
        // width.
        var clockWeek = new UniformGrid
        {
            Name = "ClockWeek",
            Columns = 2,
            Children = { clockBlock, weekBlock }
        };
        names.Register("ClockWeek", clockWeek);

        var clockWeekCard = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(20),
            Child = clockWeek,
        };

        // Stacks the three cards; it has no row or column set, so it sits in the body grid's first
        // cell.
        var settingsColumn = new StackPanel
        {
            Name = "SettingsColumn",
            Spacing = 14,
            Children = { zoneCard, dateCard, clockWeekCard }
        };
        names.Register("SettingsColumn", settingsColumn);

        // Compact preview strip, shown instead of the side card on narrow layouts
        var stripSummary = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { PreviewHeading(), PreviewTime(34, -0.4) }
        };
        // The zone caption in the strip is kept to one line and cut with an ellipsis, because the
        // strip has less width than the side card.
        var stripZone = BoundText("PreviewZone", "caption", "faint");
        stripZone.TextTrimming = TextTrimming.CharacterEllipsis;
        stripZone.TextWrapping = TextWrapping.NoWrap;
        var stripDetails = new StackPanel
        {
            Margin = new Thickness(24, 0, 0, 0),
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { PreviewDate(18), BoundText("PreviewLong", "body", "muted"), stripZone }
        };
        Grid.SetColumn(stripDetails, 1);

        // The strip starts hidden; nothing in this method makes it visible.
        var previewStrip = new Border
        {
            Name = "PreviewStrip",
            Classes = { "card" },
            Padding = new Thickness(18, 14, 18, 14),
            Margin = new Thickness(0, 0, 0, 14),
            IsVisible = false,
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children = { stripSummary, stripDetails }
            }
        };
        names.Register("PreviewStrip", previewStrip);
        Grid.SetRow(previewStrip, 0);

        // Preview card
        var weekDays = new ItemsControl
        {
            Margin = new Thickness(0, 6, 0, 0),
            ItemsPanel = SingleRowPanelTemplate,
            ItemTemplate = DayCellTemplate,
        };
        // Each item of PreviewWeek becomes one cell, laid out in a single row by
        // SingleRowPanelTemplate.
        weekDays.Bind(ItemsControl.ItemsSourceProperty, new Binding("PreviewWeek"));

        var zoneIcon = Icon(MaterialIconKind.Earth, 15, "FaintBrush");
        zoneIcon.Margin = new Thickness(0, 1, 8, 0);
        zoneIcon.VerticalAlignment = VerticalAlignment.Top;
        var zoneCaption = BoundText("PreviewZone", "caption");
        Grid.SetColumn(zoneCaption, 1);

        // Fixed at 320 wide plus a 20 left margin, so the Auto column it sits in takes 340 and the
        // settings column gets the rest.
        var previewCard = new Border
        {
            Name = "PreviewCard",
            Classes = { "card" },
            Width = 320,
            Margin = new Thickness(20, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Padding = new Thickness(22),
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    PreviewHeading(),
                    PreviewTime(46, -0.5),
                    new StackPanel
                    {
                        Spacing = 2,
                        Children = { PreviewDate(20), BoundText("PreviewLong", "body", "muted") }
                    },
                    weekDays,
                    new Border { Classes = { "divider" }, Margin = new Thickness(0, 4, 0, 0) },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                        Children = { zoneIcon, zoneCaption }
                    },
                    LocalizedText("setup-device.region.preview_note", "caption", "faint"),
                }
            }
        };
        names.Register("PreviewCard", previewCard);
        Grid.SetColumn(previewCard, 1);

        // Column * stretches for the settings, and column Auto sizes to the preview card. The two
        // Auto rows each size to their content.
        var body = new Grid
        {
            Name = "Body",
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Children = { settingsColumn, previewStrip, previewCard }
        };
        names.Register("Body", body);

        var page = new StackPanel
        {
            Margin = new Thickness(0, 0, 16, 0),
            Spacing = 22,
            Children = { header, body }
        };
        // Bound to a resource rather than a fixed number, so the page's width limit follows the
        // theme value.
        page.Bind(MaxWidthProperty, Resource("ContentMaxWidth"));

        // The whole page scrolls vertically as one unit; the cards have no scrolling of their own
        // except the zone list.
        Content = new ScrollViewer { Content = page };

        // The scope is attached only after every Register call, then marked complete, so name
        // lookups on this control resolve only from this point on.
        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>
    /// Wraps a resource key in a DynamicResourceExtension, which is itself an IBinding, so it can
    /// be used both in Bind and as a Setter value.
    /// </summary>
    private static IBinding Resource(string key) => new DynamicResourceExtension(key);

    /// <summary>
    /// Gets the localized value from TExtension.ProvideValue with no service provider. If the
    /// result is a binding it is bound to the property; any other result is set once as a plain
    /// value.
    /// </summary>
    private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new TExtension(key).ProvideValue(null!);
        if (value is IBinding binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }

    /// <summary>
    /// Creates a TextBlock whose text comes from a localization key, with any style classes
    /// applied; passing no classes leaves the class list empty.
    /// </summary>
    private static TextBlock LocalizedText(string key, params string[] classes)
    {
        var text = new TextBlock();
        text.Classes.AddRange(classes);
        Localize(text, TextBlock.TextProperty, key);
        return text;
    }

    /// <summary>
    /// Creates a TextBlock whose text is bound by path to the DataContext, with any style classes
    /// applied.
    /// </summary>
    private static TextBlock BoundText(string path, params string[] classes)
    {
        var text = new TextBlock();
        text.Classes.AddRange(classes);
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    /// <summary>
    /// The icon is square (size by size), and its colour follows the brush resource named by
    /// brushKey.
    /// </summary>
    private static MaterialIcon Icon(MaterialIconKind kind, double size, string brushKey)
    {
        var icon = new MaterialIcon { Kind = kind, Width = size, Height = size };
        icon.Bind(ForegroundProperty, Resource(brushKey));
        return icon;
    }

    /// <summary>
    /// Top alignment keeps the badge level with the first line of a heading that wraps to several
    /// lines.
    /// </summary>
    private static Border Badge(MaterialIconKind kind) => new()
    {
        Classes = { "badge" },
        VerticalAlignment = VerticalAlignment.Top,
        Child = new MaterialIcon { Kind = kind },
    };

    /// <summary>
    /// Puts an 18-pixel teal icon and an h3 localized heading side by side, as used for the clock
    /// and week-start blocks.
    /// </summary>
    private static StackPanel IconHeading(MaterialIconKind kind, string key) => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        Children = { Icon(kind, 18, "TealBrightBrush"), LocalizedText(key, "h3") }
    };

    /// <summary>
    /// Builds an option list bound by path, with both the items and the selected item coming from
    /// the DataContext. It does not scroll to the selection, and its accessible name comes from the
    /// given localization key.
    /// </summary>
    private static ListBox SegmentedList(string itemsPath, string selectedPath, string nameKey, IDataTemplate itemTemplate)
    {
        var list = new ListBox
        {
            Classes = { "segmented" },
            AutoScrollToSelectedItem = false,
            ItemTemplate = itemTemplate,
        };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        list.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath));
        Localize(list, AutomationProperties.NameProperty, nameKey);
        return list;
    }

    /// <summary>
    /// Each call builds a new dot and label, because the strip and the card both show a heading and
    /// one control cannot have two parents.
    /// </summary>
    private static StackPanel PreviewHeading()
    {
        // Fixed at 8 by 8 so the dot keeps the same size whatever the label's font.
        var dot = new Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
        dot.Bind(Shape.FillProperty, Resource("OkBrush"));
        var label = LocalizedText("setup-device.region.preview", "section");
        label.VerticalAlignment = VerticalAlignment.Center;
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { dot, label }
        };
    }

    /// <summary>
    /// The caller sets the size and spacing: the strip uses 34 with -0.4 and the card uses 46 with
    /// -0.5. Wrapping is off so the time never breaks across lines.
    /// </summary>
    private static TextBlock PreviewTime(double fontSize, double letterSpacing)
    {
        var time = BoundText("PreviewTime");
        time.Bind(TextBlock.FontFamilyProperty, Resource("HeadingFont"));
        time.FontWeight = FontWeight.Bold;
        time.FontSize = fontSize;
        time.LetterSpacing = letterSpacing;
        time.TextWrapping = TextWrapping.NoWrap;
        return time;
    }

    /// <summary>
    /// Wrapping is off, so a long date overflows instead of breaking. The strip passes 18 and the
    /// card passes 20.
    /// </summary>
    private static TextBlock PreviewDate(double fontSize)
    {
        var date = BoundText("PreviewDate", "mono", "accent");
        date.FontSize = fontSize;
        date.FontWeight = FontWeight.SemiBold;
        date.TextWrapping = TextWrapping.NoWrap;
        return date;
    }
}
