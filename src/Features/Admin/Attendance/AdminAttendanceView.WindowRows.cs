/*
 * Builds in code the template for one attendance time-window row: a bordered grid with a badge,
 * title and hint on the left, then start and end time boxes separated by a dash. WindowRowTemplate
 * ignores the template's arguments and calls BuildWindowRow, so each realized row gets its own
 * control tree, and all content comes from bindings to the row's DataContext. Both time boxes take
 * their read-only state from CreateReadOnlyBinding, which reads it from an enclosing UserControl
 * rather than from the row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Admin.Attendance;

public partial class AdminAttendanceView : UserControl
{
    private const MaterialIconKind ArrivalIcon = MaterialIconKind.LoginVariant;
    private const MaterialIconKind DepartureIcon = MaterialIconKind.LogoutVariant;

    /// <summary>
    /// The static property creates the template once and shares it, but each build call runs
    /// BuildWindowRow again. With object as the type parameter, it accepts any item.
    /// </summary>
    public static IDataTemplate WindowRowTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildWindowRow());

    private static Control BuildWindowRow()
    {
        var row = new Border
        {
            Padding = new Thickness(0, 12, 0, 12)
        };
        row.Classes.Add("tablerow");

        // The star column gives the header all width left over after the fixed 110, 28 and 110
        // pixel columns for start, dash and end. The header is never given a column, so it sits in
        // column 0.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,110,28,110")
        };
        row.Child = grid;

        // Auto fits column 0 to the badge, and the star column gives the texts the rest of the
        // header width. That bounded width is what lets the hint wrap.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(header);

        var kind = new Border
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        kind.Classes.Add("kind");
        header.Children.Add(kind);

        // Both icons share one cell, and only the IsArrival/IsDeparture bindings decide what
        // shows. If both flags are true they overlap; if neither is, the badge is empty.
        var icons = new Panel();
        kind.Child = icons;

        var arrivalIcon = new MaterialIcon
        {
            Kind = ArrivalIcon,
            Width = 16,
            Height = 16
        };
        arrivalIcon.Bind(Visual.IsVisibleProperty, new Binding("IsArrival"));
        icons.Children.Add(arrivalIcon);

        var departureIcon = new MaterialIcon
        {
            Kind = DepartureIcon,
            Width = 16,
            Height = 16
        };
        departureIcon.Bind(Visual.IsVisibleProperty, new Binding("IsDeparture"));
        icons.Children.Add(departureIcon);

        var texts = new StackPanel
        {
            Margin = new Thickness(12, 0, 16, 0),
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(texts, 1);
        header.Children.Add(texts);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold
        };
        title.Classes.Add("body");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        texts.Children.Add(title);

        var detail = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        detail.Classes.Add("caption");
        detail.Classes.Add("muted");
        detail.Bind(TextBlock.TextProperty, new Binding("Hint"));
        texts.Children.Add(detail);

        // The watermark only suggests a format and nothing here enforces it. Validity reaches the
        // box only through the StartInvalid flag.
        var startBox = new TextBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            Watermark = "HH:MM"
        };
        Grid.SetColumn(startBox, 1);
        startBox.Classes.Add("time");
        // This toggles the "invalid" style class while StartInvalid is true, which is what makes
        // styles highlight the box.
        startBox.BindClass("invalid", new Binding("StartInvalid"), null);
        // Avalonia binds TextBox.Text two-way by default, so edits are written back to Start on
        // the row's data.
        startBox.Bind(TextBox.TextProperty, new Binding("Start"));
        // Each box calls CreateReadOnlyBinding separately, so each gets its own Binding instance
        // instead of sharing one object.
        startBox.Bind(TextBox.IsReadOnlyProperty, CreateReadOnlyBinding());
        grid.Children.Add(startBox);

        var separator = new TextBlock
        {
            Text = "–",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(separator, 2);
        separator.Classes.Add("muted");
        grid.Children.Add(separator);

        var endBox = new TextBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            Watermark = "HH:MM"
        };
        // The end box sits in the last 110-pixel column. Its bindings mirror the start box, using
        // the End and EndInvalid properties.
        Grid.SetColumn(endBox, 3);
        endBox.Classes.Add("time");
        endBox.BindClass("invalid", new Binding("EndInvalid"), null);
        endBox.Bind(TextBox.TextProperty, new Binding("End"));
        endBox.Bind(TextBox.IsReadOnlyProperty, CreateReadOnlyBinding());
        grid.Children.Add(endBox);

        return row;
    }

    private static Binding CreateReadOnlyBinding()
    {
        // The row's DataContext is a WindowRow, so this walks up to the nearest
        // UserControl and reads IsReadOnly from that control's DataContext. If the row ends up
        // inside another UserControl nested below the screen, the lookup stops there instead.
        return new Binding("DataContext.IsReadOnly")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        };
    }
}
