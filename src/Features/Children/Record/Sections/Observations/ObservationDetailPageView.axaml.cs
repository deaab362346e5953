using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;


namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;

public partial class ObservationDetailPageView : UserControl
{
    private const double StackBelow = 700;

    /// <summary>The two columns of the body, set as the page is built.</summary>
    private StackPanel MainColumn = null!, SideColumn = null!;

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        // Under 700 wide, the side panel drops to row 1 and both panels span both columns.
        bool stack = e.NewSize.Width < StackBelow;
        Grid.SetColumn(SideColumn, stack ? 0 : 1);
        Grid.SetRow(SideColumn, stack ? 1 : 0);
        Grid.SetColumnSpan(MainColumn, stack ? 2 : 1);
        Grid.SetColumnSpan(SideColumn, stack ? 2 : 1);
        // The 16 gap moves from the left edge to the top edge to match.
        SideColumn.Margin = stack ? new Avalonia.Thickness(0, 16, 0, 0) : new Avalonia.Thickness(16, 0, 0, 0);
    }

    // Esc dismisses the viewer, arrows page.
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys pass through untouched unless the viewer is open, so arrows still reach other
        // controls then.
        if (DataContext is not ObservationDetailPageViewModel vm || !vm.IsViewerOpen) return;
        switch (e.Key)
        {
            case Key.Escape:
                vm.CloseViewerCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Left:
                vm.PreviousPhotoCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Right:
                vm.NextPhotoCommand.Execute(null);
                e.Handled = true;
                break;
        }
    }

    /// <summary>The observation screens' shared classes (zone dot, reading text, meta icons).</summary>
    private static IStyle CreatePageStyles() =>
        new StyleInclude(new Uri("avares://ZalvoVo/"))
        {
            Source = new Uri("avares://ZalvoVo/Features/Children/Record/Sections/Observations/ObservationStyles.axaml"),
        };

    /// <summary>The photo strip wraps its thumbs.</summary>
    private static Panel? CreatePhotoPanel() => new WrapPanel { Orientation = Orientation.Horizontal };

    /// <summary>One thumb of the day's photos: the picture (or a placeholder) opening the viewer.</summary>
    private static Control CreatePhotoThumb()
    {
        var image = new Image { Stretch = Stretch.UniformToFill };
        image.Bind(Image.SourceProperty, new Binding("Image"));
        var button = new Button
        {
            Width = 168,
            Height = 126,
            Padding = new Avalonia.Thickness(0),
            Margin = new Avalonia.Thickness(0, 0, 10, 10),
            ClipToBounds = true,
            Content = image,
        };
        button.Classes.Add("thumb");
        button.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
        // The thumb's own context is the photo; the command is the page's, with the photo as its parameter.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenPhotoCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ObservationDetailPageView) },
        });
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }
}
