using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Auth.SecondStep;

/// <summary>
/// 通常モードの MFA チャレンジ・本体。確認中表示・確認失敗カード・サインアウト確認を持ち、
/// 各カードを ScrollViewer 内で中央寄せする。
/// </summary>
public partial class SecondStepHostView : UserControl
{
    public SecondStepHostView()
    {
        // Loads the paired XAML; without it the view shows nothing.
        InitializeComponent();
    }
}
