// Applies the accessibility text scale (85/90/100/115/130%) to the root as a layout transform, so the
// whole interface grows or shrinks together. The window keeps its size, so zooming up reflows content.
//
// At a scale of 1.0 no transform is set, so the root renders exactly as without this host.

using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using ZalvoVo.Desktop.Core.Settings;

namespace ZalvoVo.Desktop.Core.Ui;

public sealed class ScaleHost : LayoutTransformControl
{
    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Subscribed on attach and removed on detach, so the event does not keep a detached host
        // alive; the Apply() that follows picks up any change made while detached.
        Accessibility.Changed += OnChanged;
        Apply();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        Accessibility.Changed -= OnChanged;
        base.OnDetachedFromVisualTree(e);
    }

    // `Accessibility.Changed` may be raised off the UI thread, and an Avalonia property write from there
    // throws — so Apply() is posted to the UI thread.
    private void OnChanged() => Dispatcher.UIThread.Post(Apply);

    private void Apply()
    {
        var s = Accessibility.TextScale;
        // Anything within 0.001 of 1.0 counts as unscaled and clears the transform. 1.15 gives
        // ScaleTransform(1.15, 1.15).
        LayoutTransform = Math.Abs(s - 1.0) < 0.001 ? null : new ScaleTransform(s, s);
    }
}
