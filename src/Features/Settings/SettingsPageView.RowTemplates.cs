/*
 * Builds in code the visual templates the settings page uses: a control template for SettingRow, a
 * data template for navigation items and a factory for a wrapping items panel. The row template
 * puts the title, an optional description and an optional detail line in a stretching left column,
 * and puts the row's own content in an auto-sized right column. Every template part is bound to
 * the templated SettingRow. The nav item template binds by property name to whatever item object
 * becomes its DataContext.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using ZalvoVo;
using ZalvoVo.Desktop.Features.Settings;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Settings;

public partial class SettingsPageView : UserControl
{
    /// <summary>
    /// Held in a static field and shared by every page instance, but each time the template is
    /// applied, BuildSettingRowTemplate creates a new control tree.
    /// </summary>
    private static readonly FuncControlTemplate<SettingRow> SettingRowTemplate = new(BuildSettingRowTemplate);

    /// <summary>
    /// Ignores both the item and the name scope, so the bindings in BuildNavItem resolve against
    /// the DataContext the item receives.
    /// </summary>
    private static readonly FuncDataTemplate<object> NavItemTemplate = new((_, _) => BuildNavItem());

    private static readonly FuncTemplate<Panel?> WrapItemsPanel = new(() => new WrapPanel());

    private static Control BuildSettingRowTemplate(SettingRow row, INameScope scope)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // Binds the row's Padding to the grid's margin, so padding set on a SettingRow insets the
        // whole template.
        grid[!Layoutable.MarginProperty] = new TemplateBinding(TemplatedControl.PaddingProperty);

        var text = new StackPanel();
        grid.Children.Add(text);
        text.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
        // The right margin of 24 keeps long text clear of the content column.
        text.SetValue(Layoutable.MarginProperty, new Thickness(0, 0, 24, 0), BindingPriority.Template);
        text.SetValue(StackPanel.SpacingProperty, 2d, BindingPriority.Template);

        var title = new TextBlock();
        text.Children.Add(title);
        title.Classes.Add("body");
        title.SetValue(TextBlock.FontWeightProperty, FontWeight.SemiBold, BindingPriority.Template);
        title[!TextBlock.TextProperty] = new TemplateBinding(SettingRow.TitleProperty);

        var description = new TextBlock();
        text.Children.Add(description);
        description.Classes.Add("caption");
        description.SetValue(TextBlock.LineHeightProperty, 17d, BindingPriority.Template);
        description[!TextBlock.TextProperty] = new TemplateBinding(SettingRow.DescriptionProperty);
        // Hides the description when it is null or empty, so an empty line adds no height and no
        // StackPanel spacing.
        description[!Visual.IsVisibleProperty] = new TemplateBinding(SettingRow.DescriptionProperty)
        {
            Converter = StringConverters.IsNotNullOrEmpty
        };

        var detail = new TextBlock();
        text.Children.Add(detail);
        detail.Classes.Add("caption");
        detail.Classes.Add("mono");
        // Reads FaintBrush through a resource observable, so the colour follows later changes to
        // that resource.
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("FaintBrush"), BindingPriority.Template);
        detail.SetValue(Layoutable.MarginProperty, new Thickness(0, 2, 0, 0), BindingPriority.Template);
        detail[!TextBlock.TextProperty] = new TemplateBinding(SettingRow.DetailProperty);
        detail.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap, BindingPriority.Template);
        detail[!Visual.IsVisibleProperty] = new TemplateBinding(SettingRow.DetailProperty)
        {
            Converter = StringConverters.IsNotNullOrEmpty
        };

        var presenter = new ContentPresenter();
        grid.Children.Add(presenter);
        presenter.Name = "PART_ContentPresenter";
        // ContentControl looks for a presenter under this name in the template scope, and hosts
        // Content through it.
        scope.Register("PART_ContentPresenter", presenter);
        presenter.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
        presenter.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
        presenter.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right, BindingPriority.Template);
        presenter[!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty);
        presenter[!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty);

        return grid;
    }

    private static Control BuildNavItem()
    {
        var button = new Button();
        button.Classes.Add("nav");
        // Adds the active class while IsActive is true and removes it while false, so styles on
        // nav.active can mark the current page.
        button.BindClass("active", new Binding("IsActive"), null);
        button.Bind(Button.CommandProperty, new Binding("SelectCommand"));
        button.Margin = new Thickness(0, 0, 0, 2);
        // The button's content is an icon and a text panel, so Title is also set as the accessible
        // name.
        button.Bind(AutomationProperties.NameProperty, new Binding("Title"));

        var content = new StackPanel();
        button.Content = content;
        content.Orientation = Orientation.Horizontal;
        content.Spacing = 12;

        var icon = new MaterialIcon();
        content.Children.Add(icon);
        icon.Bind(MaterialIcon.KindProperty, new Binding("Icon"));
        icon.Width = 18;
        icon.Height = 18;

        var label = new TextBlock();
        content.Children.Add(label);
        label.Bind(TextBlock.TextProperty, new Binding("Title"));
        label.VerticalAlignment = VerticalAlignment.Center;
        // Takes its colour from the enclosing Button, so any foreground change that a style makes
        // on the button also recolours the label.
        label.Bind(TextBlock.ForegroundProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
        });

        return button;
    }
}
