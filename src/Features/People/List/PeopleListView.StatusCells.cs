/*
 * Builds the status and validity cells of the people list as Avalonia controls created in code.
 * Each cell is a Panel whose children sit in the same place, and bindings to the row's flags show
 * or hide each child. All bindings have no explicit source, so they resolve against the
 * DataContext of the row the cell is placed in. Localized text comes from TExtension, and SetText
 * applies it.
 */
using System;
using Avalonia;
using ZalvoVo.Desktop.Core.Localization;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Layout;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.People.List;

public partial class PeopleListView : UserControl
{
    /// <summary>
    /// Celda de estado: pastilla coloreada segun el estado, o el texto "ninguno" cuando no hay estado.
    /// </summary>
    private static Control BuildStatusCell(IServiceProvider services)
    {
        var panel = new Panel
        {
            Margin = new Thickness(14, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var pill = new Border();
        pill.Classes.Add("pill");
        pill.Classes.Add("fixed");
        // The "ok" and "warn" classes are added or removed as StatusActive and StatusPending
        // change, so the pill's colour comes from the styles for those classes.
        pill.BindClass("ok", new Binding("StatusActive"), null!);
        pill.BindClass("warn", new Binding("StatusPending"), null!);
        pill.Bind(Visual.IsVisibleProperty, new Binding("HasStatus"));

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));
        pill.Child = label;
        panel.Children.Add(pill);

        var none = new TextBlock();
        none.Classes.Add("faint");
        // ProvideValue may return either a binding or a plain value, and SetText handles both.
        SetText(none, new TExtension("people-list.none").ProvideValue(services));
        // The leading "!" negates HasStatus in the binding path, so this text shows exactly when
        // the pill is hidden.
        none.Bind(Visual.IsVisibleProperty, new Binding("!HasStatus"));
        panel.Children.Add(none);

        return panel;
    }

    /// <summary>
    /// Celda de vigencia: icono de confirmacion con el texto, pastilla de aviso o texto atenuado.
    /// </summary>
    private static Control BuildValidityCell(IServiceProvider services)
    {
        var panel = new Panel
        {
            Margin = new Thickness(14, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var upToDate = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        upToDate.Bind(Visual.IsVisibleProperty, new Binding("IsUpToDate"));

        var icon = new MaterialIcon
        {
            Kind = MaterialIconKind.CheckCircle,
            Width = 16,
            Height = 16,
        };
        // The resource observable keeps the icon brush in step with the current OkBrush, for
        // example after a theme switch.
        icon.Bind(MaterialIcon.ForegroundProperty, icon.GetResourceObservable("OkBrush"));
        upToDate.Children.Add(icon);

        var upToDateText = new TextBlock
        {
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
        };
        upToDateText.Classes.Add("muted");
        upToDateText.Bind(TextBlock.TextProperty, new Binding("ValidityLabel"));
        upToDate.Children.Add(upToDateText);
        panel.Children.Add(upToDate);

        var warning = new Border();
        warning.Classes.Add("pill");
        warning.Classes.Add("fixed");
        warning.Classes.Add("warn");
        warning.Bind(Visual.IsVisibleProperty, new Binding("IsExpiring"));

        var warningText = new TextBlock();
        warningText.Bind(TextBlock.TextProperty, new Binding("ValidityLabel"));
        warning.Child = warningText;
        panel.Children.Add(warning);

        var pending = new TextBlock();
        pending.Classes.Add("faint");
        // All three validity children show ValidityLabel. Their own visibility flags decide which
        // presentation is used.
        pending.Bind(TextBlock.TextProperty, new Binding("ValidityLabel"));
        pending.Bind(Visual.IsVisibleProperty, new Binding("IsValidityPending"));
        panel.Children.Add(pending);

        return panel;
    }

    /// <summary>
    /// A binding value is bound so the text can update later. Any other value is set once through
    /// ToString, and null clears the text.
    /// </summary>
    private static void SetText(TextBlock block, object? value)
    {
        if (value is IBinding binding)
            block.Bind(TextBlock.TextProperty, binding);
        else
            block.Text = value?.ToString();
    }
}
