/*
 * Supplies a reusable data template that shows each string item as a small bordered tag, styled
 * through the "sgtag" and "err" classes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Safeguarding;

public partial class IncidentsSectionView : UserControl
{
    /// <summary>One error-toned tag around a single line of text.</summary>
    internal static readonly IDataTemplate ErrorTagTemplate = new FuncDataTemplate<string>((_, _) =>
    {
        var text = new TextBlock();
        // A binding with no path uses the data context, so the text is the string item itself.
        text.Bind(TextBlock.TextProperty, new Binding());
        var tag = new Border { Margin = new Thickness(0, 0, 6, 6), Child = text };
        tag.Classes.Add("sgtag");
        tag.Classes.Add("err");
        return tag;
    });
}
