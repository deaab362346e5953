/*
 * Binds keyboard shortcuts for a morning-note editor: Ctrl+S or Meta+S runs the view model's save
 * command and a bare Escape runs discard, each only when that command can currently execute.
 */
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls;
namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Care;

public partial class MorningNoteSectionView : UserControl
{
    public MorningNoteSectionView()
    {
        InitializeComponent();
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (DataContext is MorningNoteSectionViewModel vm && !e.Handled)
        {
            // Escape with any modifier held does nothing here; marking the event handled lets
            // ancestors that skip handled events ignore this key press.
            if ((e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
                && e.Key == Key.S && vm.SaveCommand.CanExecute(null))
            { vm.SaveCommand.Execute(null); e.Handled = true; }
            else if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None && vm.DiscardCommand.CanExecute(null))
            { vm.DiscardCommand.Execute(null); e.Handled = true; }
        }
        base.OnKeyDown(e);
    }
}
