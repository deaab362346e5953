using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Admin.Brands;

public partial class AdminBrandsView : UserControl
{
    public AdminBrandsView()
    {
        InitializeComponent();
        // Picking a row opens it in the editor through the view model, which resets the draft.
        BrandList.SelectionChanged += (_, _) =>
        {
            if (DataContext is AdminBrandsViewModel vm && BrandList.SelectedItem is BrandRow row
                && !ReferenceEquals(vm.Selected, row))
                vm.Select(row);
        };
    }
}
