using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using ZalvoVo.Shared.ViewModels.Features.ParentHome;

namespace ZalvoVo.Desktop.Features.ParentHome;

public partial class ParentHomePageView : UserControl
{
}
