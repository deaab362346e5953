using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Home;

/// <summary>A card of things that need attention, or its all-clear line.</summary>
public partial class AttentionCardView : UserControl
{
    public AttentionCardView() => InitializeComponent();
}
