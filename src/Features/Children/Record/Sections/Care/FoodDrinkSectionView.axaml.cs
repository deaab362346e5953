/*
 * Avalonia user control whose code only loads its paired XAML layout.
 */
namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Care;

using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Localization;
using Material.Icons;

public partial class FoodDrinkSectionView : UserControl
{
    /// <summary>
    /// Skipping this call leaves the control without its markup content.
    /// </summary>
    public FoodDrinkSectionView() => InitializeComponent();
}
