/*
 * Gives the RegionStepView user control a parameterless constructor that builds its content by
 * calling InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Platform;
using ZalvoVo.Desktop.Core.UI;
using ZalvoVo.Desktop.Zbt;
using ZalvoVo.Desktop.Zbt.Emulation;

namespace ZalvoVo.Desktop.Setup.Steps.Device;

public partial class RegionStepView : UserControl
{
    /// <summary>
    /// The constructor does no other setup beyond InitializeComponent.
    /// </summary>
    public RegionStepView() => InitializeComponent();
}
