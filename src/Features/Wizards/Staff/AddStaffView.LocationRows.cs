/*
 * Builds in code the visual row for one location option in the add-staff wizard and the panel that
 * hosts those rows. Each row binds to its DataContext for IsNone, Name, Detail and IsInactive, so
 * the caller must give every row an item with those properties. The row's look comes from the
 * style classes it adds rather than fixed colours.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using ZalvoVo.Desktop.Core.Localization;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Wizards.Staff;

public partial class AddStaffView : UserControl
{
    // One row of the location list: icon badge, name and address, an
    // "inactive" pill and the selection tick.
    internal static Control BuildLocationRow()
    {
        // Columns hold the badge, the text block, the inactive pill and the tick; only the text
        // column stretches, so the pill and tick stay at the right edge.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };

        var badge = new Border { VerticalAlignment = VerticalAlignment.Center };
        badge.Classes.Add("iconbadge");
        // While IsNone is true the badge takes the "neutral" class.
        badge.BindClass("neutral", new Binding("IsNone"), null!);

        var badgeIcons = new Panel();
        var onSiteIcon = new MaterialIcon { Kind = MaterialIconKind.OfficeBuilding };
        // Exactly one of the two icons is visible, chosen by IsNone.
        onSiteIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsNone"));
        badgeIcons.Children.Add(onSiteIcon);
        var remoteIcon = new MaterialIcon { Kind = MaterialIconKind.Laptop };
        remoteIcon.Bind(Visual.IsVisibleProperty, new Binding("IsNone"));
        badgeIcons.Children.Add(remoteIcon);
        badge.Child = badgeIcons;
        row.Children.Add(badge);

        var texts = new StackPanel
        {
            Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 1
        };
        Grid.SetColumn(texts, 1);
        var name = new TextBlock();
        name.Classes.Add("optname");
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        texts.Children.Add(name);
        // The address is kept to one line and cut with an ellipsis when it is too long.
        var address = new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        address.Classes.Add("caption");
        address.Bind(TextBlock.TextProperty, new Binding("Detail"));
        texts.Children.Add(address);
        row.Children.Add(texts);

        var pill = new Border
        {
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(pill, 2);
        pill.Classes.Add("pill");
        pill.Classes.Add("warn");
        // The pill shows only when IsInactive is true.
        pill.Bind(Visual.IsVisibleProperty, new Binding("IsInactive"));
        var inactiveLabel = new TextBlock();
        // The localized value may come back as a binding or as a plain value; a binding keeps the
        // label live, otherwise its text is set once.
        var inactiveText = new TExtension("wizard-staff.location.inactive").ProvideValue(null!);
        if (inactiveText is IBinding inactiveBinding)
            inactiveLabel.Bind(TextBlock.TextProperty, inactiveBinding);
        else
            inactiveLabel.Text = inactiveText?.ToString();
        pill.Child = inactiveLabel;
        row.Children.Add(pill);

        var tickHost = new Panel
        {
            Width = 20,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(tickHost, 3);
        var tick = new MaterialIcon
        {
            Kind = MaterialIconKind.CheckCircle,
            Width = 20,
            Height = 20
        };
        tick.Classes.Add("tick");
        // A dynamic resource keeps the tick colour following changes to TealBrightBrush.
        tick.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TealBrightBrush"));
        tickHost.Children.Add(tick);
        row.Children.Add(tickHost);

        return row;
    }

    internal static Panel BuildLocationsPanel()
    {
        var panel = new UniformGrid();
        // With one row, the UniformGrid sets its children side by side in equal-width cells; the
        // Template priority still lets a locally set Rows win.
        panel.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
        return panel;
    }
}
