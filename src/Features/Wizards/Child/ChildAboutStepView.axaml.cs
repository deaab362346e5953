/*
 * Avalonia view that gives keyboard focus to its allergies box after it joins the visual tree.
 */
using Avalonia.Controls;
using Avalonia.Threading;

namespace ZalvoVo.Desktop.Features.Wizards.Child;

public partial class ChildAboutStepView : UserControl
{
    public ChildAboutStepView()
    {
        InitializeComponent();

        // Posting runs the focus call later on the UI thread, once the attach event has finished.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(
            () => AllergiesBox.Focus());
    }
}
