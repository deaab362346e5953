using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace ZalvoVo.Desktop.Features.People.List;

public partial class PeopleListView : UserControl
{
    /// <summary>
    /// Builds the layout in code (PopulateLayout); a double-click on a row opens that person.
    /// </summary>
    public PeopleListView()
    {
        PopulateLayout(null!, this);
        this.FindControl<DataGrid>("PeopleGrid")!.DoubleTapped += (_, e) =>
        {
            if ((e.Source as Avalonia.StyledElement)?.DataContext is PersonRow row) Vm?.OpenCommand.Execute(row);
        };
    }
}
