/*
 * Code-behind for an absence view that loads its markup, then gives three lists their item panels
 * and item templates.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace ZalvoVo.Desktop.Features.Staff.Absence;

public partial class MyAbsenceView : UserControl
{
    public MyAbsenceView()
    {
        InitializeComponent();
        // This must come after InitializeComponent, which loads the markup that defines these
        // lists.
        KindList.ItemsPanel = KindItemsPanel;
        KindList.ItemTemplate = KindItemTemplate;
        SickDayList.ItemsPanel = ChipItemsPanel;
        SickDayList.ItemTemplate = ChipItemTemplate;
        RequestList.ItemTemplate = AbsenceRowTemplate;
    }
}
