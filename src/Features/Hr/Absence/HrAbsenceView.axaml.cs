using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;

namespace ZalvoVo.Desktop.Features.Hr.Absence;

public partial class HrAbsenceView : UserControl
{
    // Optional columns are hidden in order as the grid narrows: the note
    // first, then the decided column, and finally the type.
    private const double HideNoteBelow = 900;
    private const double HideDecidedBelow = 800;
    private const double HideTypeBelow = 620;

    public HrAbsenceView()
    {
        InitializeComponent();

        // Column visibility tracks the grid width. The DataContext may be
        // attached after construction, so re-applying is wired here too.
        DataContextChanged += (_, _) => SyncColumns();
        // The grid isn't laid out yet at construction time; re-apply once it
        // has a real width so the current window size is never wrong.
        var grid = this.FindControl<DataGrid>("HistoryGrid");
        if (grid is not null)
        {
            grid.PropertyChanged += (_, e) =>
            {
                // Other property changes don't affect width, so they skip the column pass.
                if (e.Property == BoundsProperty)
                    SyncColumns();
            };
        }
    }

    private void SyncColumns()
    {
        var grid = this.FindControl<DataGrid>("HistoryGrid");
        if (grid is null)
            return;

        // At 700, for example, note and decided are hidden and type still shows. Below 620 all
        // three are hidden.
        var width = grid.Bounds.Width;
        foreach (var column in grid.Columns)
        {
            // Before layout the width is 0, so all optional columns stay visible. Untagged columns
            // always show, and the delete column ignores width.
            column.IsVisible = (column.Tag as string) switch
            {
                "delete" => DataContext is HrAbsenceViewModel { CanDelete: true },
                "note" => width <= 0 || width >= HideNoteBelow,
                "decided" => width <= 0 || width >= HideDecidedBelow,
                "type" => width <= 0 || width >= HideTypeBelow,
                _ => true,
            };
        }
    }
}
