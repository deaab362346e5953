/*
 * Routes files dragged onto the window to the page's data context. The two drag handlers are
 * created once in the constructor, added to the TopLevel when the view is attached and removed
 * from that same TopLevel when it is detached. The topLevel variable carries the window between
 * those two events.
 */
using System;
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
        TopLevel? topLevel = null;
        EventHandler<DragEventArgs> dragOver = (_, e) =>
        {
            // Only file drags show a copy cursor; anything else is refused.
            e.DragEffects = e.DataTransfer.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None;
        };
        EventHandler<DragEventArgs> drop = async (_, e) =>
        {
            if (!e.DataTransfer.Contains(DataFormat.File)) return;
            var files = e.DataTransfer.TryGetFiles();
            if (files is null) return;
            // Each dropped storage item is reduced to its local file-system path before being
            // handed on.
            var items = files.Select(f => f.Path.LocalPath).ToList();
            // If the data context does not implement ISupportMineActions, the drop is ignored.
            if (DataContext is ISupportMineActions d) await d.FilesDroppedAsync(items);
        };
        AttachedToVisualTree += (_, _) =>
        {
            topLevel = TopLevel.GetTopLevel(this);
            // Handlers go on the TopLevel rather than on this control, so a drop anywhere in the
            // window reaches the page.
            topLevel?.AddHandler(DragDrop.DragOverEvent, dragOver);
            topLevel?.AddHandler(DragDrop.DropEvent, drop);
        };
        DetachedFromVisualTree += (_, _) =>
        {
            topLevel?.RemoveHandler(DragDrop.DragOverEvent, dragOver);
            topLevel?.RemoveHandler(DragDrop.DropEvent, drop);
            // Cleared so the view holds no reference to the window after it is detached.
            topLevel = null;
        };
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
