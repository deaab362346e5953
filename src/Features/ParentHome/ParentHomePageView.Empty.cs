using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.ParentHome;

public partial class ParentHomePageView : UserControl
{
}
