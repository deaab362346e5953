using Avalonia.Controls;
using ZalvoVo.Desktop.Core.Hub;
using ZalvoVo.Desktop.Core.Time;

namespace ZalvoVo.Desktop.Features.Children.Record;

public partial class ChildRecordView : UserControl
{
}
