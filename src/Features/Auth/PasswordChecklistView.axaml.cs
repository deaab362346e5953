/*
 * Avalonia user control whose constructor loads its paired AXAML layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Auth
{
    public partial class PasswordChecklistView : UserControl
    {
        public PasswordChecklistView()
        {
            InitializeComponent();
        }
    }
}
