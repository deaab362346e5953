using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;

namespace ZalvoVo.Desktop.Features.Support.Mine;

public partial class SupportMineView : UserControl
{
    public SupportMineView()
    {
        InitializeComponent();
        var topLevel = TopLevel.GetTopLevel(this);
        topLevel?.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // Only file drags show a copy cursor; anything else is refused.
            e.DragEffects = e.DataTransfer.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None;
        });
        topLevel?.AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            if (!e.DataTransfer.Contains(DataFormat.File)) return;
            var files = e.DataTransfer.TryGetFiles();
            if (files is null) return;
            var items = files.Select(f => f.Path.AbsolutePath).ToList();
            if (DataContext is ISupportMineActions d) await d.FilesDroppedAsync(items);
        });
    }

    private void OnCopyMessage(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The menu item sits in the bubble's context menu, so its nearest logical Border ancestor
        // is the bubble, whose DataContext is the clicked message.
        if (((global::Avalonia.Controls.Control?)sender)?.FindLogicalAncestorOfType<Border>() is { DataContext: SupportMessage m }
            && DataContext is ISupportMineActions d)
            _ = d.CopyMessageAsync(m);
    }
}
