/*
 * Builds a single-line text control showing the FileName of its data context, ending in an
 * ellipsis when too wide.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace ZalvoVo.Desktop.Features.Consent.Admin;

public partial class ConsentAdminNewView : UserControl
{
    private static Control BuildFileNameText()
    {
        var text = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap
        };
        // No source is given, so the path resolves against whatever DataContext the control
        // inherits.
        text.Bind(TextBlock.TextProperty, new Binding("FileName"));
        return text;
    }
}
