/*
 * Avalonia user control whose constructor only loads the control's XAML-defined content.
 */
using Avalonia.Controls;
using System.Runtime.CompilerServices;
using Avalonia.Platform;
using Avalonia.Markup.Xaml;

namespace ZalvoVo.Desktop.Features.Home;

public partial class HomePageView : UserControl
{
    public HomePageView()
    {
        // Runs before anything reads the control's named children.
        this.InitializeComponent();
    }
}
