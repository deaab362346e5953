/*
 * Builds the card for one open panic alarm as an Avalonia control tree in which every text,
 * visibility and command comes from a binding, so one builder serves any alarm item set as the
 * card's data context. The host panels and buttons are looked up by name each time they are used.
 * The small Bound helper attaches a Text binding and returns the same control, so each block can
 * be created, bound and assigned in one expression.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;

namespace ZalvoVo.Desktop.Features.Panic;

/// <summary>The overlay's layout is built in code (BuildLayout); these are its named parts and the alert card.</summary>
public partial class PanicOverlayView
{
    /// <summary>
    /// Each access searches the name scope again, so these names must match the names the layout
    /// assigns to its controls.
    /// </summary>
    private Panel FullHost => this.FindControl<Panel>("FullHost")!;
    private Panel BarHost => this.FindControl<Panel>("BarHost")!;
    private Button SilenceButton => this.FindControl<Button>("SilenceButton")!;
    private Button ConfirmCancel => this.FindControl<Button>("ConfirmCancel")!;

    private void InitializeComponent() => BuildLayout(null!);

    /// <summary>One open alert: who (avatar, name), when, the note, where (map link) and its resolve button.</summary>
    private static Control BuildAlertItem()
    {
        // The card holds no data itself. Every binding below resolves against the inherited
        // DataContext, so that item must expose Initials, Headline, When, Note, HasNote,
        // LocationText, OpenMapCommand, HasLocation, MapUrl and ResolveCommand.
        var card = new Border { Margin = new Thickness(0, 0, 0, 10), Padding = new Thickness(16) };
        card.Classes.Add("card");
        // Three columns: the avatar sized to its content, the text taking the remaining width, and
        // the resolve button sized to its content at the right.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        card.Child = grid;

        var avatar = new Border { VerticalAlignment = VerticalAlignment.Top };
        avatar.Classes.Add("panic-avatar");
        avatar.Child = Bound(new TextBlock(), "Initials");
        grid.Children.Add(avatar);

        var text = new StackPanel { Margin = new Thickness(14, 0, 12, 0), Spacing = 4 };
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        var name = Bound(new TextBlock(), "Headline");
        name.Classes.Add("panic-name");
        text.Children.Add(name);
        var when = Bound(new TextBlock(), "When");
        when.Classes.Add("caption");
        text.Children.Add(when);
        var note = Bound(new TextBlock { TextWrapping = TextWrapping.Wrap }, "Note");
        note.Classes.Add("body");
        // When HasNote is false the note block is not visible and takes no space, so an alarm
        // without a note leaves no gap.
        note.Bind(IsVisibleProperty, new Binding("HasNote"));
        text.Children.Add(note);
        var where = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var pin = CreateIcon(MaterialIconKind.MapMarker, 16.0);
        // The pin uses a dynamic resource, so its colour follows later changes to DimBrush rather
        // than keeping the value found at build time.
        pin.Bind(TemplatedControl.ForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("DimBrush"));
        where.Children.Add(pin);
        var coords = Bound(new TextBlock { VerticalAlignment = VerticalAlignment.Center }, "LocationText");
        coords.Classes.Add("panic-coords");
        where.Children.Add(coords);
        var map = new Button { Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center };
        map.Classes.Add("link");
        map.Bind(Button.CommandProperty, new Binding("OpenMapCommand"));
        // Only the map link hides when HasLocation is false. The coordinates text still shows
        // whatever LocationText holds.
        map.Bind(IsVisibleProperty, new Binding("HasLocation"));
        map.Bind(ToolTip.TipProperty, new Binding("MapUrl"));
        SetLocalized(map, ContentProperty, "panic.map.open", null!);
        where.Children.Add(map);
        text.Children.Add(where);

        var resolve = new Button { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(resolve, 2);
        resolve.Classes.Add("danger");
        resolve.Bind(Button.CommandProperty, new Binding("ResolveCommand"));
        resolve.Content = CreateLabeledContent(MaterialIconKind.Check, "panic.resolve.button", null!);
        grid.Children.Add(resolve);
        return card;
    }

    /// <summary>
    /// Generic over TextBlock so the caller gets back its own type (and can add classes) while the
    /// binding targets TextProperty.
    /// </summary>
    private static T Bound<T>(T target, string path) where T : TextBlock
    {
        target.Bind(TextBlock.TextProperty, new Binding(path));
        return target;
    }
}
