using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Material.Icons;

namespace ZalvoVo.Desktop.Features.Wizards.Child;

public partial class AddChildView : UserControl
{
    /// <summary>
    /// Compared against the frame's own width, not the window's.
    /// </summary>
    private const double RailBreakpoint = 860;

    /// <summary>The frame the layout registers by name.</summary>
    private Border Frame => this.FindControl<Border>("Frame")!;

    public AddChildView()
    {
        InitializeComponent();
        // The wizard's layout is built in code (AddChildView.Layout.cs); this markup only brings its templates.
        InitializeLayout();

        // Adaptive: the frame gets the "narrow" class below the breakpoint.
        Frame.PropertyChanged += (_, e) =>
        {
            // A zero width, as before the first layout pass, keeps the wide layout instead of
            // narrow.
            if (e.Property == Visual.BoundsProperty)
                Frame.Classes.Set("narrow", Frame.Bounds.Width is > 0 and < RailBreakpoint);
        };
    }
}
