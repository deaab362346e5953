/*
 * Loads the XAML layout for a data grid of children, then replaces the cell templates of its first
 * four columns with controls built in code. Each template creates a new control tree for each
 * cell. The tree binds by property name to the row's ExternalChildRow data context, so text,
 * tooltips and style classes follow the row. The name cell shows an initials avatar beside the
 * name. The value cell shows a map-marker icon only when the row has a value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.External.Children;

public partial class ExternalChildrenView : UserControl
{
    private static void InitializeComponent(ExternalChildrenView a) { AvaloniaXamlLoader.Load(a); }

    public ExternalChildrenView()
    {
        InitializeComponent(this);
        // Loading has to come first, because FindControl looks up the grid that the XAML creates.
        // The casts below assume columns 0 to 3 are template columns; any other column type throws
        // InvalidCastException.
        var grid = this.FindControl<DataGrid>("ChildGrid")!;
        ((DataGridTemplateColumn)grid.Columns[0]).CellTemplate = new FuncDataTemplate<ExternalChildRow>((_, _) => BuildChildNameCell());
        ((DataGridTemplateColumn)grid.Columns[1]).CellTemplate = new FuncDataTemplate<ExternalChildRow>((_, _) => BuildValueCell());
        ((DataGridTemplateColumn)grid.Columns[2]).CellTemplate = new FuncDataTemplate<ExternalChildRow>((_, _) => BuildTagCell());
        ((DataGridTemplateColumn)grid.Columns[3]).CellTemplate = new FuncDataTemplate<ExternalChildRow>((_, _) => BuildStatusCell());
    }

    private static Control BuildChildNameCell()
    {
        // A transparent background, unlike a null one, makes the empty space in the cell
        // hit-testable, so the tooltip appears anywhere over the cell.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Background = Brushes.Transparent
        };
        grid.Bind(ToolTip.TipProperty, new Binding("Tooltip"));

        var avatar = new Border();
        avatar.Classes.Add("kidavatar");
        // The ! prefix negates IsActive, so "inactive" is applied when the child is not active and
        // styles can dim it.
        avatar.BindClass("inactive", new Binding("!IsActive"), null);
        avatar.VerticalAlignment = VerticalAlignment.Center;
        var initials = new TextBlock();
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
        avatar.Child = initials;
        grid.Children.Add(avatar);

        var name = new TextBlock();
        // The Auto column fits the avatar, and the name takes the remaining width.
        Grid.SetColumn(name, 1);
        name.Classes.Add("rowname");
        name.BindClass("inactive", new Binding("!IsActive"), null);
        name.Margin = new Thickness(12, 0, 0, 0);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        return grid;
    }

    private static Control BuildValueCell()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Background = Brushes.Transparent
        };
        grid.Bind(ToolTip.TipProperty, new Binding("Value"));

        var icon = new MaterialIcon();
        icon.Classes.Add("cellicon");
        icon.Kind = MaterialIconKind.MapMarkerOutline;
        // When HasValue is false the icon is hidden and the text gets the "none" class.
        icon.Bind(Visual.IsVisibleProperty, new Binding("HasValue"));
        grid.Children.Add(icon);

        var text = new TextBlock();
        Grid.SetColumn(text, 1);
        text.Classes.Add("cell");
        text.BindClass("none", new Binding("!HasValue"), null);
        text.Bind(TextBlock.TextProperty, new Binding("Value"));
        grid.Children.Add(text);

        return grid;
    }
}
