using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Admin.Brands;

public partial class AdminBrandsView : UserControl
{
}
