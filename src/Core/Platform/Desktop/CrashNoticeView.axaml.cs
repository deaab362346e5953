/*
 * User control whose constructor only loads its Avalonia markup.
 */
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Core.Platform.Desktop;

public partial class CrashNoticeView : UserControl
{
    public CrashNoticeView() => InitializeComponent();
}
