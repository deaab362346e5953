/*
 * Builds the Avalonia controls for cells in the people list in code: a two-factor cell, a plain
 * text cell, an empty cell and a placeholder row shown while loading. Each builder returns a new
 * control. Its text and visibility come from bindings to named properties on the data context,
 * such as TwoFactorLabel or Value. Its colours come from dynamic resources looked up by key, so
 * the view model and the theme must supply those names. The builders share no state beyond the
 * constant icon kinds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.People.List;

/// <summary>Code-behind for <see cref="PeopleListView"/>.</summary>
public partial class PeopleListView : UserControl
{
    /// <summary>
    /// The three icon kinds pair with the TwoFactorStrong, TwoFactorCode and TwoFactorWeak flags in
    /// BuildTwoFactorCell.
    /// </summary>
    private const MaterialIconKind OkIconKind = MaterialIconKind.ShieldCheckOutline;
    private const MaterialIconKind PendingIconKind = MaterialIconKind.CellphoneMessage;
    private const MaterialIconKind IdleIconKind = MaterialIconKind.ShieldOffOutline;

    /// <summary>Two-factor cell: a stacked state icon followed by the two-factor label.</summary>
    internal static Control BuildTwoFactorCell()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(14, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        panel.Bind(ToolTip.TipProperty, new Binding("TwoFactorTooltip"));

        // All three icons sit in one 16x16 Panel, so they overlap in the same spot. Which one
        // shows depends only on its visibility binding, and if several flags are true at once they
        // draw over each other, with the last added on top.
        var icons = new Panel { Width = 16, Height = 16 };
        icons.Children.Add(BuildStatusIcon(OkIconKind, "OkBrush", "TwoFactorStrong"));
        icons.Children.Add(BuildStatusIcon(PendingIconKind, "TealBrightBrush", "TwoFactorCode"));
        icons.Children.Add(BuildStatusIcon(IdleIconKind, "FaintBrush", "TwoFactorWeak"));
        panel.Children.Add(icons);

        var label = new TextBlock
        {
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
        };
        // Both classes are bound to TwoFactorWeak and its negation, so exactly one of them applies
        // at any time.
        label.BindClass("muted", new Binding("!TwoFactorWeak"), null);
        label.BindClass("faint", new Binding("TwoFactorWeak"), null);
        label.Bind(TextBlock.TextProperty, new Binding("TwoFactorLabel"));
        panel.Children.Add(label);

        return panel;
    }

    private static MaterialIcon BuildStatusIcon(MaterialIconKind kind, string brushKey, string visibilityPath)
    {
        var icon = new MaterialIcon
        {
            Kind = kind,
            Width = 16,
            Height = 16,
        };
        // A dynamic resource keeps the foreground tied to the key, so a theme change that replaces
        // the brush also recolours the icon.
        icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension(brushKey));
        // The icon shows only while the named boolean property is true. The fixed 16x16 parent
        // keeps the cell width the same whichever icon is visible.
        icon.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        return icon;
    }

    /// <summary>Plain text cell with a tooltip.</summary>
    internal static Control BuildTextCell()
    {
        // The "cell" class takes its look from the view's styles, while Value and ValueTooltip
        // come from the row's data context.
        var text = new TextBlock();
        text.Classes.Add("cell");
        text.Bind(TextBlock.TextProperty, new Binding("Value"));
        text.Bind(ToolTip.TipProperty, new Binding("ValueTooltip"));
        return text;
    }

    /// <summary>Empty cell.</summary>
    internal static Control BuildEmptyCell()
        => new Panel();

    /// <summary>Placeholder row shown while the list is loading.</summary>
    internal static Control BuildSkeletonRow()
    {
        // The row is 54 high with only a bottom border, drawn as a divider in the EdgeSoftBrush
        // colour.
        var row = new Border
        {
            Height = 54,
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("EdgeSoftBrush"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(17, 0, 20, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        row.Child = grid;

        // A corner radius of 17, half the 34 width, makes the avatar placeholder a circle.
        var avatar = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(17),
        };
        avatar.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Canvas3Brush"));
        grid.Children.Add(avatar);

        var lines = new StackPanel
        {
            Margin = new Thickness(12, 0, 0, 0),
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Column 1 is the star column, so the lines take whatever width is left after the Auto
        // avatar column.
        Grid.SetColumn(lines, 1);
        grid.Children.Add(lines);

        // No height is set here, so the title line's height and fill come from the "skel" class
        // styles. The subtitle below sets a height of 8 and an opacity of 0.7, so it looks shorter
        // and lighter.
        var titleLine = new Border { Width = 150 };
        titleLine.Classes.Add("skel");
        lines.Children.Add(titleLine);

        var subtitleLine = new Border
        {
            Width = 110,
            Height = 8,
            Opacity = 0.7,
        };
        subtitleLine.Classes.Add("skel");
        lines.Children.Add(subtitleLine);

        return row;
    }
}
