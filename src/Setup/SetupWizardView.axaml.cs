/*
 * Builds the first-run setup screen in code rather than markup. InitializeComponent adds the
 * styles first, then assembles a two-column grid. The step rail is on the left, and the main area
 * holding the step stage, error banner and action bar is on the right. Most text and state come
 * from bindings against the DataContext, which is expected to be a SetupWizardViewModel. The view
 * calls that view model directly only for Enter and Escape, rail height changes and rail row taps.
 * Colours, radii and fonts are looked up as dynamic resources so they follow theme changes, and
 * fixed labels go through Localize.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Setup.Engine;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Setup;

/// <summary>The first-run guide: a rail listing the phase groups, the active step on the right
/// and an action bar beneath it, all styled from theme resources.</summary>
public partial class SetupWizardView : UserControl
{
    public SetupWizardView()
    {
        InitializeComponent();
        // Enter continues and Escape goes back (or closes a re-run) when the wizard takes the key.
        KeyDown += (_, e) =>
        {
            // DataContext is read on each key press rather than captured, so a view model assigned
            // after construction still works; with no view model the event is left unhandled.
            // HandleEnter and HandleEscape report whether they acted, and that result becomes
            // Handled, so a key the wizard declines keeps routing to ancestors, as every other key
            // does.
            if (DataContext is SetupWizardViewModel vm)
                e.Handled = e.Key switch { Key.Enter => vm.HandleEnter(), Key.Escape => vm.HandleEscape(), _ => false };
        };
    }

    /// <summary>
    /// The name scope is filled while the rail is built and attached to this control only once the
    /// tree exists. Complete then closes it to further registrations, so any named control has to
    /// be registered inside the Build calls.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Focusable = true;
        this.Bind(FlowDirectionProperty, new Binding("FlowDirection"));
        AddStyles();

        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        BindResource(root, Panel.BackgroundProperty, "CanvasBrush");
        root.Children.Add(BuildRail(nameScope));
        root.Children.Add(BuildMain());
        Content = root;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// When styles in one collection set the same property, the later matching style takes
    /// precedence. That is why each plain variant is listed before the hover, current, done,
    /// disabled or checked variants that override it. The current-row tint comes after the hover
    /// tint, so the current row keeps its tint under the pointer.
    /// </summary>
    private void AddStyles()
    {
        // The setup classes the steps share (section, option, radio, badge...).
        Styles.Add(new Avalonia.Markup.Xaml.Styling.StyleInclude(new Uri("avares://ZalvoVo/")) { Source = new Uri("avares://ZalvoVo/Setup/SetupStyles.axaml") });
        // MinHeight and MinWidth are set explicitly so a minimum from the control theme cannot
        // make the bar thicker than 5 px or keep it from shrinking beside the progress label. A
        // radius of 3 rounds its ends.
        Styles.Add(new Style(x => x.OfType<ProgressBar>().Class("rail"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 5d),
                new Setter(Layoutable.MinHeightProperty, 5d),
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(3)),
                Resource(TemplatedControl.BackgroundProperty, "Canvas3Brush"),
                Resource(TemplatedControl.ForegroundProperty, "TealBrightBrush"),
            },
        });

        // Base look for a rail step row. A transparent rather than null background makes the whole
        // row hit-testable, so taps and hover register in the gap between the node and the title.
        Styles.Add(new Style(x => x.OfType<Border>().Class("railrow"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 34d),
                new Setter(Decorator.PaddingProperty, new Thickness(6, 0, 8, 0)),
                Resource(Border.CornerRadiusProperty, "RadiusMd"),
                new Setter(Border.BackgroundProperty, Brushes.Transparent),
            },
        });
        // The hand cursor appears only when the row's clickable class is set, which BuildStepRow
        // ties to IsClickable.
        Styles.Add(new Style(x => x.OfType<Border>().Class("railrow").Class("clickable"))
        {
            Setters = { new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)) },
        });
        // Hover feedback is limited to clickable rows, so rows that cannot be jumped to give no
        // visual invitation.
        Styles.Add(new Style(x => x.OfType<Border>().Class("railrow").Class("clickable").Class(":pointerover"))
        {
            Setters = { Resource(Border.BackgroundProperty, "Canvas3Brush") },
        });
        // The current step's row gets a teal tint, listed after the hover style so it wins when
        // both match.
        Styles.Add(new Style(x => x.OfType<Border>().Class("railrow").Class("current"))
        {
            Setters = { Resource(Border.BackgroundProperty, "TealTintBrush") },
        });

        // Row titles use three levels of emphasis: faint for untouched steps, dim for done steps,
        // and bright bold for the current step.
        Styles.Add(new Style(x => x.OfType<Border>().Class("railrow").Descendant().OfType<TextBlock>().Class("railtext"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 13.5),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
                Resource(TextBlock.ForegroundProperty, "FaintBrush"),
            },
        });
        // Done rows are raised one level above untouched rows, but stay below the current row.
        Styles.Add(new Style(x => x.OfType<Border>().Class("railrow").Class("done").Descendant().OfType<TextBlock>().Class("railtext"))
        {
            Setters = { Resource(TextBlock.ForegroundProperty, "DimBrush") },
        });
        // The current step's title is the brightest and the only bold one.
        Styles.Add(new Style(x => x.OfType<Border>().Class("railrow").Class("current").Descendant().OfType<TextBlock>().Class("railtext"))
        {
            Setters =
            {
                Resource(TextBlock.ForegroundProperty, "BrightBrush"),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
            },
        });

        // Connector lines are 2 by 6 px, centred above and below the node. With the 20 px node the
        // track stacks 6 + 20 + 6 = 32 px in a 34 px row, leaving 1 px above and below between
        // adjacent rows.
        Styles.Add(new Style(x => x.OfType<Border>().Class("railrow").Descendant().OfType<Border>().Class("line"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 2d),
                new Setter(Layoutable.HeightProperty, 6d),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(1)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                Resource(Border.BackgroundProperty, "EdgeBrush"),
            },
        });
        // A lit connector turns teal; BuildStepRow sets lit from TopLineActive or
        // BottomLineActive.
        Styles.Add(new Style(x => x.OfType<Border>().Class("railrow").Descendant().OfType<Border>().Class("line").Class("lit"))
        {
            Setters = { Resource(Border.BackgroundProperty, "TealBrush") },
        });

        // A 20 px square with radius 10 draws a circle outlined with a 1.5 px edge; its fill stays
        // transparent until a state class changes it.
        Styles.Add(new Style(x => x.OfType<Border>().Class("railrow").Descendant().OfType<Border>().Class("node"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 20d),
                new Setter(Layoutable.HeightProperty, 20d),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1.5)),
                Resource(Border.BorderBrushProperty, "EdgeBrush"),
                new Setter(Border.BackgroundProperty, Brushes.Transparent),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });
        // A done step's node is filled solid teal, which is the backdrop for the tick icon.
        Styles.Add(new Style(x => x.OfType<Border>().Class("railrow").Class("done").Descendant().OfType<Border>().Class("node"))
        {
            Setters =
            {
                Resource(Border.BackgroundProperty, "TealBrush"),
                Resource(Border.BorderBrushProperty, "TealBrush"),
            },
        });
        // The current node keeps its transparent fill but gets a brighter ring, thickened from 1.5
        // to 2 px.
        Styles.Add(new Style(x => x.OfType<Border>().Class("railrow").Class("current").Descendant().OfType<Border>().Class("node"))
        {
            Setters =
            {
                Resource(Border.BorderBrushProperty, "TealBrightBrush"),
                new Setter(Border.BorderThicknessProperty, new Thickness(2)),
            },
        });
        // Skipped nodes get a muted fill behind the dash icon.
        Styles.Add(new Style(x => x.OfType<Border>().Class("railrow").Class("skipped").Descendant().OfType<Border>().Class("node"))
        {
            Setters = { Resource(Border.BackgroundProperty, "Canvas3Brush") },
        });

        // The node overlays a dot, a tick and a dash, each hidden by default. Only one state class
        // reveals each: current shows the dot, done the tick, skipped the dash.
        Styles.Add(new Style(x => x.OfType<Border>().Class("railrow").Descendant().OfType<Ellipse>().Class("dot"))
        {
            Setters = { new Setter(IsVisibleProperty, false) },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("railrow").Class("current").Descendant().OfType<Ellipse>().Class("dot"))
        {
            Setters =
            {
                new Setter(IsVisibleProperty, true),
                Resource(Shape.FillProperty, "TealBrightBrush"),
            },
        });
        // The tick is hidden unless the row is done.
        Styles.Add(new Style(x => x.OfType<Border>().Class("railrow").Descendant().OfType<MaterialIcon>().Class("tick"))
        {
            Setters = { new Setter(IsVisibleProperty, false) },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("railrow").Class("done").Descendant().OfType<MaterialIcon>().Class("tick"))
        {
            Setters =
            {
                new Setter(IsVisibleProperty, true),
                Resource(TemplatedControl.ForegroundProperty, "OnTealBrush"),
            },
        });
        // The dash is hidden unless the row is skipped.
        Styles.Add(new Style(x => x.OfType<Border>().Class("railrow").Descendant().OfType<MaterialIcon>().Class("dash"))
        {
            Setters = { new Setter(IsVisibleProperty, false) },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("railrow").Class("skipped").Descendant().OfType<MaterialIcon>().Class("dash"))
        {
            Setters =
            {
                new Setter(IsVisibleProperty, true),
                Resource(TemplatedControl.ForegroundProperty, "FaintBrush"),
            },
        });

        // Sizing for the main call-to-action button; its colours come from the primary class and
        // the cta rules further down.
        Styles.Add(new Style(x => x.OfType<Button>().Class("cta"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(22, 11, 22, 11)),
                new Setter(TemplatedControl.FontSizeProperty, 14.5),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            },
        });

        // The selector reaches into the Button template by its part name, so a disabled ghost
        // button shows no filled background.
        Styles.Add(new Style(x => x.OfType<Border>().Class("actionbar").Descendant().OfType<Button>().Class("ghost").Class(":disabled")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) },
        });
        // Ghost buttons colour their TextBlock and MaterialIcon separately, because the text and
        // the icon each carry their own foreground property. The hover and disabled rules below
        // repeat the same pair.
        Styles.Add(new Style(x => x.OfType<Border>().Class("actionbar").Descendant().OfType<Button>().Class("ghost").Descendant().OfType<TextBlock>())
        {
            Setters = { Resource(TextBlock.ForegroundProperty, "DimBrush") },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("actionbar").Descendant().OfType<Button>().Class("ghost").Descendant().OfType<MaterialIcon>())
        {
            Setters = { Resource(TemplatedControl.ForegroundProperty, "DimBrush") },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("actionbar").Descendant().OfType<Button>().Class("ghost").Class(":pointerover").Descendant().OfType<TextBlock>())
        {
            Setters = { Resource(TextBlock.ForegroundProperty, "BrightBrush") },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("actionbar").Descendant().OfType<Button>().Class("ghost").Class(":pointerover").Descendant().OfType<MaterialIcon>())
        {
            Setters = { Resource(TemplatedControl.ForegroundProperty, "BrightBrush") },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("actionbar").Descendant().OfType<Button>().Class("ghost").Class(":disabled").Descendant().OfType<TextBlock>())
        {
            Setters = { Resource(TextBlock.ForegroundProperty, "FaintBrush") },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("actionbar").Descendant().OfType<Button>().Class("ghost").Class(":disabled").Descendant().OfType<MaterialIcon>())
        {
            Setters = { Resource(TemplatedControl.ForegroundProperty, "FaintBrush") },
        });

        // Content of the cta button is drawn in the on-teal colour so it reads against the teal
        // fill.
        Styles.Add(new Style(x => x.OfType<Button>().Class("cta").Descendant().OfType<TextBlock>())
        {
            Setters = { Resource(TextBlock.ForegroundProperty, "OnTealBrush") },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("cta").Descendant().OfType<MaterialIcon>())
        {
            Setters = { Resource(TemplatedControl.ForegroundProperty, "OnTealBrush") },
        });
        // The spinner Arc is a shape, so it is coloured through Stroke rather than a foreground.
        Styles.Add(new Style(x => x.OfType<Button>().Class("cta").Descendant().OfType<Arc>())
        {
            Setters = { Resource(Shape.StrokeProperty, "OnTealBrush") },
        });
        // Disabled variants come after the enabled ones so they override the on-teal colours.
        Styles.Add(new Style(x => x.OfType<Button>().Class("cta").Class(":disabled").Descendant().OfType<TextBlock>())
        {
            Setters = { Resource(TextBlock.ForegroundProperty, "FaintBrush") },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("cta").Class(":disabled").Descendant().OfType<MaterialIcon>())
        {
            Setters = { Resource(TemplatedControl.ForegroundProperty, "FaintBrush") },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("cta").Class(":disabled").Descendant().OfType<Arc>())
        {
            Setters = { Resource(Shape.StrokeProperty, "DimBrush") },
        });

        // Key-cap look for keyboard hints: the 2 px bottom border against 1 px elsewhere gives a
        // raised key edge.
        Styles.Add(new Style(x => x.OfType<Border>().Class("kbd"))
        {
            Setters =
            {
                Resource(Border.BackgroundProperty, "Canvas3Brush"),
                Resource(Border.BorderBrushProperty, "EdgeBrush"),
                new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 2)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(5)),
                new Setter(Decorator.PaddingProperty, new Thickness(6, 1, 6, 1)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });
        // Child() matches only a TextBlock placed directly in the key cap, not deeper text.
        Styles.Add(new Style(x => x.OfType<Border>().Class("kbd").Child().OfType<TextBlock>())
        {
            Setters =
            {
                Resource(TextBlock.FontFamilyProperty, "MonoFont"),
                new Setter(TextBlock.FontSizeProperty, 10.5),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                Resource(TextBlock.ForegroundProperty, "DimBrush"),
            },
        });

        // The style matches only while the arc is visible, so the endless rotation runs just while
        // the spinner is shown and stops when IsBusy hides it.
        Styles.Add(new Style(x => x.OfType<Arc>().Class("spinner").PropertyEquals(IsVisibleProperty, true))
        {
            Animations =
            {
                new Animation
                {
                    // One full turn every 0.8 s, which is 360 / 0.8 = 450 degrees per second.
                    Duration = TimeSpan.FromSeconds(0.8),
                    IterationCount = IterationCount.Infinite,
                    Children =
                    {
                        new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(RotateTransform.AngleProperty, 0d) } },
                        new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(RotateTransform.AngleProperty, 360d) } },
                    },
                },
            },
        });

        // Checked toggle switches recolour their named template part to the teal accent instead of
        // the theme's default accent.
        Styles.Add(new Style(x => x.OfType<ToggleSwitch>().Class(":checked").Template().OfType<Border>().Name("SwitchKnobBounds"))
        {
            Setters =
            {
                Resource(Border.BackgroundProperty, "TealBrush"),
                Resource(Border.BorderBrushProperty, "TealBrush"),
            },
        });
        // Hovering a checked switch darkens the teal; listed after the plain checked rule so it
        // wins.
        Styles.Add(new Style(x => x.OfType<ToggleSwitch>().Class(":checked").Class(":pointerover").Template().OfType<Border>().Name("SwitchKnobBounds"))
        {
            Setters =
            {
                Resource(Border.BackgroundProperty, "TealDarkBrush"),
                Resource(Border.BorderBrushProperty, "TealDarkBrush"),
            },
        });
        // The knob of a checked switch uses the on-teal colour so it stands out on the teal track.
        Styles.Add(new Style(x => x.OfType<ToggleSwitch>().Class(":checked").Template().OfType<Ellipse>().Name("SwitchKnobOn"))
        {
            Setters = { Resource(Shape.FillProperty, "OnTealBrush") },
        });
        // Checked check boxes fill their box with teal.
        Styles.Add(new Style(x => x.OfType<CheckBox>().Class(":checked").Template().OfType<Border>().Name("NormalRectangle"))
        {
            Setters =
            {
                Resource(Border.BackgroundProperty, "TealBrush"),
                Resource(Border.BorderBrushProperty, "TealBrush"),
            },
        });
        // The check mark is a Path named CheckGlyph. The radio rule below uses the same part name,
        // but its type selector targets an Ellipse, so the two rules stay apart.
        Styles.Add(new Style(x => x.OfType<CheckBox>().Class(":checked").Template().OfType<Avalonia.Controls.Shapes.Path>().Name("CheckGlyph"))
        {
            Setters = { Resource(Shape.FillProperty, "OnTealBrush") },
        });
        // Checked radio buttons fill and stroke their outer circle in teal.
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class(":checked").Template().OfType<Ellipse>().Name("CheckOuterEllipse"))
        {
            Setters =
            {
                Resource(Shape.FillProperty, "TealBrush"),
                Resource(Shape.StrokeProperty, "TealBrush"),
            },
        });
        // The radio's inner dot uses the on-teal colour against that fill.
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class(":checked").Template().OfType<Ellipse>().Name("CheckGlyph"))
        {
            Setters = { Resource(Shape.FillProperty, "OnTealBrush") },
        });
    }

    /// <summary>
    /// Builds the fixed 304 px left column. A decorative haze sits behind a four-row grid: the
    /// brand, the title with progress, the scrolling phase list and the version footer.
    /// ClipToBounds cuts off the part of the haze that extends past the rail.
    /// </summary>
    private Control BuildRail(NameScope nameScope)
    {
        var rail = new Border
        {
            Width = 304,
            ClipToBounds = true,
            BorderThickness = new Thickness(0, 0, 1, 0),
        };
        // The rail occupies the Auto column of the root grid, so its fixed width decides where the
        // main area starts.
        Grid.SetColumn(rail, 0);
        BindResource(rail, Border.BackgroundProperty, "Canvas2Brush");
        BindResource(rail, Border.BorderBrushProperty, "EdgeSoftBrush");

        // A Panel places all children in the same space, so the haze added first lies behind the
        // content grid.
        var layers = new Panel();
        rail.Child = layers;

        // The haze's centre lands at x = -230 + 230 = 0 and y = -250 + 230 = -20. Only the
        // lower-right part of the glow falls inside the clipped rail. Hit testing is off so it
        // never intercepts pointer input.
        var haze = new Ellipse
        {
            Width = 460,
            Height = 460,
            Margin = new Thickness(-230, -250, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Opacity = 0.3,
            IsHitTestVisible = false,
        };
        // The GradientStop is not a control and cannot look up resources itself, so the ellipse's
        // resource observable feeds its colour and keeps it in step with the theme.
        var hazeCenter = new GradientStop { Offset = 0 };
        hazeCenter.Bind(GradientStop.ColorProperty, haze.GetResourceObservable("TealColor"));
        haze.Fill = new RadialGradientBrush
        {
            GradientStops = { hazeCenter, new GradientStop(Colors.Transparent, 1) },
        };
        layers.Children.Add(haze);

        // Row 2 is star-sized, so the phase list takes whatever height the brand, header and
        // footer leave.
        var content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            Margin = new Thickness(26, 28, 18, 20),
        };
        layers.Children.Add(content);

        // The brand wordmark is two runs side by side; the suffix gets the heading font and the
        // bright teal from resources.
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 0, 0, 0) };
        brand.Children.Add(new TextBlock { Classes = { "h2" }, FontSize = 24, Text = "eltador" });
        var brandSuffix = new TextBlock { FontWeight = FontWeight.Light, FontSize = 24, Text = " hub" };
        BindResource(brandSuffix, TextBlock.FontFamilyProperty, "HeadingFont");
        BindResource(brandSuffix, TextBlock.ForegroundProperty, "TealBrightBrush");
        brand.Children.Add(brandSuffix);
        content.Children.Add(brand);

        // The header's title and subtitle come from RailTitle and RailSubtitle, so the view model
        // can change them per situation.
        var header = new StackPanel { Margin = new Thickness(2, 24, 8, 18), Spacing = 6 };
        Grid.SetRow(header, 1);
        var title = new TextBlock { Classes = { "h3" }, FontSize = 19 };
        title.Bind(TextBlock.TextProperty, new Binding("RailTitle"));
        header.Children.Add(title);
        var subtitle = new TextBlock { Classes = { "caption" }, FontSize = 12.5, LineHeight = 18 };
        subtitle.Bind(TextBlock.TextProperty, new Binding("RailSubtitle"));
        header.Children.Add(subtitle);

        // The bar stretches in the star column while the label column sizes to its text.
        var progressRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 12, 0, 0),
        };
        // Hidden when there are no steps, so an empty setup shows no progress at all.
        progressRow.Bind(IsVisibleProperty, new Binding("HasSteps"));
        // With Minimum 0 and Maximum 1, Progress is read as a fraction: 0.4 fills 40% of the bar.
        var progressBar = new ProgressBar
        {
            Classes = { "rail" },
            Minimum = 0,
            Maximum = 1,
            VerticalAlignment = VerticalAlignment.Center,
        };
        progressBar.Bind(RangeBase.ValueProperty, new Binding("Progress"));
        progressRow.Children.Add(progressBar);
        var progressText = new TextBlock
        {
            Classes = { "caption" },
            FontSize = 11.5,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(progressText, 1);
        progressText.Bind(TextBlock.TextProperty, new Binding("ProgressLabel"));
        progressRow.Children.Add(progressText);
        header.Children.Add(progressRow);
        content.Children.Add(header);

        // The -6 left margin offsets the 6 px left padding of each rail row, so row contents start
        // near the column's text edge while the hover tint reaches further left.
        var railScroller = new ScrollViewer
        {
            Name = "RailScroller",
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(-6, 0, 0, 0),
        };
        Grid.SetRow(railScroller, 2);
        // Registered in the name scope so the scroller can be found by name once
        // InitializeComponent completes the scope.
        nameScope.Register("RailScroller", railScroller);
        // The wizard collapses the phase groups when they overflow this height.
        railScroller.SizeChanged += (_, e) => (DataContext as SetupWizardViewModel)?.SetRailViewportHeight(e.NewSize.Height);
        // The template builds a fresh group row per item and ignores the item argument. Its
        // bindings resolve against each SetupPhaseGroup through the inherited DataContext.
        var groups = new ItemsControl();
        groups.Bind(ItemsControl.ItemsSourceProperty, new Binding("Phases"));
        groups.ItemTemplate = new FuncDataTemplate<SetupPhaseGroup>((_, _) => BuildPhaseGroupRow());
        railScroller.Content = groups;
        content.Children.Add(railScroller);

        // The footer shows VersionLabel from the view model in the smallest faint text.
        var footer = new TextBlock { Classes = { "faint" }, FontSize = 11, Margin = new Thickness(2, 12, 0, 0) };
        Grid.SetRow(footer, 3);
        footer.Bind(TextBlock.TextProperty, new Binding("VersionLabel"));
        content.Children.Add(footer);

        return rail;
    }

    /// <summary>One phase of the rail: its header (title and, when collapsed, the summary pill)
    /// over its step rows.</summary>
    private Control BuildPhaseGroupRow()
    {
        // This HasSteps binding resolves on the phase group, not on the wizard, so a group without
        // steps takes no space in the rail.
        var root = new StackPanel { Margin = new Thickness(0, 0, 6, 4) };
        root.Bind(IsVisibleProperty, new Binding("HasSteps"));

        var header = new Grid { Height = 34, ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(6, 0, 0, 0) };
        var title = new TextBlock { Classes = { "section" }, VerticalAlignment = VerticalAlignment.Center };
        // The accent class marks the group holding the current step. The null anchor leaves the
        // binding resolved against the row's own DataContext.
        title.BindClass("accent", new Binding("IsCurrent"), null!);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Children.Add(title);
        // The summary pill appears only when ShowSummary is true and takes the ok style once the
        // group is complete.
        var pill = new Border { Classes = { "pill" }, Padding = new Thickness(8, 1, 8, 1), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(pill, 1);
        pill.BindClass("ok", new Binding("IsComplete"), null!);
        pill.Bind(IsVisibleProperty, new Binding("ShowSummary"));
        var summary = new TextBlock { FontSize = 10.5 };
        summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
        pill.Child = summary;
        header.Children.Add(pill);
        root.Children.Add(header);

        // A group that is not expanded keeps its header and pill but hides its step rows, which
        // shortens the rail.
        var steps = new ItemsControl();
        steps.Bind(ItemsControl.ItemsSourceProperty, new Binding("Steps"));
        steps.Bind(IsVisibleProperty, new Binding("IsExpanded"));
        steps.ItemTemplate = new FuncDataTemplate<SetupStepEntry>((_, _) => BuildStepRow());
        root.Children.Add(steps);
        return root;
    }

    /// <summary>One step of the rail: the node between its connector lines, and its title. A
    /// visited row jumps back to its step when clicked.</summary>
    private Control BuildStepRow()
    {
        // Each state flag toggles one class, and the railrow rules in AddStyles turn those classes
        // into tint, title weight, node look and cursor.
        var row = new Border { Classes = { "railrow" } };
        row.BindClass("current", new Binding("IsCurrentStep"), null!);
        row.BindClass("done", new Binding("IsDone"), null!);
        row.BindClass("skipped", new Binding("IsSkipped"), null!);
        row.BindClass("clickable", new Binding("IsClickable"), null!);
        // Screen readers announce the row by its step title, since the row itself has no text
        // content of its own.
        row.Bind(AutomationProperties.NameProperty, new Binding("Title"));
        // The handler reads the view's DataContext, the wizard view model, and passes the row's
        // step entry as the parameter. The tap reaches JumpToCommand whether or not the row
        // carries the clickable class; ?. skips it when there is no view model.
        row.Tapped += (_, _) => (DataContext as SetupWizardViewModel)?.JumpToCommand.Execute(row.DataContext);

        // The top line of the first row in a group gets opacity 0 through HiddenWhenTrue. It keeps
        // its 6 px, so nodes stay vertically aligned across rows.
        var topLine = new Border { Classes = { "line" } };
        topLine.BindClass("lit", new Binding("TopLineActive"), null!);
        topLine.Bind(OpacityProperty, new Binding("IsFirstInGroup") { Converter = HiddenWhenTrue });
        // The node's Panel stacks the dot, tick and dash on top of each other; the styles keep at
        // most one of them visible per state.
        var node = new Border
        {
            Classes = { "node" },
            Child = new Panel
            {
                Children =
                {
                    new Ellipse { Classes = { "dot" }, Width = 8, Height = 8, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                    new MaterialIcon { Classes = { "tick" }, Kind = MaterialIconKind.Check, Width = 13, Height = 13 },
                    new MaterialIcon { Classes = { "dash" }, Kind = MaterialIconKind.Minus, Width = 13, Height = 13 },
                },
            },
        };
        // The bottom line follows the same rule for the last row in a group, so the connector does
        // not trail past the group's end.
        var bottomLine = new Border { Classes = { "line" } };
        bottomLine.BindClass("lit", new Binding("BottomLineActive"), null!);
        bottomLine.Bind(OpacityProperty, new Binding("IsLastInGroup") { Converter = HiddenWhenTrue });
        // The track is as wide as the node (20 px), so the 2 px lines centre exactly on it.
        var track = new StackPanel { Width = 20, VerticalAlignment = VerticalAlignment.Center, Children = { topLine, node, bottomLine } };

        // The rail has a fixed width, so long step titles are cut with an ellipsis instead of
        // wrapping and breaking the 34 px row height.
        var text = new TextBlock { Classes = { "railtext" }, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(text, 1);
        text.Bind(TextBlock.TextProperty, new Binding("Title"));

        // The track sizes to its content and the title takes the remaining width.
        row.Child = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Children = { track, text } };
        return row;
    }

    /// <summary>A connector line at the open end of a group keeps its space but is not drawn.</summary>
    private static readonly Avalonia.Data.Converters.IValueConverter HiddenWhenTrue =
        new Avalonia.Data.Converters.FuncValueConverter<bool, double>(hide => hide ? 0 : 1);

    /// <summary>
    /// Builds the right column in three rows: the step stage with its overlays, the error banner,
    /// and the action bar.
    /// </summary>
    private Control BuildMain()
    {
        var main = new Grid { RowDefinitions = new RowDefinitions("*,Auto,Auto") };
        Grid.SetColumn(main, 1);

        // The step and the "nothing to set up" message share row 0. Which one shows depends only
        // on HasSteps and IsEmpty.
        var stage = new TransitioningContentControl();
        Grid.SetRow(stage, 0);
        // Frame is the current step's content; each new value is swapped in through
        // StepTransition.
        stage.Bind(ContentControl.ContentProperty, new Binding("Frame"));
        stage.Bind(TransitioningContentControl.PageTransitionProperty, new Binding("StepTransition"));
        // When IsGoingBack is true the transition plays reversed, so moving back animates in the
        // opposite direction to moving forward.
        stage.Bind(TransitioningContentControl.IsTransitionReversedProperty, new Binding("IsGoingBack"));
        stage.Bind(IsVisibleProperty, new Binding("HasSteps"));
        main.Children.Add(stage);

        // The empty-state message is centred and capped at 460 px wide so its text wraps into a
        // narrow block.
        var emptyState = new StackPanel
        {
            MaxWidth = 460,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetRow(emptyState, 0);
        emptyState.Bind(IsVisibleProperty, new Binding("IsEmpty"));
        // A 72 px square with radius 36 forms a circular badge around the 36 px check icon.
        var badge = new Border
        {
            Width = 72,
            Height = 72,
            CornerRadius = new CornerRadius(36),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        BindResource(badge, Border.BackgroundProperty, "OkTintBrush");
        var badgeIcon = new MaterialIcon { Kind = MaterialIconKind.CheckCircle, Width = 36, Height = 36 };
        BindResource(badgeIcon, TemplatedControl.ForegroundProperty, "OkBrush");
        badge.Child = badgeIcon;
        emptyState.Children.Add(badge);
        var emptyTitle = new TextBlock
        {
            Classes = { "h2" },
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
        };
        emptyTitle.Bind(TextBlock.TextProperty, new Binding("EmptyTitle"));
        emptyState.Children.Add(emptyTitle);
        var emptyBody = new TextBlock
        {
            Classes = { "body", "muted" },
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
        };
        emptyBody.Bind(TextBlock.TextProperty, new Binding("EmptyBody"));
        emptyState.Children.Add(emptyBody);
        main.Children.Add(emptyState);

        // The close button is added after the stage in the same row, so it draws above the step
        // content in the top-right corner.
        var close = new Button
        {
            Classes = { "icon" },
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 16, 16, 0),
            Content = new MaterialIcon { Kind = MaterialIconKind.Close, Width = 20, Height = 20 },
        };
        Grid.SetRow(close, 0);
        close.Bind(IsVisibleProperty, new Binding("CanClose"));
        close.Bind(Button.CommandProperty, new Binding("CloseCommand"));
        // The tooltip and the automation name use separate localized strings.
        Localize(close, ToolTip.TipProperty, "setup-engine.action.close_tip");
        Localize(close, AutomationProperties.NameProperty, "setup-engine.action.close");
        main.Children.Add(close);

        // The 52 px side margin and 780 px MaxWidth match the action bar's padding and grid width,
        // so the banner lines up with the buttons below it. Its Auto row shrinks to nothing while
        // HasError is false.
        var errorBanner = new Border
        {
            Classes = { "banner", "err" },
            MaxWidth = 780,
            Margin = new Thickness(52, 0, 52, 12),
        };
        Grid.SetRow(errorBanner, 1);
        errorBanner.Bind(IsVisibleProperty, new Binding("HasError"));
        var errorRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var errorIcon = new MaterialIcon
        {
            Kind = MaterialIconKind.AlertCircleOutline,
            Width = 18,
            Height = 18,
            Margin = new Thickness(0, 0, 10, 0),
        };
        BindResource(errorIcon, TemplatedControl.ForegroundProperty, "ErrBrush");
        errorRow.Children.Add(errorIcon);
        var errorText = new TextBlock { Classes = { "body" }, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(errorText, 1);
        errorText.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        errorRow.Children.Add(errorText);
        errorBanner.Child = errorRow;
        main.Children.Add(errorBanner);

        // The action bar places itself in row 2 inside BuildActionBar.
        main.Children.Add(BuildActionBar());
        return main;
    }

    /// <summary>
    /// Builds the bottom bar: back on the left, key hints centred, and skip and continue on the
    /// right. All commands and visibility come from view-model bindings.
    /// </summary>
    private Control BuildActionBar()
    {
        var actionBar = new Border
        {
            Classes = { "actionbar" },
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(52, 14, 52, 14),
        };
        Grid.SetRow(actionBar, 2);
        BindResource(actionBar, Border.BorderBrushProperty, "EdgeSoftBrush");

        // Columns are back (Auto), hints (star, centred), skip (Auto) and continue (Auto). A
        // hidden button frees its Auto column for the hints.
        var bar = new Grid
        {
            MaxWidth = 780,
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
        };
        actionBar.Child = bar;

        // The back button is visible only when CanGoBack is true. Its automation name uses the
        // same localization key as its visible text.
        var back = new Button { Classes = { "ghost" } };
        Grid.SetColumn(back, 0);
        back.Bind(Button.CommandProperty, new Binding("BackCommand"));
        back.Bind(IsVisibleProperty, new Binding("CanGoBack"));
        Localize(back, AutomationProperties.NameProperty, "setup-engine.action.back");
        var backContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        backContent.Children.Add(new MaterialIcon { Kind = MaterialIconKind.ArrowLeft, Width = 17, Height = 17 });
        var backText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Localize(backText, TextBlock.TextProperty, "setup-engine.action.back");
        backContent.Children.Add(backText);
        back.Content = backContent;
        bar.Children.Add(back);

        var keyHints = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 6,
        };
        Grid.SetColumn(keyHints, 1);
        // The hint strip as a whole follows ShowKeyHint. Within it, the Esc hint and its label
        // also follow CanGoBack, so they hide together with the back button.
        keyHints.Bind(IsVisibleProperty, new Binding("ShowKeyHint"));

        // The Enter key cap, followed by its "continue" label.
        var enterKeyText = new TextBlock();
        Localize(enterKeyText, TextBlock.TextProperty, "setup-engine.keys.enter");
        keyHints.Children.Add(new Border { Classes = { "kbd" }, Child = enterKeyText });

        var continueHint = new TextBlock
        {
            Classes = { "faint" },
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        Localize(continueHint, TextBlock.TextProperty, "setup-engine.keys.continue");
        keyHints.Children.Add(continueHint);

        // The Esc key cap, hidden along with the back button.
        var escKeyText = new TextBlock();
        Localize(escKeyText, TextBlock.TextProperty, "setup-engine.keys.esc");
        var escKey = new Border { Classes = { "kbd" }, Child = escKeyText };
        escKey.Bind(IsVisibleProperty, new Binding("CanGoBack"));
        keyHints.Children.Add(escKey);

        var backHint = new TextBlock
        {
            Classes = { "faint" },
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Localize(backHint, TextBlock.TextProperty, "setup-engine.keys.back");
        backHint.Bind(IsVisibleProperty, new Binding("CanGoBack"));
        keyHints.Children.Add(backHint);
        bar.Children.Add(keyHints);

        // The right margin keeps 10 px between skip and the continue button.
        var skip = new Button { Classes = { "ghost" }, Margin = new Thickness(0, 0, 10, 0) };
        Grid.SetColumn(skip, 2);
        skip.Bind(Button.CommandProperty, new Binding("SkipCommand"));
        skip.Bind(IsVisibleProperty, new Binding("CanSkip"));
        var skipText = new TextBlock();
        Localize(skipText, TextBlock.TextProperty, "setup-engine.action.skip");
        skip.Content = skipText;
        bar.Children.Add(skip);

        // MinWidth 148 keeps the continue button from shrinking below that width when its label is
        // short.
        var primary = new Button { Classes = { "primary", "cta" }, MinWidth = 148 };
        Grid.SetColumn(primary, 3);
        primary.Bind(Button.CommandProperty, new Binding("ContinueCommand"));
        // The same ContinueLabel feeds the automation name and the visible text, so both always
        // read the same.
        primary.Bind(AutomationProperties.NameProperty, new Binding("ContinueLabel"));
        var primaryContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // A 270-degree sweep leaves a 90-degree gap, which makes the rotation from the spinner
        // style visible.
        var spinner = new Arc
        {
            Classes = { "spinner" },
            Width = 16,
            Height = 16,
            StartAngle = 0,
            SweepAngle = 270,
            StrokeThickness = 2,
            StrokeLineCap = PenLineCap.Round,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The spinner and the arrow icon bind to IsBusy and its negation, so only one of the two
        // shows at a time.
        spinner.Bind(IsVisibleProperty, new Binding("IsBusy"));
        primaryContent.Children.Add(spinner);
        var primaryText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        primaryText.Bind(TextBlock.TextProperty, new Binding("ContinueLabel"));
        primaryContent.Children.Add(primaryText);
        var primaryIcon = new MaterialIcon { Kind = MaterialIconKind.ArrowRight, Width = 17, Height = 17 };
        primaryIcon.Bind(IsVisibleProperty, new Binding("!IsBusy"));
        primaryContent.Children.Add(primaryIcon);
        primary.Content = primaryContent;
        bar.Children.Add(primary);

        return actionBar;
    }

    /// <summary>
    /// A DynamicResourceExtension inside a style setter re-resolves the key wherever the style
    /// applies, so styled values follow theme changes.
    /// </summary>
    private static Setter Resource(AvaloniaProperty property, string key) =>
        new(property, new DynamicResourceExtension(key));

    /// <summary>
    /// The observable resolves the key from the target's place in the tree, so the value updates
    /// when the target is attached or the resource changes.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));

    /// <summary>
    /// Gives a property its localized text from a key.
    /// </summary>
    private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // TExtension's result for the key is obtained with a null service provider. A binding
        // result is attached so the text can update later; any other result is set once as a plain
        // value.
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
}
