/*
 * Code-behind that only loads the account summary's markup when the control is built.
 */
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Setup.Steps.Identity;

public partial class AccountSummaryView : UserControl
{
    public AccountSummaryView() => InitializeComponent();
}
