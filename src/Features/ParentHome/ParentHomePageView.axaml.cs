/*
 * Avalonia user control whose code-behind only loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.ParentHome;

public partial class ParentHomePageView : UserControl
{
    public ParentHomePageView()
    {
        // Builds the child controls from the paired XAML markup.
        InitializeComponent();
    }
}
