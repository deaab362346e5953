/*
 * Pairs an empty partial of the editor view with a brand option record.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace ZalvoVo.Desktop.Features.Children.AboutMeEditor;

public partial class AboutMeEditorView : UserControl
{
}

public sealed record AboutMeBrandOption(string Id, string Name)
{
    /// <summary>
    /// List controls that render items through ToString show the name rather than the Id.
    /// </summary>
    public override string ToString() => Name;
}
