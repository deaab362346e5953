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
    /// <summary>Plantilla de cada fila de la lista de ubicaciones.</summary>
    private static readonly FuncDataTemplate<LocationRow> FilaUbicacionTemplate =
        new((_, _) => CrearFilaUbicacion());

    /// <summary>
    /// Builds the row without looking at the item. Every value arrives through bindings on the
    /// row's DataContext, so the same factory serves every entry.
    /// </summary>
    private static Control CrearFilaUbicacion()
    {
        var fila = new Button();
        fila.Classes.Add("locrow");
        fila.BindClass("selected", new Binding("IsSelected"), null);

        // El comando vive en el view model de la vista; la fila se pasa como parametro.
        fila.Bind(Button.CommandProperty, new Binding("DataContext.OpenCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // An empty binding passes the DataContext itself, so the command receives this
        // LocationRow.
        fila.Bind(Button.CommandParameterProperty, new Binding());
        fila.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
        // Screen readers announce the same text as the tooltip.
        fila.Bind(AutomationProperties.NameProperty, new Binding("Tooltip"));

        // Columns are badge, name, address, pill and icon. Only the name column stretches.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto")
        };
        fila.Content = grid;

        var badge = new Border();
        badge.Classes.Add("badge");
        badge.BindClass("inactive", new Binding("IsInactive"), null);
        var codigo = new TextBlock();
        codigo.Bind(TextBlock.TextProperty, new Binding("Code"));
        badge.Child = codigo;
        grid.Children.Add(badge);

        var nombre = new TextBlock();
        Grid.SetColumn(nombre, 1);
        nombre.Classes.Add("rowname");
        nombre.BindClass("inactive", new Binding("IsInactive"), null);
        nombre.Margin = new Thickness(12, 0, 8, 0);
        nombre.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(nombre);

        var direccion = new TextBlock();
        Grid.SetColumn(direccion, 2);
        direccion.Classes.Add("rowaddr");
        direccion.Margin = new Thickness(0, 0, 12, 0);
        // Caps the Auto column so a long address cannot squeeze the stretching name column.
        direccion.MaxWidth = 170;
        direccion.Bind(TextBlock.TextProperty, new Binding("Address"));
        // When HasAddress is false, the hidden text takes no space and its Auto column collapses
        // to zero.
        direccion.Bind(Visual.IsVisibleProperty, new Binding("HasAddress"));
        grid.Children.Add(direccion);

        var pill = new Border();
        Grid.SetColumn(pill, 3);
        pill.Classes.Add("pill");
        pill.BindClass("ok", new Binding("IsActive"), null);
        pill.BindClass("warn", new Binding("IsInactive"), null);
        pill.VerticalAlignment = VerticalAlignment.Center;
        var estado = new TextBlock();
        estado.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        pill.Child = estado;
        grid.Children.Add(pill);

        var icono = new MaterialIcon();
        Grid.SetColumn(icono, 4);
        icono.Kind = MaterialIconKind.ChevronRight;
        icono.Width = 18;
        icono.Height = 18;
        icono.Margin = new Thickness(8, 0, 2, 0);
        icono.VerticalAlignment = VerticalAlignment.Center;
        // A dynamic resource, so the brush follows theme changes while the row is shown.
        icono.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FaintBrush"));
        grid.Children.Add(icono);

        return fila;
    }
}
