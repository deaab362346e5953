/*
 * Builds the about-me editor screen in code: a three-row grid with an error banner, a stale-data
 * banner and a workspace. The workspace holds a filterable roster list and a form panel. Locked
 * and unavailable cards share the workspace row. Each region's visibility is bound to a
 * DataContext flag such as IsLoading, HasRows, HasForm, IsLocked or ShowEmpty. Helper methods
 * build banners, icon tiles and skeleton placeholders, and attach localized or resource-backed
 * values. The named controls are registered in a NameScope that is attached and completed last.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using ZalvoVo.Desktop.Core.Localization;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Children.AboutMeEditor;

public partial class AboutMeEditorView : UserControl
{
    /// <summary>
    /// Assigned in InitializeComponent from the constructor, so they are set before any other code
    /// can read them.
    /// </summary>
    private TextBox SearchBox = null!;
    private ListBox KidsList = null!;
    private ContentControl FormHost = null!;

    public AboutMeEditorView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Styles go in before the tree is built. Every Register call must come before
    /// nameScope.Complete at the end. The workspace splits its width 3:5 around a 16 px gutter; for
    /// example, at 816 px the columns get 300 and 500 px, within their 268–380 and 380+ limits.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        Styles.Add(CreateStyles());

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        Content = root;

        root.Children.Add(Banner(0, "err",
            new Binding("ErrorMessage") { Converter = ObjectConverters.IsNotNull },
            MaterialIconKind.AlertCircleOutline, "ErrBrush", "ErrorMessage"));
        root.Children.Add(Banner(1, "warn",
            new Binding("IsStale"),
            MaterialIconKind.CloudOffOutline, "WarnBrush", "StaleNote"));

        var editor = new Grid
        {
            [Grid.RowProperty] = 2,
            [!Visual.IsVisibleProperty] = new Binding("ShowWorkspace")
        };
        editor.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star), MinWidth = 268, MaxWidth = 380 });
        editor.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16, GridUnitType.Pixel) });
        editor.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Star), MinWidth = 380 });
        root.Children.Add(editor);

        // List column
        var listCard = new Border
        {
            [Grid.ColumnProperty] = 0,
            Classes = { "card" },
            Padding = new Thickness(0),
            ClipToBounds = true
        };
        editor.Children.Add(listCard);

        var listGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        listCard.Child = listGrid;

        var filters = new StackPanel
        {
            [Grid.RowProperty] = 0,
            Margin = new Thickness(14, 14, 14, 10),
            Spacing = 10
        };
        listGrid.Children.Add(filters);

        SearchBox = new TextBox
        {
            Name = "SearchBox",
            MinHeight = 38,
            VerticalContentAlignment = VerticalAlignment.Center,
            [!TextBox.TextProperty] = new Binding("Query"),
            [!InputElement.IsEnabledProperty] = new Binding("HasChildren")
        };
        nameScope.Register("SearchBox", SearchBox);
        Localized(SearchBox, TextBox.WatermarkProperty, "about-me-editor.search.watermark");
        Localized(SearchBox, ToolTip.TipProperty, "about-me-editor.search.tip");
        Localized(SearchBox, AutomationProperties.NameProperty, "about-me-editor.search.tip");
        SearchBox.InnerLeftContent = WithResource(
            new MaterialIcon
            {
                Kind = MaterialIconKind.Magnify,
                Width = 18,
                Height = 18,
                Margin = new Thickness(12, 0, 0, 0)
            },
            TemplatedControl.ForegroundProperty, "FaintBrush");

        var clearButton = new Button
        {
            Classes = { "icon" },
            Padding = new Thickness(6),
            Margin = new Thickness(0, 0, 4, 0),
            [!Visual.IsVisibleProperty] = new Binding("HasQuery"),
            [!Button.CommandProperty] = new Binding("ClearSearchCommand"),
            Content = new MaterialIcon { Kind = MaterialIconKind.Close, Width = 16, Height = 16 }
        };
        Localized(clearButton, ToolTip.TipProperty, "about-me-editor.search.clear");
        Localized(clearButton, AutomationProperties.NameProperty, "about-me-editor.search.clear");
        SearchBox.InnerRightContent = clearButton;
        filters.Children.Add(SearchBox);

        var brandPicker = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            [!Visual.IsVisibleProperty] = new Binding("ShowBrandFilter"),
            [!ItemsControl.ItemsSourceProperty] = new Binding("BrandOptions"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedBrand"),
            ItemTemplate = new FuncDataTemplate<AboutMeBrandOption>((_, _) => BuildBrandOptionItem())
        };
        Localized(brandPicker, ToolTip.TipProperty, "about-me-editor.brand.tip");
        Localized(brandPicker, AutomationProperties.NameProperty, "about-me-editor.brand.tip");
        filters.Children.Add(brandPicker);

        var needsChip = new ToggleButton
        {
            Classes = { "chip" },
            HorizontalAlignment = HorizontalAlignment.Left,
            [!ToggleButton.IsCheckedProperty] = new Binding("NeedsDetailsOnly"),
            [!Visual.IsVisibleProperty] = new Binding("ShowNeedsFilter"),
            [!InputElement.IsEnabledProperty] = new Binding("HasChildren"),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Children =
                {
                    new MaterialIcon { Kind = MaterialIconKind.FlagOutline, Width = 15, Height = 15 },
                    Localized(new TextBlock(), TextBlock.TextProperty, "about-me-editor.filter.needs"),
                    new TextBlock { Classes = { "count" }, [!TextBlock.TextProperty] = new Binding("NeedsCountText") }
                }
            }
        };
        Localized(needsChip, ToolTip.TipProperty, "about-me-editor.filter.needs_tip");
        filters.Children.Add(needsChip);

        filters.Children.Add(Localized(
            new TextBlock
            {
                Classes = { "caption" },
                [!Visual.IsVisibleProperty] = new Binding("FlagsUnknown")
            },
            TextBlock.TextProperty, "about-me-editor.filter.unknown"));

        listGrid.Children.Add(new Border { [Grid.RowProperty] = 1, Classes = { "divider" } });

        KidsList = new ListBox
        {
            Name = "KidsList",
            [Grid.RowProperty] = 2,
            Classes = { "kids" },
            [!Visual.IsVisibleProperty] = new Binding("HasRows"),
            [!ItemsControl.ItemsSourceProperty] = new Binding("Rows"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedRow"),
            SelectionMode = SelectionMode.Single,
            ItemTemplate = new FuncDataTemplate<AboutMeChildRow>((_, _) => BuildRosterRow())
        };
        nameScope.Register("KidsList", KidsList);
        Localized(KidsList, AutomationProperties.NameProperty, "about-me-editor.title");
        listGrid.Children.Add(KidsList);

        listGrid.Children.Add(new StackPanel
        {
            [Grid.RowProperty] = 2,
            Margin = new Thickness(18, 14, 18, 14),
            Spacing = 20,
            [!Visual.IsVisibleProperty] = new Binding("IsLoading"),
            Children =
            {
                SkeletonListRow(1, 130, 80),
                SkeletonListRow(0.85, 110, 90),
                SkeletonListRow(0.7, 150, 70),
                SkeletonListRow(0.55, 120, 85),
                SkeletonListRow(0.4, 100, 75),
                Localized(new TextBlock { Classes = { "caption" } }, TextBlock.TextProperty, "common.loading")
            }
        });

        listGrid.Children.Add(new StackPanel
        {
            [Grid.RowProperty] = 2,
            Margin = new Thickness(20, 26, 20, 26),
            Spacing = 6,
            [!Visual.IsVisibleProperty] = new Binding("ShowNoMatches"),
            Children =
            {
                WithResource(
                    new MaterialIcon
                    {
                        Kind = MaterialIconKind.Magnify,
                        Width = 28,
                        Height = 28,
                        HorizontalAlignment = HorizontalAlignment.Left
                    },
                    TemplatedControl.ForegroundProperty, "FaintBrush"),
                new TextBlock
                {
                    Classes = { "h3" },
                    Margin = new Thickness(0, 6, 0, 0),
                    [!TextBlock.TextProperty] = new Binding("NoMatchesTitle")
                },
                new TextBlock
                {
                    Classes = { "body", "muted" },
                    [!TextBlock.TextProperty] = new Binding("NoMatchesBody")
                },
                Localized(
                    new Button
                    {
                        Classes = { "link" },
                        Margin = new Thickness(0, 8, 0, 0),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        [!Button.CommandProperty] = new Binding("ShowEveryoneCommand")
                    },
                    ContentControl.ContentProperty, "about-me-editor.list.show_everyone")
            }
        });

        // Form column
        var formCard = new Border
        {
            [Grid.ColumnProperty] = 2,
            Classes = { "card" },
            Padding = new Thickness(0),
            ClipToBounds = true
        };
        editor.Children.Add(formCard);

        var formPanel = new Panel();
        formCard.Child = formPanel;

        formPanel.Children.Add(new StackPanel
        {
            Margin = new Thickness(24, 22, 24, 24),
            Spacing = 22,
            [!Visual.IsVisibleProperty] = new Binding("IsLoading"),
            Children =
            {
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    Children =
                    {
                        new Border { Classes = { "skel" }, Width = 48, Height = 48, CornerRadius = new CornerRadius(24) },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Margin = new Thickness(14, 0, 0, 0),
                            Spacing = 10,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children = { Skeleton(180, 14), Skeleton(120) }
                        }
                    }
                },
                SkeletonField(0.7, 80),
                SkeletonField(0.5, 96),
                SkeletonField(0.3, 72)
            }
        });

        var startButton = new Button
        {
            Classes = { "primary" },
            Margin = new Thickness(0, 14, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            [!Visual.IsVisibleProperty] = new Binding("CanStartNeeding"),
            [!Button.CommandProperty] = new Binding("StartNeedingCommand"),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    Localized(new TextBlock(), TextBlock.TextProperty, "about-me-editor.placeholder.start"),
                    new MaterialIcon { Kind = MaterialIconKind.ArrowRight, Width = 16, Height = 16 }
                }
            }
        };

        formPanel.Children.Add(new StackPanel
        {
            Margin = new Thickness(32, 32, 32, 24),
            Spacing = 8,
            MaxWidth = 460,
            HorizontalAlignment = HorizontalAlignment.Left,
            [!Visual.IsVisibleProperty] = new Binding("ShowPlaceholder"),
            Children =
            {
                IconTile(MaterialIconKind.ClipboardAccountOutline),
                Localized(
                    new TextBlock { Classes = { "h2" }, Margin = new Thickness(0, 12, 0, 0) },
                    TextBlock.TextProperty, "about-me-editor.placeholder.title"),
                new TextBlock
                {
                    Classes = { "body", "muted" },
                    [!TextBlock.TextProperty] = new Binding("PlaceholderBody")
                },
                startButton
            }
        });

        FormHost = new ContentControl
        {
            Name = "FormHost",
            [!ContentControl.ContentProperty] = new Binding("Form"),
            [!Visual.IsVisibleProperty] = new Binding("HasForm"),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            ContentTemplate = new FuncDataTemplate<AboutMeForm>((_, _) => BuildFormContent())
        };
        nameScope.Register("FormHost", FormHost);
        formPanel.Children.Add(FormHost);

        // Locked state
        root.Children.Add(new Border
        {
            [Grid.RowProperty] = 2,
            Classes = { "card" },
            Padding = new Thickness(28),
            MaxWidth = 520,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            [!Visual.IsVisibleProperty] = new Binding("IsLocked"),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    IconTile(MaterialIconKind.LockOutline),
                    Localized(
                        new TextBlock { Classes = { "h3" }, Margin = new Thickness(0, 10, 0, 0) },
                        TextBlock.TextProperty, "about-me-editor.locked.title"),
                    Localized(
                        new TextBlock { Classes = { "body", "muted" } },
                        TextBlock.TextProperty, "about-me-editor.locked.body"),
                    Localized(
                        new Button
                        {
                            Classes = { "primary" },
                            Margin = new Thickness(0, 10, 0, 0),
                            HorizontalAlignment = HorizontalAlignment.Left,
                            [!Button.CommandProperty] = new Binding("RefreshCommand")
                        },
                        ContentControl.ContentProperty, "about-me-editor.locked.unlock")
                }
            }
        });

        // Unavailable state
        root.Children.Add(new Border
        {
            [Grid.RowProperty] = 2,
            Classes = { "card" },
            Padding = new Thickness(28),
            MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            [!Visual.IsVisibleProperty] = new Binding("ShowEmpty"),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    WithResource(
                        new MaterialIcon
                        {
                            Kind = MaterialIconKind.InformationOutline,
                            Width = 36,
                            Height = 36,
                            HorizontalAlignment = HorizontalAlignment.Left
                        },
                        TemplatedControl.ForegroundProperty, "FaintBrush"),
                    new TextBlock
                    {
                        Classes = { "h3" },
                        Margin = new Thickness(0, 6, 0, 0),
                        [!TextBlock.TextProperty] = new Binding("EmptyTitle")
                    },
                    new TextBlock
                    {
                        Classes = { "body", "muted" },
                        [!TextBlock.TextProperty] = new Binding("EmptyBody")
                    }
                }
            }
        });

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Both banners share one retry, RefreshCommand. Visibility is passed in because the error banner
    /// keys off a non-null ErrorMessage and the warning banner off HasWarning.
    /// </summary>
    private static Border Banner(int row, string kind, IBinding isVisible, MaterialIconKind icon, string iconBrush, string messagePath)
    {
        // Text is bound to messagePath, so the error banner shows ErrorMessage and the warning
        // banner shows StaleNote; row and visibility come from the caller.
        return new Border
        {
            [Grid.RowProperty] = row,
            Classes = { "banner", kind },
            Margin = new Thickness(0, 0, 0, 12),
            [!Visual.IsVisibleProperty] = isVisible,
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children =
                {
                    WithResource(
                        new MaterialIcon
                        {
                            Kind = icon,
                            Width = 18,
                            Height = 18,
                            VerticalAlignment = VerticalAlignment.Center
                        },
                        TemplatedControl.ForegroundProperty, iconBrush),
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 1,
                        Classes = { "body" },
                        Margin = new Thickness(10, 0, 12, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        [!TextBlock.TextProperty] = new Binding(messagePath)
                    },
                    Localized(
                        new Button
                        {
                            [Grid.ColumnProperty] = 2,
                            Classes = { "secondary" },
                            [!Button.CommandProperty] = new Binding("RefreshCommand")
                        },
                        ContentControl.ContentProperty, "common.retry")
                }
            }
        };
    }

    /// <summary>
    /// Tile background and icon colour come from theme resources, not fixed colours.
    /// </summary>
    private static Border IconTile(MaterialIconKind icon)
    {
        var tile = new Border
        {
            Width = 52,
            Height = 52,
            CornerRadius = new CornerRadius(16),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = WithResource(
                new MaterialIcon { Kind = icon, Width = 26, Height = 26 },
                TemplatedControl.ForegroundProperty, "TealBrightBrush")
        };
        return WithResource(tile, Border.BackgroundProperty, "TealTintBrush");
    }

    /// <summary>
    /// NaN leaves that dimension unset so layout or the "skel" style decides it; Skeleton(120)
    /// fixes only the width.
    /// </summary>
    private static Border Skeleton(double width = double.NaN, double height = double.NaN)
    {
        return new Border { Classes = { "skel" }, Width = width, Height = height };
    }

    /// <summary>
    /// The five loading rows use opacities from 1 down to 0.4, so the placeholder list fades toward
    /// the bottom.
    /// </summary>
    private static Grid SkeletonListRow(double opacity, double titleWidth, double subtitleWidth)
    {
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Opacity = opacity,
            Children =
            {
                new Border { Classes = { "skel" }, Width = 34, Height = 34, CornerRadius = new CornerRadius(17) },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Margin = new Thickness(12, 0, 0, 0),
                    Spacing = 8,
                    Children = { Skeleton(titleWidth), Skeleton(subtitleWidth, 8) }
                }
            }
        };
    }

    /// <summary>
    /// Draws a label bar over a 64 px "box" placeholder, with the width taken from the panel.
    /// </summary>
    private static StackPanel SkeletonField(double opacity, double labelWidth)
    {
        return new StackPanel
        {
            Spacing = 9,
            Opacity = opacity,
            Children =
            {
                Skeleton(labelWidth),
                new Border { Classes = { "skel", "box" }, Height = 64 }
            }
        };
    }

    private static T WithResource<T>(T target, AvaloniaProperty property, string resourceKey) where T : Control
    {
        // Binds to the resource observable rather than reading once, so the property follows later
        // changes to that resource.
        target.Bind(property, target.GetResourceObservable(resourceKey));
        return target;
    }

    private static T Localized<T>(T target, AvaloniaProperty property, string key) where T : AvaloniaObject
    {
        // The result is bound if it is an IBinding, otherwise set once as a fixed value; returning
        // the target lets the call nest inside object initializers.
        var value = new TExtension(key).ProvideValue(null!);
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
        return target;
    }
}
