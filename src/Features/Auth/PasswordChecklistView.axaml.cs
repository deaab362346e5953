using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Auth
{
    public class PasswordChecklistView : UserControl
    {
        public PasswordChecklistView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loads the paired markup, where every rule tick is bound.
        /// </summary>
        private void InitializeComponent()
        {
            Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
