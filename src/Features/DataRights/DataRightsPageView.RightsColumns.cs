using Avalonia;
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.DataRights;

public partial class DataRightsPageView : UserControl
{
    // Styled property so the XAML can ancestor-bind the adaptive column count.
    public static readonly StyledProperty<int> RightsColumnsProperty =
        AvaloniaProperty.Register<DataRightsPageView, int>(nameof(RightsColumns), defaultValue: 3);

    /// <summary>
    /// The cards' UniformGrid takes its column count from this property, which stays at three until
    /// something sets it.
    /// </summary>
    public int RightsColumns
    {
        get => GetValue(RightsColumnsProperty);
        set => SetValue(RightsColumnsProperty, value);
    }
}
