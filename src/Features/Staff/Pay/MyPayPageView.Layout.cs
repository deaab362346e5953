/*
 * Builds the whole staff pay page in code. It contains page styles, an error banner, a loading
 * indicator, a locked card, and the pay content: summary tiles, a settings and estimate pair, an
 * adjustments table and a footnote. Each section's IsVisible is bound to a flag on the data
 * context, so states switch without the tree being rebuilt. Localized text comes through Localize
 * and colours come through dynamic resources. Named parts are registered on one name scope and
 * also kept in fields, and the scroller's width is passed to ApplyLayout whenever its size
 * changes.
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

namespace ZalvoVo.Desktop.Features.Staff.Pay;

public partial class MyPayPageView : UserControl
{
    public MyPayPageView()
    {
        InitializeComponent();
        // This handler can only be attached after InitializeComponent has run, because Scroller is
        // assigned there. Every later resize passes the viewport's new width, including the first
        // layout pass.
        Scroller.SizeChanged += (_, e) => ApplyLayout(e.NewSize.Width);
    }

    /// <summary>
    /// The tree is built in code rather than loaded from markup. Every name is registered on one
    /// scope, which is attached to this control and then completed. All Register calls, including
    /// those made inside the builders that receive the scope, must run before Complete.
    /// </summary>
    private void InitializeComponent()
    {
        var names = new NameScope();

        AddStyles();

        var root = new StackPanel
        {
            Name = "Root",
            HorizontalAlignment = HorizontalAlignment.Left,
            Spacing = 20,
            Margin = new Thickness(0, 0, 0, 12),
        };
        names.Register("Root", root);
        Root = root;
        root.Bind(MaxWidthProperty, Resource("ContentMaxWidth"));

        root.Children.Add(Banner("err", MaterialIconKind.AlertCircleOutline, "ErrBrush", "ErrorMessage"));
        root.Children.Add(BuildLoading());
        root.Children.Add(BuildLocked());
        root.Children.Add(BuildPayContent(names));

        var scroller = new ScrollViewer { Name = "Scroller", Content = root };
        names.Register("Scroller", scroller);
        Scroller = scroller;
        Content = scroller;

        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>
    /// These styles sit on this control, so they reach every descendant built below. Their Resource
    /// setters resolve against each styled control, so brushes follow later resource changes.
    /// </summary>
    private void AddStyles()
    {
        // "tlabel" is the small heading text in each tile's top row.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("tlabel"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.LetterSpacingProperty, 0.6),
                new Setter(TextBlock.ForegroundProperty, Resource("DimBrush")),
            }
        });
        // "tvalue" is the large tile figure. Its ellipsis trimming keeps a long value from pushing
        // the tile wider than its grid cell.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("tvalue"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 24d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.ForegroundProperty, Resource("BrightBrush")),
                new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
            }
        });
        // A tileicon border is sized 30 by 30 only when the border sets no size of its own. Tile
        // badges set none, so they take this size.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tileicon"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("TealTintBrush")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(WidthProperty, 30d),
                new Setter(HeightProperty, 30d),
            }
        });
        // This matches only a MaterialIcon that is the direct child of a tileicon Border. The
        // locked and empty icons set Width and Height locally, and local values beat style
        // setters, so the 17 size reaches only the tile badges. The same applies to the 30 size
        // versus their 44 and 40 borders.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tileicon").Child().OfType<MaterialIcon>())
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Resource("TealBrightBrush")),
                new Setter(WidthProperty, 17d),
                new Setter(HeightProperty, 17d),
            }
        });
        // The "tnum" feature gives digits equal widths, so right-aligned amounts in successive
        // rows line up digit for digit.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("amount"))
        {
            Setters =
            {
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, Resource("BrightBrush")),
                new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Right),
                new Setter(TextBlock.FontFeaturesProperty, new FontFeatureCollection { FontFeature.Parse("tnum") }),
            }
        });
        // Avalonia gives no precedence to selectors with more classes. Among setters of equal
        // priority, the style added later wins. The credit, debit and total styles must therefore
        // stay after the plain "amount" style, or its BrightBrush and SemiBold would override
        // them.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("amount").Class("credit"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, Resource("OkBrush")) }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("amount").Class("debit"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, Resource("ErrBrush")) }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("amount").Class("total"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 17d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
            }
        });
        // "bline" texts are dim by default. The "total" style below must stay after this one to
        // switch the total line to bright and bold.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("bline"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, Resource("DimBrush")) }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("bline").Class("total"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("BrightBrush")),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
            }
        });
        // "trow" draws only a 1-pixel top border, so stacked rows form a ruled list. The
        // background is Transparent rather than unset because a null background is not hit-tested,
        // and the whole row must receive the pointer for the hover style.
        Styles.Add(new Style(x => x.OfType<Border>().Class("trow"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, Resource("EdgeSoftBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0)),
                new Setter(Decorator.PaddingProperty, new Thickness(18, 11)),
                new Setter(Border.BackgroundProperty, Brushes.Transparent),
            }
        });
        // This is added after the base "trow" style so the hover background replaces Transparent.
        Styles.Add(new Style(x => x.OfType<Border>().Class("trow").Class(":pointerover"))
        {
            Setters = { new Setter(Border.BackgroundProperty, Resource("Canvas3Brush")) }
        });
        // "th" column headings share tlabel's size and spacing but use the fainter brush.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("th"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.LetterSpacingProperty, 0.6),
                new Setter(TextBlock.ForegroundProperty, Resource("FaintBrush")),
            }
        });
    }

    /// <summary>
    /// The loading panel shows only while IsLoading is true.
    /// </summary>
    private static StackPanel BuildLoading()
    {
        var message = Text("muted");
        Localize(message, TextBlock.TextProperty, "staff-pay.loading");

        var loading = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new ProgressBar { IsIndeterminate = true, Height = 3, MinHeight = 3 },
                message,
            }
        };
        loading.Bind(IsVisibleProperty, new Binding("IsLoading"));
        return loading;
    }

    private static Border BuildLocked()
    {
        var icon = new Border
        {
            Width = 44,
            Height = 44,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 16, 0),
            Child = new MaterialIcon { Kind = MaterialIconKind.LockOutline, Width = 22, Height = 22 },
        };
        icon.Classes.Add("tileicon");

        var title = Text("h3");
        Localize(title, TextBlock.TextProperty, "staff-pay.locked.title");

        var body = Text("body", "muted");
        body.TextWrapping = TextWrapping.Wrap;
        Localize(body, TextBlock.TextProperty, "staff-pay.locked.body");

        var unlockLabel = new TextBlock();
        Localize(unlockLabel, TextBlock.TextProperty, "staff-pay.locked.unlock");

        var unlock = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new MaterialIcon { Kind = MaterialIconKind.ShieldKeyOutline, Width = 16, Height = 16 },
                    unlockLabel,
                }
            },
        };
        unlock.Classes.Add("primary");
        unlock.Bind(Button.CommandProperty, new Binding("UnlockCommand"));

        var text = new StackPanel { Spacing = 6, Children = { title, body, unlock } };
        // The text goes into the star column, so it takes the remaining width, while the icon
        // keeps its Auto column 0.
        Grid.SetColumn(text, 1);

        var locked = new Border
        {
            Padding = new Thickness(28, 24),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Children = { icon, text } },
        };
        locked.Classes.Add("card");
        // The locked card is capped at the form width, narrower than the content width set on the
        // root.
        locked.Bind(MaxWidthProperty, Resource("FormMaxWidth"));
        // The card shows only while IsLocked is true. Its unlock button runs UnlockCommand from
        // the same data context.
        locked.Bind(IsVisibleProperty, new Binding("IsLocked"));
        return locked;
    }

    /// <summary>
    /// Every pay section is placed under this one panel, so the ShowContent binding hides them all
    /// at once. This method takes the scope from InitializeComponent because it registers names
    /// before Complete is called.
    /// </summary>
    private StackPanel BuildPayContent(NameScope names)
    {
        var content = new StackPanel { Spacing = 20 };
        content.Bind(IsVisibleProperty, new Binding("ShowContent"));

        // The warning banner and empty card sit inside the pay content, so they show only while
        // ShowContent is true.
        content.Children.Add(Banner("warn", MaterialIconKind.AlertOutline, "WarnBrush", "PartialNote"));
        content.Children.Add(BuildEmpty());

        // The grid starts with four equal columns, one per tile. Each tile's right and bottom
        // margins of 12 form the gaps between tiles.
        var tiles = new UniformGrid
        {
            Name = "Tiles",
            Columns = 4,
            Children =
            {
                Tile("staff-pay.tile.basis", MaterialIconKind.BriefcaseOutline, "BasisText", "BasisCaption"),
                Tile("staff-pay.tile.rate", MaterialIconKind.Cash, "RateText", "RateCaption"),
                Tile("staff-pay.tile.payday", MaterialIconKind.CalendarMonth, "PaydayText", "PaydayCaption"),
                Tile("staff-pay.tile.estimate", MaterialIconKind.Calculator, "EstimateText", "EstimateCaption"),
            }
        };
        names.Register("Tiles", tiles);
        // The field gives the rest of the class direct access to the grid without a name lookup.
        Tiles = tiles;
        content.Children.Add(tiles);

        content.Children.Add(BuildPair(names));
        content.Children.Add(BuildAdjustments());
        content.Children.Add(BuildFootnote());
        return content;
    }

    private static Border BuildEmpty()
    {
        var icon = new Border
        {
            Width = 40,
            Height = 40,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 14, 0),
            Child = new MaterialIcon { Kind = MaterialIconKind.CashClock, Width = 20, Height = 20 },
        };
        icon.Classes.Add("tileicon");

        var title = Text("h3");
        Localize(title, TextBlock.TextProperty, "staff-pay.empty.title");

        var body = Text("body", "muted");
        body.TextWrapping = TextWrapping.Wrap;
        Localize(body, TextBlock.TextProperty, "staff-pay.empty.body");

        var text = new StackPanel { Spacing = 4, Children = { title, body } };
        Grid.SetColumn(text, 1);

        var empty = new Border
        {
            Padding = new Thickness(24, 20),
            Child = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Children = { icon, text } },
        };
        empty.Classes.Add("card");
        // The empty card shows only while IsEmpty is true, inside content that is itself visible.
        empty.Bind(IsVisibleProperty, new Binding("IsEmpty"));
        return empty;
    }

    private Grid BuildPair(NameScope names)
    {
        var settingsTitle = Text("h3");
        Localize(settingsTitle, TextBlock.TextProperty, "staff-pay.settings.title");

        var settingsCaption = Text("caption", "muted");
        settingsCaption.TextWrapping = TextWrapping.Wrap;
        Localize(settingsCaption, TextBlock.TextProperty, "staff-pay.settings.caption");

        // The template ignores the item and the scope. Each built row gets its PayDetailRow as
        // DataContext and binds to it from there.
        var settingsRows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<PayDetailRow>((_, _) => BuildSettingsRow()),
        };
        settingsRows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Details"));

        var settingsCard = new Border
        {
            Name = "SettingsCard",
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 12, 0),
            Child = new StackPanel
            {
                Children =
                {
                    new StackPanel
                    {
                        // The left and right margins of 18 match the 18 horizontal padding of
                        // "trow" rows, so the header text lines up with the row contents.
                        Margin = new Thickness(18, 16, 18, 10),
                        Spacing = 2,
                        Children = { settingsTitle, settingsCaption },
                    },
                    settingsRows,
                }
            },
        };
        names.Register("SettingsCard", settingsCard);
        settingsCard.Classes.Add("card");
        // The settings card is collapsed while HasSettings is false.
        settingsCard.Bind(IsVisibleProperty, new Binding("HasSettings"));

        var estimateTitle = Text("h3");
        // The estimate title is bound rather than localized here, so the view model supplies its
        // text.
        estimateTitle.Bind(TextBlock.TextProperty, new Binding("EstimateTitle"));

        var estimateCaption = Text("caption", "muted");
        estimateCaption.TextWrapping = TextWrapping.Wrap;
        Localize(estimateCaption, TextBlock.TextProperty, "staff-pay.estimate.caption");

        var breakdown = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<PayBreakdownLine>((_, _) => BuildBreakdownLine()),
        };
        breakdown.Bind(ItemsControl.ItemsSourceProperty, new Binding("Breakdown"));
        // The breakdown list shows only while HasEstimate is true.
        breakdown.Bind(IsVisibleProperty, new Binding("HasEstimate"));

        var noBreakdownText = Text("body", "muted");
        noBreakdownText.TextWrapping = TextWrapping.Wrap;
        // This reuses the estimate tile's caption text as the fallback when there are no breakdown
        // lines.
        noBreakdownText.Bind(TextBlock.TextProperty, new Binding("EstimateCaption"));

        var noBreakdown = new Border { Padding = new Thickness(18, 12), Child = noBreakdownText };
        noBreakdown.Classes.Add("trow");
        // The "!" negation makes this fallback the exact complement of the breakdown list, so only
        // one of them is ever visible. The note shows only alongside the list.
        noBreakdown.Bind(IsVisibleProperty, new Binding("!HasEstimate"));

        var noteIcon = new MaterialIcon
        {
            Kind = MaterialIconKind.InformationOutline,
            Width = 15,
            Height = 15,
            Margin = new Thickness(0, 1, 8, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        noteIcon.Bind(TemplatedControl.ForegroundProperty, Resource("DimBrush"));

        var noteText = Text("caption", "muted");
        Grid.SetColumn(noteText, 1);
        noteText.TextWrapping = TextWrapping.Wrap;
        noteText.Bind(TextBlock.TextProperty, new Binding("EstimateNote"));

        var note = new Border
        {
            Padding = new Thickness(18, 10),
            Child = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Children = { noteIcon, noteText } },
        };
        note.Bind(Border.BackgroundProperty, Resource("Canvas3Brush"));
        note.Bind(IsVisibleProperty, new Binding("HasEstimate"));

        // ClipToBounds keeps the note's Canvas3Brush background and the rows' hover backgrounds
        // inside the card. Top alignment lets the card keep its own height instead of stretching
        // to the settings card beside it.
        var estimateCard = new Border
        {
            Name = "EstimateCard",
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 12, 0),
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new StackPanel
            {
                Children =
                {
                    new StackPanel
                    {
                        // These margins are the same 18, 16, 18, 10 used by the settings header,
                        // so both card headers align.
                        Margin = new Thickness(18, 16, 18, 10),
                        Spacing = 2,
                        Children = { estimateTitle, estimateCaption },
                    },
                    breakdown,
                    noBreakdown,
                    note,
                }
            },
        };
        names.Register("EstimateCard", estimateCard);
        EstimateCard = estimateCard;
        // Column 1 puts this card beside the settings card, which stays in column 0.
        Grid.SetColumn(estimateCard, 1);
        estimateCard.Classes.Add("card");

        // The -12 top margin offsets the tiles' 12 bottom margin. With the panel's 20 spacing, the
        // visible gap above the pair is 32 - 12 = 20, the same as between other sections.
        var pair = new Grid
        {
            Name = "Pair",
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(0, -12, 0, 0),
            Children = { settingsCard, estimateCard },
        };
        names.Register("Pair", pair);
        Pair = pair;
        return pair;
    }

    private Border BuildAdjustments()
    {
        var title = Text("h3");
        Localize(title, TextBlock.TextProperty, "staff-pay.adjust.title");

        var caption = Text("caption", "muted");
        caption.Bind(TextBlock.TextProperty, new Binding("AdjustmentsCaption"));

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(18, 16, 18, 10),
            Children = { new StackPanel { Spacing = 2, Children = { title, caption } } },
        };

        var monthColumn = Text("th");
        Localize(monthColumn, TextBlock.TextProperty, "staff-pay.adjust.col.month");

        var reasonColumn = Text("th");
        Grid.SetColumn(reasonColumn, 1);
        Localize(reasonColumn, TextBlock.TextProperty, "staff-pay.adjust.col.reason");

        var amountColumn = Text("th");
        Grid.SetColumn(amountColumn, 2);
        amountColumn.HorizontalAlignment = HorizontalAlignment.Right;
        Localize(amountColumn, TextBlock.TextProperty, "staff-pay.adjust.col.amount");

        // The heading row has fixed columns of 250 and 130, with the reason taking the rest. Its
        // local padding of 18, 8 overrides trow's 18, 11, so it is shorter than the data rows.
        var columns = new Border
        {
            Padding = new Thickness(18, 8),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("250,*,130"),
                Children = { monthColumn, reasonColumn, amountColumn },
            },
        };
        columns.Classes.Add("trow");
        // The column headings appear only while HasAdjustments is true.
        columns.Bind(IsVisibleProperty, new Binding("HasAdjustments"));

        var rows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<PayAdjustmentItem>((_, _) => BuildAdjustmentRow(null!)),
        };
        // Each adjustment row receives its PayAdjustmentItem as DataContext.
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Adjustments"));

        var emptyText = Text("body", "muted");
        emptyText.TextWrapping = TextWrapping.Wrap;
        Localize(emptyText, TextBlock.TextProperty, "staff-pay.adjust.empty");

        // The local padding of 18, 14 overrides trow's default padding for the empty-state row.
        var empty = new Border { Padding = new Thickness(18, 14), Child = emptyText };
        empty.Classes.Add("trow");
        // This shows only when HasAdjustments is false, the opposite case to the column header.
        empty.Bind(IsVisibleProperty, new Binding("!HasAdjustments"));

        // The right margin of 12 matches the tiles' and the pair's cards, so all right edges line
        // up.
        var card = new Border
        {
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 12, 0),
            Child = new StackPanel { Children = { header, columns, rows, empty } },
        };
        card.Classes.Add("card");
        return card;
    }

    private static Grid BuildFootnote()
    {
        var icon = new MaterialIcon
        {
            Kind = MaterialIconKind.ShieldLockOutline,
            Width = 15,
            Height = 15,
            Margin = new Thickness(0, 1, 8, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // The icon takes FaintBrush to match the faint footnote text beside it.
        icon.Bind(TemplatedControl.ForegroundProperty, Resource("FaintBrush"));

        var text = Text("caption", "faint");
        Grid.SetColumn(text, 1);
        text.TextWrapping = TextWrapping.Wrap;
        Localize(text, TextBlock.TextProperty, "staff-pay.footnote");

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(2, 0, 12, 0),
            Children = { icon, text },
        };
    }

    /// <summary>
    /// Builds a full-width notice. The kind string is added as a class next to "banner" for
    /// styling, the icon is coloured from brushKey, and messagePath drives both the text and the
    /// visibility. The "err" banner sits on the root, so it can show whatever the other flags are,
    /// while the "warn" banner lives inside the pay content.
    /// </summary>
    private static Border Banner(string kind, MaterialIconKind iconKind, string brushKey, string messagePath)
    {
        var icon = new MaterialIcon
        {
            Kind = iconKind,
            Width = 18,
            Height = 18,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.Bind(TemplatedControl.ForegroundProperty, Resource(brushKey));

        var message = Text("body");
        Grid.SetColumn(message, 1);
        message.VerticalAlignment = VerticalAlignment.Center;
        message.TextWrapping = TextWrapping.Wrap;
        message.Bind(TextBlock.TextProperty, new Binding(messagePath));

        var retry = new Button { Margin = new Thickness(12, 0, 0, 0) };
        // The retry button sits in the last Auto column, so the message wraps in the middle column
        // instead of pushing the button out.
        Grid.SetColumn(retry, 2);
        retry.Classes.Add("secondary");
        // Both the error and warning banners bind the same RetryCommand.
        retry.Bind(Button.CommandProperty, new Binding("RefreshCommand"));
        Localize(retry, ContentControl.ContentProperty, "common.retry");

        var banner = new Border
        {
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children = { icon, message, retry },
            },
        };
        banner.Classes.Add("banner");
        banner.Classes.Add(kind);
        // IsNotNull hides the banner only for a null message. An empty string still counts as not
        // null and shows an empty banner with its retry button.
        banner.Bind(IsVisibleProperty, new Binding(messagePath) { Converter = ObjectConverters.IsNotNull });
        return banner;
    }

    /// <summary>
    /// Builds one summary tile: a header row with the label and an icon badge, then the value and a
    /// wrapping caption. The badge sets no size of its own, so the tileicon styles give it 30 and
    /// its icon 17.
    /// </summary>
    private static Border Tile(string labelKey, MaterialIconKind iconKind, string valuePath, string captionPath)
    {
        var label = Text("tlabel");
        label.VerticalAlignment = VerticalAlignment.Center;
        Localize(label, TextBlock.TextProperty, labelKey);

        var badge = new Border { Child = new MaterialIcon { Kind = iconKind } };
        Grid.SetColumn(badge, 1);
        badge.Classes.Add("tileicon");

        var value = Text("tvalue");
        value.Bind(TextBlock.TextProperty, new Binding(valuePath));

        var caption = Text("caption", "muted");
        caption.TextWrapping = TextWrapping.Wrap;
        caption.Bind(TextBlock.TextProperty, new Binding(captionPath));

        var tile = new Border
        {
            Padding = new Thickness(16, 14),
            Margin = new Thickness(0, 0, 12, 12),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { label, badge } },
                    value,
                    caption,
                }
            },
        };
        tile.Classes.Add("card");
        return tile;
    }

    /// <summary>
    /// Sets only style classes. Each caller supplies the text afterwards, by binding or through
    /// Localize.
    /// </summary>
    private static TextBlock Text(params string[] classes)
    {
        var text = new TextBlock();
        text.Classes.AddRange(classes);
        return text;
    }

    /// <summary>
    /// A dynamic resource looks the key up through the control's tree and follows later changes to
    /// that resource. A static value would be fixed at build time.
    /// </summary>
    private static IBinding Resource(string key) => new DynamicResourceExtension(key);

    /// <summary>
    /// Whatever the extension yields for the key is applied. A binding is attached so the property
    /// follows it, and any other value is set once and never updated.
    /// </summary>
    private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The extension is resolved once per call. A binding it returns keeps the text current,
        // while a plain value is set once.
        object value = new TExtension(key).ProvideValue(null!);
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
