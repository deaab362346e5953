using Avalonia.Controls;
using Avalonia.Threading;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Wizards.Child;

/// <summary>
/// Name step of the child wizard: name, name format.
/// </summary>
public partial class ChildNameStepView : UserControl
{
    /// <summary>
    /// Constructor — focuses the first field of the current name format when the step is shown.
    /// </summary>
    public ChildNameStepView()
    {
        InitializeComponent();
        // Focus is posted so it runs after attachment finishes; a missing view model or an
        // unrecognised NameMode falls back to the full-name first field.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() =>
            ((DataContext as ChildNameStepViewModel)?.NameMode switch
            {
                ChildNameRules.Initials => InitFirst,
                ChildNameRules.DoubleBarrel => DblFirst,
                _ => FullFirst
            }).Focus());
    }
}
