using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Setup.Steps.Device;

/// <summary>Device-setup welcome — session title + outline. Width-responsive: the Phases card
/// reflows from a wide row to a single column.</summary>
public partial class WelcomeStepView : UserControl
{
    // Named (Phases) so the code-behind can flip the uniform grid to one column when narrow —
    // the three card cells would otherwise stay cramped below ~600 px.
    public WelcomeStepView()
    {
        InitializeComponent(loadXaml: true);
        SizeChanged += delegate(object? _, SizeChangedEventArgs e) { Relayout(e.NewSize.Width); };
        // Reapplies the column count from the current bounds once the view is loaded.
        Loaded += delegate { Relayout(Bounds.Width); };
    }

    private void Relayout(double width)
    {
        // A zero width means no layout pass has run yet; returning keeps the XAML default of three
        // columns rather than collapsing to one.
        if (width <= 0) return;
        var phases = this.FindControl<Avalonia.Controls.Primitives.UniformGrid>("Phases");
        if (phases is not null)
            phases.Columns = width < 620 ? 1 : 3;
    }
}
