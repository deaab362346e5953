/*
 * Builds, in code rather than markup, the visual tree for each entry in the admin locations list.
 * The static template's factory ignores its arguments and calls BuildLocationRow. Every element
 * binds by name to the row's data context, so each row's look follows its LocationRow item.
 * Clicking a row runs the enclosing UserControl's OpenCommand with that item.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Admin.Locations;

public partial class AdminLocationsView : UserControl
{
    /// <summary>Template for each row of the locations list.</summary>
    private static readonly FuncDataTemplate<LocationRow> LocationRowTemplate =
        new((_, _) => BuildLocationRow());

    /// <summary>
    /// Returns a Button whose content is a five-column grid holding, in order, the code badge,
    /// name, address, status pill and chevron; the binding paths only resolve if the data context
    /// has these property names.
    /// </summary>
    private static Control BuildLocationRow()
    {
        var row = new Button();
        row.Classes.Add("locrow");
        // The "selected" class is added or removed as IsSelected changes, so styles can react
        // without a separate template.
        row.BindClass("selected", new Binding("IsSelected"), null);

        // The command lives on the view's view model; the row is passed as the parameter.
        row.Bind(Button.CommandProperty, new Binding("DataContext.OpenCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // An empty binding passes the DataContext itself, so the command receives this
        // LocationRow.
        row.Bind(Button.CommandParameterProperty, new Binding());
        row.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
        // The tooltip string is also the accessible name, so hover text and screen readers report
        // the same thing.
        row.Bind(AutomationProperties.NameProperty, new Binding("Tooltip"));

        // Only column 1 is star-sized, so the name takes the spare width while the other four
        // columns size to their content.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto")
        };
        row.Content = grid;

        var badge = new Border();
        badge.Classes.Add("badge");
        badge.BindClass("inactive", new Binding("IsInactive"), null);
        var code = new TextBlock();
        code.Bind(TextBlock.TextProperty, new Binding("Code"));
        badge.Child = code;
        // The badge has no Grid.SetColumn call, so it sits in column 0 by default.
        grid.Children.Add(badge);

        var name = new TextBlock();
        Grid.SetColumn(name, 1);
        name.Classes.Add("rowname");
        name.BindClass("inactive", new Binding("IsInactive"), null);
        name.Margin = new Thickness(12, 0, 8, 0);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        var address = new TextBlock();
        Grid.SetColumn(address, 2);
        address.Classes.Add("rowaddr");
        address.Margin = new Thickness(0, 0, 12, 0);
        // The 170 cap stops a long address from squeezing the name column; when HasAddress is
        // false the hidden address lets its Auto column shrink to nothing.
        address.MaxWidth = 170;
        address.Bind(TextBlock.TextProperty, new Binding("Address"));
        address.Bind(Visual.IsVisibleProperty, new Binding("HasAddress"));
        grid.Children.Add(address);

        var pill = new Border();
        Grid.SetColumn(pill, 3);
        pill.Classes.Add("pill");
        // The two classes are bound separately, so if IsActive and IsInactive are both false the
        // pill gets neither class.
        pill.BindClass("ok", new Binding("IsActive"), null);
        pill.BindClass("warn", new Binding("IsInactive"), null);
        pill.VerticalAlignment = VerticalAlignment.Center;
        var status = new TextBlock();
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        pill.Child = status;
        grid.Children.Add(pill);

        var icon = new MaterialIcon();
        Grid.SetColumn(icon, 4);
        icon.Kind = MaterialIconKind.ChevronRight;
        icon.Width = 18;
        icon.Height = 18;
        icon.Margin = new Thickness(8, 0, 2, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        // A dynamic resource keeps the chevron's brush in step with later changes to the
        // FaintBrush resource.
        icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FaintBrush"));
        grid.Children.Add(icon);

        return row;
    }
}
