using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace ZalvoVo.Desktop.Features.Wizards.Terminal;

public partial class AddTerminalView : UserControl
{
    public AddTerminalView()
    {
        // Loads the XAML layout; without it the location list never appears.
        InitializeComponent();
        // The rail, the suggestion chips and the type cards are built by this view's other pieces.
        Rail.ItemsPanel = StepRailPanel;
        Rail.ItemTemplate = StepRailItem;
        Suggestions.ItemsPanel = WrapItemsPanel;
        TypeList.ItemTemplate = new FuncDataTemplate<TerminalTypeOption>((_, _) => BuildTerminalOption());
    }
}
