using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Setup.Steps.Device;

public partial class LanguageStepView : UserControl
{
    /// Below this width the choice card is hidden and each row shows its own notes.
    private const double StackBelow = 760;

    public LanguageStepView()
    {
        InitializeComponent();
        SizeChanged += (_, e) => Relayout(e.NewSize.Width);
        Loaded += (_, _) => Relayout(Bounds.Width);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Meta is accepted so Cmd+F also works on macOS.
        if (e.Key == Key.F && (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta)))
        {
            this.FindControl<TextBox>("Search")?.Focus();
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    /// Narrow widths hide the choice card and mark the list as narrow.
    private void Relayout(double width)
    {
        // A zero width can arrive before layout, and acting on it would hide the card as if the
        // window were narrow.
        if (width <= 0)
            return;
        var card = this.FindControl<Border>("ChoiceCard");
        var list = this.FindControl<ListBox>("LanguageList");
        if (card is null || list is null)
            return;
        var narrow = width < StackBelow;
        card.IsVisible = !narrow;
        // The XAML style hides the row notes unless the list has the narrow class.
        list.Classes.Set("narrow", narrow);
    }
}
