/*
 * Builds the appearance step's whole visual tree in code rather than markup. It first registers
 * styles: the shared wizard styles, plus local rules that give "mock" previews their template and
 * draw the skeleton rows used by the density previews. It then stacks a header, a grid of theme
 * tiles, a grid of density tiles and a note inside a scroll viewer. Each tile is a grouped radio
 * button whose IsChecked binds to a flag on the data context. All visible text and accessible
 * names come from localisation keys, resolved through Text and Localized.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Controls;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Setup.Steps.Personalise
{
    public partial class AppearanceStepView : UserControl
    {
        private void BuildLayout()
        {
            Styles.Add(LoadSharedStyles());
            // Every ContentControl with the "mock" class gets its template from
            // BuildLayoutPreview, built once per templated control, so each preview owns a
            // separate tree. BuildHalfPreview sets CornerRadius and BorderThickness as local
            // values, and these take precedence over the 10 radius and 1 border here.
            Styles.Add(new Style(x => x.OfType<ContentControl>().Class("mock"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.TemplateProperty,
                        new FuncControlTemplate<ContentControl>((_, _) => BuildLayoutPreview())),
                }
            });
            // A "drow" is one skeleton list row: 25 high with a single bottom hairline and 8 of
            // horizontal padding.
            Styles.Add(new Style(x => x.OfType<Border>().Class("drow"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 25d),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("EdgeSoftBrush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
                    new Setter(Decorator.PaddingProperty, new Thickness(8, 0, 8, 0)),
                }
            });
            // Added after the plain "drow" rule, so rows that also carry "compact" end up 17 high
            // instead of 25.
            Styles.Add(new Style(x => x.OfType<Border>().Class("drow").Class("compact"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 17d),
                }
            });
            // A 9 by 9 square with a 4.5 radius renders as a circle, tinted teal from the active
            // theme's resources.
            Styles.Add(new Style(x => x.OfType<Border>().Class("drow").Descendant().OfType<Border>().Class("dot"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 9d),
                    new Setter(Layoutable.HeightProperty, 9d),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(4.5)),
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TealBrush")),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                }
            });
            // Skeleton bars are 4 high and vertically centred in their row; their width comes from
            // the grid column they sit in.
            Styles.Add(new Style(x => x.OfType<Border>().Class("drow").Descendant().OfType<Border>().Class("skel"))
            {
                Setters =
                {
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(Layoutable.HeightProperty, 4d),
                }
            });

            // Content is capped at 1040 wide and pinned left, so wide windows leave empty space on
            // the right rather than stretching the tiles.
            var root = new StackPanel
            {
                MaxWidth = 1040,
                HorizontalAlignment = HorizontalAlignment.Left,
                Spacing = 22,
                Margin = new Thickness(0, 0, 16, 24),
            };
            // The scroll viewer lets the stacked sections scroll vertically when the step is
            // taller than the window.
            Content = new ScrollViewer { Content = root };

            // Sections appear top to bottom in the order they are added here.
            root.Children.Add(BuildHeader());
            root.Children.Add(BuildThemeSection());
            root.Children.Add(BuildDensitySection());
            root.Children.Add(BuildNote());

            // Gives this view its own name scope once the tree has been built.
            NameScope.SetNameScope(this, new NameScope());
        }

        /// <summary>The wizard's shared step styles (radio, tile, step icon).</summary>
        private static IStyle LoadSharedStyles() =>
            new StyleInclude(new Uri("avares://ZalvoVo/")) { Source = new Uri("avares://ZalvoVo/Setup/SetupStyles.axaml") };

        private static Control BuildHeader()
        {
            // The "stepIcon" class comes from the shared setup styles loaded above.
            var icon = new Border { Child = new MaterialIcon { Kind = MaterialIconKind.Palette } };
            icon.Classes.Add("stepIcon");

            var titles = new StackPanel
            {
                Margin = new Thickness(16, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2,
            };
            // The icon stays in the Auto column 0 and the titles go in the star column 1, so the
            // titles take whatever width remains.
            Grid.SetColumn(titles, 1);
            titles.Children.Add(Text("setup-personalise.eyebrow", "section"));
            titles.Children.Add(Text("setup-personalise.appearance.title", "h1"));

            var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            titleRow.Children.Add(icon);
            titleRow.Children.Add(titles);

            // The intro is capped at 700 wide so long paragraphs keep a readable line length.
            var intro = Text("setup-personalise.appearance.intro", "body", "muted");
            intro.MaxWidth = 700;
            intro.HorizontalAlignment = HorizontalAlignment.Left;

            var header = new StackPanel { Spacing = 12 };
            header.Children.Add(titleRow);
            header.Children.Add(intro);
            return header;
        }

        /// <summary>
        /// All three theme tiles share the group "personalise-theme", so checking one unchecks the
        /// others; each binds to its own flag (IsDark, IsLight or IsSystem).
        /// </summary>
        private static Control BuildThemeSection()
        {
            var tiles = new AutoGrid { MinItemWidth = 210, MaxColumns = 3, ColumnSpacing = 14, RowSpacing = 14 };
            tiles.Children.Add(BuildTile("personalise-theme", "IsDark", "setup-personalise.appearance.theme.dark",
                BuildThemeContent(BuildThemePreview(ThemeVariant.Dark), "setup-personalise.appearance.theme.dark")));
            tiles.Children.Add(BuildTile("personalise-theme", "IsLight", "setup-personalise.appearance.theme.light",
                BuildThemeContent(BuildThemePreview(ThemeVariant.Light), "setup-personalise.appearance.theme.light")));
            // The system tile has no single variant, so it shows a split dark and light preview
            // instead.
            tiles.Children.Add(BuildTile("personalise-theme", "IsSystem", "setup-personalise.appearance.theme.system",
                BuildThemeContent(BuildSplitPreview(), "setup-personalise.appearance.theme.system")));

            return BuildSection("setup-personalise.appearance.theme.section", tiles);
        }

        /// <summary>
        /// Standard shows 4 rows at 25 each (100) and compact shows 6 rows at 17 each (102). Both
        /// are drawn inside a 96-high clipped box, so the two previews look about equally full
        /// while compact plainly holds more rows.
        /// </summary>
        private static Control BuildDensitySection()
        {
            var tiles = new AutoGrid { MinItemWidth = 260, MaxColumns = 2, ColumnSpacing = 14, RowSpacing = 14 };
            tiles.Children.Add(BuildTile("personalise-density", "IsStandard", "setup-personalise.appearance.density.standard",
                BuildDensityContent("setup-personalise.appearance.density.standard", 4, false)));
            tiles.Children.Add(BuildTile("personalise-density", "IsCompact", "setup-personalise.appearance.density.compact",
                BuildDensityContent("setup-personalise.appearance.density.compact", 6, true)));

            return BuildSection("setup-personalise.appearance.density.section", tiles);
        }

        /// <summary>
        /// The note is an info icon beside caption text, laid out in an Auto,* grid.
        /// </summary>
        private static Control BuildNote()
        {
            // The 1 top margin nudges the 16-pixel icon down to sit level with the caption's first
            // line.
            var icon = new MaterialIcon
            {
                Kind = MaterialIconKind.InformationOutline,
                Width = 16,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 1, 0, 0),
            };
            // The foreground is bound as a dynamic resource, so the icon recolours when the theme
            // changes.
            icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FaintBrush"));

            var text = Text("setup-personalise.appearance.note", "caption");
            Grid.SetColumn(text, 1);
            text.Margin = new Thickness(10, 0, 0, 0);
            text.MaxWidth = 700;
            text.HorizontalAlignment = HorizontalAlignment.Left;

            var note = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            note.Children.Add(icon);
            note.Children.Add(text);
            return note;
        }

        private static Control BuildSection(string titleKey, Control body)
        {
            var section = new StackPanel { Spacing = 12 };
            section.Children.Add(Text(titleKey, "section"));
            section.Children.Add(body);
            return section;
        }

        /// <summary>
        /// The binding path is resolved against the tile's data context. The localised name is also
        /// set as the automation name, so assistive tools announce the tile even though its content
        /// is only a preview and labels.
        /// </summary>
        private static RadioButton BuildTile(string groupName, string bindingPath, string nameKey, Control content)
        {
            var tile = new RadioButton { GroupName = groupName };
            tile.Classes.Add("tile");
            tile.Bind(ToggleButton.IsCheckedProperty, new Binding(bindingPath));
            Localized(tile, AutomationProperties.NameProperty, nameKey);
            tile.Content = content;
            return tile;
        }

        private static Control BuildThemeContent(Control preview, string key)
        {
            var panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(preview);
            panel.Children.Add(BuildOption(key, new Thickness(10, 0, 0, 0)));
            return panel;
        }

        /// <summary>
        /// ThemeVariantScope forces the requested variant for its subtree, so dynamic resources
        /// inside the mock's template resolve from dark or light resources whatever the app theme
        /// is.
        /// </summary>
        private static Control BuildThemePreview(ThemeVariant variant)
        {
            var mock = new ContentControl { Height = 112 };
            mock.Classes.Add("mock");
            return new ThemeVariantScope { RequestedThemeVariant = variant, Child = mock };
        }

        /// <summary>
        /// Two equal star columns split the 112-high preview in half.
        /// </summary>
        private static Control BuildSplitPreview()
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), Height = 112 };
            // The dark half rounds only its left corners and omits its right border, and the light
            // half mirrors this. Together they form one frame with a 10 radius and no doubled seam
            // down the middle.
            grid.Children.Add(BuildHalfPreview(ThemeVariant.Dark, new CornerRadius(10, 0, 0, 10), new Thickness(1, 1, 0, 1)));

            var light = BuildHalfPreview(ThemeVariant.Light, new CornerRadius(0, 10, 10, 0), new Thickness(0, 1, 1, 1));
            Grid.SetColumn(light, 1);
            grid.Children.Add(light);
            return grid;
        }

        private static Control BuildHalfPreview(ThemeVariant variant, CornerRadius corners, Thickness borders)
        {
            // No height is set here, so each half fills the grid's 112 height.
            var mock = new ContentControl { Tag = "half", CornerRadius = corners, BorderThickness = borders };
            mock.Classes.Add("mock");
            return new ThemeVariantScope { RequestedThemeVariant = variant, Child = mock };
        }

        /// <summary>
        /// Row weights alternate by index, so 4 rows give line weights 3, 2, 3, 2, which varies the
        /// skeleton line lengths.
        /// </summary>
        private static Control BuildDensityContent(string key, int rowCount, bool compact)
        {
            var option = BuildOption(key, new Thickness(10, 0, 12, 0));
            option.VerticalAlignment = VerticalAlignment.Center;

            var rows = new StackPanel();
            for (var i = 0; i < rowCount; i++)
            {
                rows.Children.Add(BuildPreviewRow(i % 2 == 0 ? 3 : 2, compact));
            }

            var preview = new Border
            {
                Height = 96,
                CornerRadius = new CornerRadius(8),
                ClipToBounds = true,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(preview, 1);
            preview.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Canvas3Brush"));
            preview.Child = rows;

            // The option label takes the remaining width, and the preview is fixed at 148.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,148") };
            grid.Children.Add(option);
            grid.Children.Add(preview);
            return grid;
        }

        /// <summary>
        /// The three columns are Auto for the dot, lineWeight stars for the line and 1 star for the
        /// tail. With weight 3 the line gets 3/4 of the star width and the tail 1/4; with weight 2
        /// they get 2/3 and 1/3.
        /// </summary>
        private static Control BuildPreviewRow(double lineWeight, bool compact)
        {
            var dot = new Border();
            dot.Classes.Add("dot");

            var line = new Border { Margin = new Thickness(7, 0, 6, 0) };
            Grid.SetColumn(line, 1);
            line.Classes.Add("skel");
            // Only the line gets a background here, from DimBrush, which follows the theme.
            line.Bind(Border.BackgroundProperty, new DynamicResourceExtension("DimBrush"));

            var tail = new Border();
            Grid.SetColumn(tail, 2);
            tail.Classes.Add("skel");

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            grid.ColumnDefinitions.Add(new ColumnDefinition(lineWeight, GridUnitType.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            grid.Children.Add(dot);
            grid.Children.Add(line);
            grid.Children.Add(tail);

            var row = new Border { Child = grid };
            row.Classes.Add("drow");
            if (compact)
            {
                row.Classes.Add("compact");
            }
            return row;
        }

        /// <summary>
        /// Both the title and the caption derive from one key. For
        /// "setup-personalise.appearance.theme.dark" the caption reads
        /// "setup-personalise.appearance.theme.dark.body".
        /// </summary>
        private static Grid BuildOption(string key, Thickness labelMargin)
        {
            // The empty Border with the "radio" class is drawn as the radio marker by the shared
            // setup styles.
            var radio = new Border
            {
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 1, 0, 0),
            };
            radio.Classes.Add("radio");

            var label = new StackPanel { Margin = labelMargin, Spacing = 2 };
            Grid.SetColumn(label, 1);

            var title = Text(key);
            title.FontWeight = FontWeight.SemiBold;
            title.FontSize = 14;
            label.Children.Add(title);
            label.Children.Add(Text(key + ".body", "caption"));

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            grid.Children.Add(radio);
            grid.Children.Add(label);
            return grid;
        }

        /// <summary>
        /// Any style classes passed in, such as "h1", "caption" or "muted", are added to the text
        /// block before its localised text is attached.
        /// </summary>
        private static TextBlock Text(string key, params string[] classes)
        {
            var text = new TextBlock();
            text.Classes.AddRange(classes);
            Localized(text, TextBlock.TextProperty, key);
            return text;
        }

        /// <summary>
        /// The key is resolved through TExtension with no service provider. If the result is a
        /// binding, the property is bound to it, so later updates reach the target. Otherwise the
        /// value is set once as a plain value.
        /// </summary>
        private static void Localized(AvaloniaObject target, AvaloniaProperty property, string key)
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
    }
}
