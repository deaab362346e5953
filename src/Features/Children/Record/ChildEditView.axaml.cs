/*
 * Once loaded, the view moves keyboard focus to its first visible text box, or to itself if none
 * is visible.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace ZalvoVo.Desktop.Features.Children.Record;

public partial class ChildEditView : UserControl
{
    public ChildEditView()
    {
        InitializeComponent();
        // Lets the view itself take focus when it contains no visible text box.
        Focusable = true;
    }

    protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Posting at Loaded priority runs the search later rather than inside this handler.
        Dispatcher.UIThread.Post(() =>
        {
            // The first match in visual-tree order wins, and boxes hidden directly or through an
            // ancestor are skipped.
            var box = this.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(t => t.IsEffectivelyVisible);
            if (box != null) box.Focus();
            else Focus();
        }, DispatcherPriority.Loaded);
    }
}
