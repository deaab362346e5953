using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Photos;

public partial class PhotosSectionView : UserControl
{
    public PhotosSectionView()
    {
        InitializeComponent();
        // A tile loads its thumbnail once it is put on screen.
        Tiles.ContainerPrepared += (_, e) => (Tiles.ItemFromContainer(e.Container) as ILazyLoad)?.EnsureLoaded();
        AttachedToVisualTree += (_, _) => (DataContext as PhotosSectionViewModel)?.OnViewAttached();
        DetachedFromVisualTree += (_, _) => (DataContext as PhotosSectionViewModel)?.OnViewDetached();
    }
}
