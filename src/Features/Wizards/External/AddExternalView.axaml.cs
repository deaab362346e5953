/*
 * Moves keyboard focus to a view control picked by a key string, queued on the UI thread and
 * skipped in the designer; unknown keys fall back to the primary button.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;

namespace ZalvoVo.Desktop.Features.Wizards.External;

public partial class AddExternalView : UserControl
{
    private void FocusElement(string what)
    {
        if (Design.IsDesignMode) return;

        // Queued rather than run inline, so the lookup happens after the dispatcher's current
        // work.
        global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            Control? target = what switch
            {
                "name" => NameBox,
                "email" => EmailBox,
                "search" => SearchBox,
                "brand" => BrandList,
                _ => PrimaryButton
            };

            if (target is ItemsControl list)
            {
                // An empty or unrealized list yields null here, so nothing gets focus.
                Control? container = list.ContainerFromIndex(0);
                if (container is Panel wrapPanel)
                {
                    container = wrapPanel.Children.FirstOrDefault() ?? container;
                }

                target = container;
            }

            target?.Focus(NavigationMethod.Unspecified, KeyModifiers.None);

            if (target is TextBox textBox)
            {
                string? value = textBox.Text;
                if (value is { Length: > 0 })
                {
                    // Puts the caret after the existing text so typing appends to it.
                    textBox.CaretIndex = value.Length;
                }
            }
        });
    }
}
