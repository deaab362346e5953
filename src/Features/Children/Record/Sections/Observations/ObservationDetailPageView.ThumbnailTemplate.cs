/*
 * Builds in code the layout for observation photo thumbnails: a horizontal wrap panel, plus a
 * template that turns each item into a clickable button. Each button binds to the item's
 * Thumbnail, Label and FileName. Clicking it runs OpenPhotoCommand from the DataContext of the
 * nearest ancestor UserControl, passing the item itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;

/// <summary>
/// View della sezione Osservazioni.
/// </summary>
public partial class ObservationDetailPageView : UserControl
{
    /// <summary>
    /// Pannello delle miniature: le foto vanno a capo in orizzontale.
    /// </summary>
    public static readonly FuncTemplate<Panel> ThumbnailsPanelTemplate =
        new FuncTemplate<Panel>(() => new WrapPanel { Orientation = Orientation.Horizontal });

    /// <summary>
    /// Miniatura di una foto: icona segnaposto se manca l'immagine,
    /// immagine ritagliata e badge con l'etichetta in basso a sinistra.
    /// </summary>
    public static readonly FuncDataTemplate<object> ThumbnailTemplate =
        new FuncDataTemplate<object>((item, _) => BuildThumbnail());

    public ObservationDetailPageView()
    {
        // Loads this view's XAML markup into the instance.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Builds a new control tree on every call, so each item gets its own controls. The item
    /// argument is ignored because every value comes from bindings against the item set as
    /// DataContext.
    /// </summary>
    private static Control BuildThumbnail()
    {
        // The IsNull converter shows this icon only while Thumbnail is null. Resources are
        // dynamic, so theme changes apply without rebuilding.
        var placeholder = new MaterialIcon
        {
            Kind = MaterialIconKind.ImageOutline,
            Width = 26,
            Height = 26,
            [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("FaintBrush"),
            [!Visual.IsVisibleProperty] = new Binding("Thumbnail") { Converter = ObjectConverters.IsNull },
        };

        // UniformToFill scales the photo to cover the whole area while keeping its proportions.
        var image = new Image
        {
            Stretch = Stretch.UniformToFill,
            [!Image.SourceProperty] = new Binding("Thumbnail"),
        };

        var label = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("OnTealBrush"),
            [!TextBlock.TextProperty] = new Binding("Label"),
        };

        var badge = new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(8),
            Padding = new Thickness(7, 2, 7, 2),
            [!Border.CornerRadiusProperty] = new DynamicResourceExtension("RadiusPill"),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("ScrimBrush"),
            Child = label,
        };

        // The command binding walks up to the nearest UserControl because this button's own
        // DataContext is the item. The empty Binding passes that item as the parameter. Grid
        // children stack in order: placeholder, then image, then badge on top.
        var button = new Button
        {
            Width = 168,
            Height = 126,
            Margin = new Thickness(0, 0, 10, 10),
            [!ToolTip.TipProperty] = new Binding("FileName"),
            [!Button.CommandProperty] = new Binding("DataContext.OpenPhotoCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl),
                },
            },
            [!Button.CommandParameterProperty] = new Binding(),
            Content = new Grid
            {
                Children = { placeholder, image, badge },
            },
        };
        // The "thumb" class lets styles target these buttons.
        button.Classes.Add("thumb");

        return button;
    }
}
