using Avalonia.Controls;

namespace ZalvoVo.Desktop.Setup.Steps.Personalise;

/// <summary>
/// Personalise step — notification behaviour: the desktop-alerts
/// master switch, sounds, privacy (hide names), which topics interrupt, and a
/// live preview that follows the current toggles. Bound to
/// <see cref="NotificationsStepViewModel" />.
/// </summary>
public partial class NotificationsStepView : UserControl
{
    public NotificationsStepView()
    {
        // Loads the XAML layout; without it the step renders empty and no bindings attach.
        InitializeComponent();
    }
}
