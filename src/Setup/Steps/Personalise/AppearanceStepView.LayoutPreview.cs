/*
 * Builds a small skeleton mock-up of an application window for the appearance setup step, made
 * only of bordered shapes and stack panels with no text or real data. Every colour comes from a
 * DynamicResourceExtension key, so the preview repaints when the theme's resources change. The
 * outer frame and the sidebar take their border thickness, corner radius and visibility from
 * TemplateBindings. Those bindings only resolve when the returned tree is placed inside a control
 * template, so a templated parent can reshape and toggle the preview without rebuilding it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace ZalvoVo.Desktop.Setup.Steps.Personalise {
    public partial class AppearanceStepView : UserControl {
        /// <summary>
        /// Each call builds a fresh control tree and keeps no static state. Every caller gets its
        /// own instance, which matters because an Avalonia control can only have one parent at a
        /// time. The layout is a two-column grid: an "Auto" sidebar column sized by its fixed 50 px
        /// width, and a "*" main column that takes whatever width remains.
        /// </summary>
        private static Control BuildLayoutPreview () {
            // ClipToBounds keeps the sidebar's background and right edge line inside the outer
            // border when the template gives it rounded corners. Thickness and radius are not set
            // here; they follow the templated parent's BorderThickness and CornerRadius.
            return new Border {
                [!Border.BackgroundProperty] = new DynamicResourceExtension ("CanvasBrush"),
                [!Border.BorderBrushProperty] = new DynamicResourceExtension ("EdgeBrush"),
                [!Border.BorderThicknessProperty] = new TemplateBinding (TemplatedControl.BorderThicknessProperty),
                [!Border.CornerRadiusProperty] = new TemplateBinding (TemplatedControl.CornerRadiusProperty),
                ClipToBounds = true,
                Child = new Grid {
                    ColumnDefinitions = new ColumnDefinitions ("Auto,*"),
                    Children = {
                        new Border {
                            // The sidebar is shown only while the templated parent's Tag is null,
                            // because IsNull turns a null Tag into true. Setting any Tag hides it,
                            // and the "Auto" column then collapses to zero width so the main area
                            // fills the frame. With 8 px padding on each side, the usable inner
                            // width is 34 px, so every bar below, the widest being 28 px, fits
                            // without clipping.
                            Width = 50,
                            [!Border.BackgroundProperty] = new DynamicResourceExtension ("Canvas2Brush"),
                            [!Border.BorderBrushProperty] = new DynamicResourceExtension ("EdgeSoftBrush"),
                            BorderThickness = new Thickness (0, 0, 1, 0),
                            Padding = new Thickness (8, 10, 8, 10),
                            [!Visual.IsVisibleProperty] = new TemplateBinding (Control.TagProperty) { Converter = ObjectConverters.IsNull },
                            Child = new StackPanel {
                                Spacing = 7,
                                Children = {
                                    new Border {
                                        // The left alignment stops this 28 px title bar from being
                                        // centred in the 34 px column. The entries tagged "skel"
                                        // that set no Background get no fill from this code; any
                                        // fill they show comes from styles that match that class.
                                        Classes = { "skel" },
                                        Width = 28,
                                        Height = 6,
                                        HorizontalAlignment = HorizontalAlignment.Left,
                                        [!Border.BackgroundProperty] = new DynamicResourceExtension ("BrightBrush")
                                    },
                                    new Border {
                                        Height = 12,
                                        CornerRadius = new CornerRadius (4),
                                        [!Border.BackgroundProperty] = new DynamicResourceExtension ("TealTintBrush"),
                                        Margin = new Thickness (0, 3, 0, 0),
                                        Child = new Border {
                                            Classes = { "skel" },
                                            Width = 18,
                                            Height = 4,
                                            Margin = new Thickness (5, 0, 0, 0),
                                            HorizontalAlignment = HorizontalAlignment.Left,
                                            VerticalAlignment = VerticalAlignment.Center,
                                            [!Border.BackgroundProperty] = new DynamicResourceExtension ("TealBrightBrush")
                                        }
                                    },
                                    new Border {
                                        Classes = { "skel" },
                                        Width = 24,
                                        Height = 4,
                                        Margin = new Thickness (5, 0, 0, 0),
                                        HorizontalAlignment = HorizontalAlignment.Left
                                    },
                                    new Border {
                                        Classes = { "skel" },
                                        Width = 19,
                                        Height = 4,
                                        Margin = new Thickness (5, 0, 0, 0),
                                        HorizontalAlignment = HorizontalAlignment.Left
                                    },
                                    new Border {
                                        Classes = { "skel" },
                                        Width = 26,
                                        Height = 4,
                                        Margin = new Thickness (5, 0, 0, 0),
                                        HorizontalAlignment = HorizontalAlignment.Left
                                    }
                                }
                            }
                        },
                        new StackPanel {
                            [Grid.ColumnProperty] = 1,
                            Margin = new Thickness (10, 11, 10, 0),
                            Spacing = 9,
                            Children = {
                                new Grid {
                                    // A grid with one child in column 0 is used to size the header
                                    // bar as a share of the width: with "3*,2*" it spans 3/5 of
                                    // the main column. For example, 200 px of available width
                                    // gives a 120 px bar, and it follows the width as the preview
                                    // is resized.
                                    ColumnDefinitions = new ColumnDefinitions ("3*,2*"),
                                    Children = {
                                        new Border {
                                            // The bar has no Width, so it stretches across its
                                            // grid column. Only its 7 px height is fixed, which
                                            // makes it slightly taller and brighter than the 4 px
                                            // line bars elsewhere in the preview.
                                            Classes = { "skel" },
                                            Height = 7,
                                            [!Border.BackgroundProperty] = new DynamicResourceExtension ("BrightBrush")
                                        }
                                    }
                                },
                                new Border {
                                    [!Border.BackgroundProperty] = new DynamicResourceExtension ("Canvas2Brush"),
                                    [!Border.BorderBrushProperty] = new DynamicResourceExtension ("EdgeSoftBrush"),
                                    BorderThickness = new Thickness (1),
                                    CornerRadius = new CornerRadius (7),
                                    Padding = new Thickness (8),
                                    Child = new StackPanel {
                                        Spacing = 6,
                                        Children = {
                                            new Grid {
                                                // The same proportional trick is used inside the
                                                // card: with "5*,*" the first line spans 5/6 of the
                                                // card's inner width. For example, a 180 px content
                                                // area gives a 150 px line.
                                                ColumnDefinitions = new ColumnDefinitions ("5*,*"),
                                                Children = {
                                                    new Border {
                                                        // This line has no Height, so its height comes from
                                                        // any matching "skel" style; otherwise it would
                                                        // measure as zero. The same applies to the shorter
                                                        // 3/5-width line below it.
                                                        Classes = { "skel" },
                                                        [!Border.BackgroundProperty] = new DynamicResourceExtension ("DimBrush")
                                                    }
                                                }
                                            },
                                            new Grid {
                                                ColumnDefinitions = new ColumnDefinitions ("3*,2*"),
                                                Children = {
                                                    new Border {
                                                        // The second card line sets neither size nor brush,
                                                        // so its look depends entirely on the "skel" class
                                                        // styles. Its width comes from the "3*,2*" grid
                                                        // column.
                                                        Classes = { "skel" }
                                                    }
                                                }
                                            },
                                            new StackPanel {
                                                Orientation = Orientation.Horizontal,
                                                Spacing = 5,
                                                Margin = new Thickness (0, 3, 0, 0),
                                                Children = {
                                                    new Border {
                                                        // The two pills have fixed sizes and sit side by
                                                        // side in a horizontal stack, so they keep their
                                                        // shape at any preview width. The inner 10×3 bar of
                                                        // the second pill has fixed dimensions with the
                                                        // default Stretch alignment, so it is centred inside
                                                        // its 22×11 pill.
                                                        Width = 30,
                                                        Height = 11,
                                                        CornerRadius = new CornerRadius (6),
                                                        [!Border.BackgroundProperty] = new DynamicResourceExtension ("TealBrush")
                                                    },
                                                    new Border {
                                                        Width = 22,
                                                        Height = 11,
                                                        CornerRadius = new CornerRadius (6),
                                                        [!Border.BackgroundProperty] = new DynamicResourceExtension ("OkTintBrush"),
                                                        Child = new Border {
                                                            Width = 10,
                                                            Height = 3,
                                                            CornerRadius = new CornerRadius (1.5),
                                                            [!Border.BackgroundProperty] = new DynamicResourceExtension ("OkBrush")
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            };
        }
    }
}
