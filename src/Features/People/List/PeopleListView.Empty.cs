using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace ZalvoVo.Desktop.Features.People.List;

public partial class PeopleListView : UserControl
{
}
