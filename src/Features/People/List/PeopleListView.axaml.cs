using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace ZalvoVo.Desktop.Features.People.List;

public partial class PeopleListView : UserControl
{
    /// <summary>
    /// Loads the layout from PeopleListView.axaml; without it nothing renders.
    /// </summary>
    public PeopleListView() { InitializeComponent(); }
}
