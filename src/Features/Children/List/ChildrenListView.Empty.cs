using Avalonia.Controls;
using Avalonia.Input;
using UForm = ZalvoVo.Contracts.Forms.Form;

namespace ZalvoVo.Desktop.Features.Children.List;

public partial class ChildrenListView : UserControl
{
}
