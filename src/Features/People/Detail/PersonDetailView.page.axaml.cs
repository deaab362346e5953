using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.People.Detail;

public partial class PersonDetailView : UserControl
{
    /// <summary>
    /// Builds the controls from the page's markup.
    /// </summary>
    public PersonDetailView() => InitializeComponent();
}
