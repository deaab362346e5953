/*
 * Builds the settings page. The constructor puts the code-built chip radio theme and the row and
 * nav item templates into the control's resources before loading the XAML, so the layout loaded
 * next can find those keys. A shared template also builds each licence table row in code: a
 * bordered grid with the component name, its licence and a link button, all bound to properties of
 * the row's item.
 */
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Settings;

public partial class SettingsPageView : UserControl
{
    public SettingsPageView()
    {
        // The code-built themes and templates of the other pieces, for the layout to use.
        Resources["ChipRadio"] = CreateChipRadioTheme();
        Resources["SettingRowTemplate"] = SettingRowTemplate;
        Resources["NavItemTemplate"] = NavItemTemplate;
        // Loading has to come after the resources are added, or the layout would not find those
        // keys when it refers to them.
        InitializeComponent();
    }
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// One shared template builds a fresh row per item. The bindings resolve against each item's
    /// Component, Licence, Open and Url.
    /// </summary>
    public static FuncDataTemplate<object> LicenceRowTemplate { get; } = new((_, _) => BuildLicenceRow());

    private static Control BuildLicenceRow()
    {
        var border = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 9, 0, 9)
        };
        // A dynamic resource binding lets the bottom divider pick up a new brush whenever the
        // theme's EdgeSoftBrush changes.
        border[!Border.BorderBrushProperty] = new DynamicResourceExtension("EdgeSoftBrush");

        // The name takes all remaining width, the licence gets a fixed 140 and the button a fixed
        // 120.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,140,120") };
        border.Child = grid;

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        name.Classes.Add("body");
        name[!TextBlock.TextProperty] = new Binding("Component");
        grid.Children.Add(name);

        var licence = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(licence, 1);
        licence.Classes.Add("body");
        licence.Classes.Add("muted");
        licence[!TextBlock.TextProperty] = new Binding("Licence");
        grid.Children.Add(licence);

        var view = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(view, 2);
        view.Classes.Add("link");
        view[!Button.CommandProperty] = new Binding("Open");
        // ProvideValue is called with no service provider. The result is bound when it is a
        // binding and assigned as plain content otherwise.
        var caption = new TExtension("settings.about.licences.view").ProvideValue(null!);
        if (caption is IBinding captionBinding)
            view[!ContentControl.ContentProperty] = captionBinding;
        else
            view.Content = caption;
        // Hovering the button shows the item's Url.
        view[!ToolTip.TipProperty] = new Binding("Url");
        grid.Children.Add(view);

        return border;
    }
}
