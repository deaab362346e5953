using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Children.Record;

/// <summary>
/// Resolves a section view by naming convention (FooViewModel -> FooView).
/// A missing or failing view shows a notice instead of taking the whole record down with it.
/// </summary>
public sealed class SafeSectionTemplate : IDataTemplate
{
    public static SafeSectionTemplate Instance { get; } = new();

    public Control Build(object? param)
    {
        if (param is null) return null!;

        var vmName = param.GetType().FullName!;
        // For example "A.B.NotesViewModel" becomes "A.B.NotesView", and a name without the suffix
        // just gets "View" appended.
        var viewName = vmName.EndsWith("ViewModel", StringComparison.Ordinal)
            ? vmName[..^"ViewModel".Length] + "View"
            : vmName + "View";

        try
        {
            // A section's view is looked up in the section's own assembly.
            var asm = param.GetType().Assembly;
            var t = asm.GetType(viewName);
            // A view type that is missing, or that is not a Control, falls through to the warning
            // and the notice below.
            if (t is not null && Activator.CreateInstance(t) is Control ctrl) return ctrl;
            Log.Warn($"child-record: no view {viewName} for section {vmName}");
        }
        catch (Exception ex)
        {
            Log.Error($"child-record: section view {viewName} failed to build", ex);
        }

        var text = new TextBlock { Text = Loc.T("child-record.section.failed") };
        text.Classes.Add("body");
        text.Classes.Add("muted");
        return text;
    }

    /// <summary>
    /// Any ViewModelBase matches, so the notice fallback covers every view model this template is
    /// asked to build.
    /// </summary>
    public bool Match(object? data) => data is ViewModelBase;
}
