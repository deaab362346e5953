using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.ParentHome;

public partial class TermDatesPageView : UserControl
{
    public TermDatesPageView()
    {
        // Loads the XAML layout; its bindings expect a TermDatesPageViewModel DataContext.
        InitializeComponent();
    }
}
