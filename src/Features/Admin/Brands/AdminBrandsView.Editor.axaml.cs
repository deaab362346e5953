using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using ZalvoVo.Desktop.Features.Admin.Users;

namespace ZalvoVo.Desktop.Features.Admin.Brands;

/// <summary>
/// Brand-management form. Owns only view-concerned concerns: Escape to
/// cancel, focus management, and the drag/drop / file-picker round trip for
/// the SVG logo. Every business decision goes through
/// <see cref="AdminBrandsViewModel"/> and the <c>Core.Models</c> functions.
/// </summary>
public partial class AdminBrandsView : UserControl
{
    public AdminBrandsView()
    {
        InitializeComponent();
        // Drop handling must be switched on explicitly, or DragOver and Drop never reach the zone.
        DragDrop.SetAllowDrop(LogoDropZone, true);
        // DragDrop events are attached routed events, so they are subscribed with AddHandler
        // rather than through a CLR event.
        LogoDropZone.AddHandler(DragDrop.DragOverEvent, OnDragOver);
        LogoDropZone.AddHandler(DragDrop.DropEvent, OnDrop);
    }

    private AdminBrandsViewModel? ViewModel => DataContext as AdminBrandsViewModel;

    protected override async void OnPointerPressed(PointerPressedEventArgs e)
    {
        // A single click on content inside the logo drop zone opens the file
        // picker, after any in-progress drag has been reset.
        base.OnPointerPressed(e);
        // This fires only for a single click on a descendant of the drop zone. A click on the
        // zone's own border area is excluded, and double clicks are ignored.
        if (e.ClickCount == 1
            && !ReferenceEquals(e.Source, LogoDropZone)
            && IsInLogoDropZone(e.Source as Visual) == true)
        {
            await AvaloniaDragDropGuard.ResetThenAsync(this,
                () => ViewModel?.ChooseLogoCommand.ExecuteAsync(null));
        }
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element. A null source, or a tree with no
    /// LogoDropZone above it, gives false.
    /// </summary>
    private bool? IsInLogoDropZone(Visual? source)
    {
        while (source != null)
        {
            if (ReferenceEquals(source, LogoDropZone))
                return true;
            source = source.GetVisualParent();
        }

        return false;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape && ViewModel != null)
        {
            // In-form confirmations (remove / abandon / in-use) take the
            // escape before the form cancels. Re-presenting an actionable
            // block (in-use, concurrent change) is not a dismissal, so a
            // stray Escape then is swallowed without doing anything.
            var outcome = ViewModel.EscapePressed();
            // Any outcome other than Unhandled means the view model took the Escape, so the form
            // must not also cancel.
            if (outcome != EscapeOutcome.Unhandled)
            {
                e.Handled = true;
                return;
            }

            // Escape cancels only when the command allows it; otherwise the key is left unhandled.
            if (ViewModel.CancelCommand.CanExecute(null))
            {
                e.Handled = true;
                ViewModel.CancelCommand.Execute(null);
            }
        }

        base.OnKeyDown(e);
    }

    private void OnNameGotFocus(object? sender, GotFocusEventArgs e) =>
        ViewModel?.LogEditFocus("name");

    private void OnNameLostFocus(object? sender, RoutedEventArgs e) =>
        ViewModel?.LogEditBlur("name");

    private void OnColourGotFocus(object? sender, GotFocusEventArgs e) =>
        ViewModel?.LogEditFocus("colour");

    private void OnColourLostFocus(object? sender, RoutedEventArgs e) =>
        ViewModel?.LogEditBlur("colour");

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        PointerTrace.LogDropEvent(nameof(OnDragOver),
            LogoDropZone.Bounds.Contains(e.GetPosition(LogoDropZone)));
        // Copy is offered for any drag content. The file and SVG checks happen only on drop, in
        // the view model.
        e.DragEffects = Avalonia.Input.DragDropEffects.Copy;
        e.Handled = true;
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        PointerTrace.LogDropEvent(nameof(OnDrop),
            LogoDropZone.Bounds.Contains(e.GetPosition(LogoDropZone)));
        if (ViewModel == null)
            return;

        IStorageItem? first = null;
        // A drop without file data is still forwarded, with hasStorage false, so the view model
        // can log it as a cancelled drag.
        var hasStorage = e.DataTransfer.Contains(DataFormat.File);
        if (hasStorage)
        {
            var items = e.DataTransfer.TryGetFiles();
            if (items != null)
            {
                // Only the first dropped item is used; the loop exits after the first element.
                foreach (var item in items)
                {
                    first ??= item;
                    break;
                }
            }
        }

        // A dropped folder is not an IStorageFile, so it arrives as a null item but keeps its
        // name.
        ViewModel.HandleDrop(hasStorage, first as IStorageFile, first?.Name);
    }
}
