/*
 * Avalonia user control whose layout comes from its paired XAML markup.
 */
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Auth.SecondStep;

public partial class MfaChallengeView : UserControl {
    public MfaChallengeView() {
        // Builds the child controls declared in XAML; must run before they're accessed.
        InitializeComponent();
    }
}
