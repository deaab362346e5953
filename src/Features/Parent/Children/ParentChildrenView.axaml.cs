/*
 * Avalonia user control whose code only loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalvoVo.Desktop.Features.Parent.Children;

public partial class ParentChildrenView : UserControl
{
    /// <summary>
    /// InitializeComponent builds the controls declared in the paired XAML.
    /// </summary>
    public ParentChildrenView() => InitializeComponent();
}
