using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;

namespace ZalvoVo.Desktop.Core.Platform.Desktop
{
    public partial class CrashNoticeWindow : Window
    {
        public CrashNoticeWindow()
        {
            InitializeComponent();

            // Handed over on Opened, so the view model is given the clipboard only once the window
            // is shown. A DataContext set after opening never gets the delegate.
            Opened += (_, _) =>
            {
                if (DataContext is CrashNoticeViewModel vm)
                {
                    // The clipboard belongs to the window; the view model only gets a delegate.
                    vm.CopyToClipboard = text => Clipboard?.SetTextAsync(text) ?? Task.CompletedTask;
                }
            };

            KeyDown += (_, e) =>
            {
                // Escape is "carry on" but only where carrying on is offered. On a
                // repeated crash it is not, and pressing Escape must not quietly be
                // the answer to a question that was not asked.
                if (e.Key == Key.Escape
                    && DataContext is CrashNoticeViewModel vm
                    && vm.CanCarryOn)
                {
                    // The command takes no parameter.
                    vm.CarryOnCommand.Execute(null);
                    // Marked handled so Escape goes no further once it has answered the notice.
                    e.Handled = true;
                }
            };
        }
    }
}
