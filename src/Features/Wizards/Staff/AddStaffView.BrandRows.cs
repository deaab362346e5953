/*
 * Builds, in code, the visual row for one brand choice in the staff wizard. Every binding is
 * relative, so the row expects a data context that exposes Swatch, HasSwatch, Name and IsMine. A
 * four-column grid holds a colour swatch or a fallback icon, then the name, an ownership pill and
 * a selection tick. The service provider is taken only to resolve the localized pill label.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Platform;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Wizards.Staff;

public partial class AddStaffView : UserControl
{
    private const MaterialIconKind BrandBadgeIcon = MaterialIconKind.Domain;
    private const MaterialIconKind SelectedTickIcon = MaterialIconKind.CheckCircle;

    private static Control BuildBrandOption(IServiceProvider serviceProvider)
    {
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto")
        };

        var swatch = new Border { VerticalAlignment = VerticalAlignment.Center };
        swatch.Classes.Add("swatch");
        swatch.Bind(Border.BackgroundProperty, new Binding("Swatch"));
        swatch.Bind(Visual.IsVisibleProperty, new Binding("HasSwatch"));
        root.Children.Add(swatch);

        var badge = new Border { VerticalAlignment = VerticalAlignment.Center };
        badge.Classes.Add("iconbadge");
        // The badge sits in the same column as the swatch, and the negated binding makes exactly
        // one of the two visible.
        badge.Bind(Visual.IsVisibleProperty, new Binding("!HasSwatch"));
        badge.Child = new MaterialIcon { Kind = BrandBadgeIcon };
        root.Children.Add(badge);

        var name = new TextBlock
        {
            Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The name takes the star column, so it absorbs spare width and pushes the pill and tick
        // to the right edge.
        Grid.SetColumn(name, 1);
        name.Classes.Add("optname");
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        root.Children.Add(name);

        var pill = new Border
        {
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(pill, 2);
        pill.Classes.Add("pill");
        pill.Classes.Add("teal");
        pill.Bind(Visual.IsVisibleProperty, new Binding("IsMine"));
        var pillText = new TextBlock();
        // The extension may yield either a binding or a plain string. Any other result leaves the
        // pill text null.
        var yours = new TExtension("wizard-staff.brand.yours").ProvideValue(serviceProvider);
        if (yours is IBinding yoursBinding)
            pillText.Bind(TextBlock.TextProperty, yoursBinding);
        else
            pillText.Text = yours as string;
        pill.Child = pillText;
        root.Children.Add(pill);

        // A fixed 20x20 host keeps the last column the same width.
        var tickHost = new Panel
        {
            Width = 20,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(tickHost, 3);
        var tick = new MaterialIcon
        {
            Kind = SelectedTickIcon,
            Width = 20,
            Height = 20
        };
        tick.Classes.Add("tick");
        // The tick's colour follows the TealBrightBrush resource as an observable, so it tracks
        // changes to that resource.
        tick.Bind(TemplatedControl.ForegroundProperty, tick.GetResourceObservable("TealBrightBrush"));
        tickHost.Children.Add(tick);
        root.Children.Add(tickHost);

        return root;
    }
}
