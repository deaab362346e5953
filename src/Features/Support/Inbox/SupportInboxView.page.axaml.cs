using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Support.Inbox;

public partial class SupportInboxView : UserControl
{
    public SupportInboxView()
    {
        InitializeComponent();
    }

    /// <summary>A transcript that grew (opened, polled, replied) shows its newest message.</summary>
    private void OnTranscriptScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (e.ExtentDelta.Y > 0 && sender is ScrollViewer sv) sv.ScrollToEnd();
    }
}

/// <summary>Staff messages sit on the right of the transcript, the person's on the left.</summary>
public static class InboxView
{
    public static readonly Avalonia.Data.Converters.IValueConverter Side =
        new Avalonia.Data.Converters.FuncValueConverter<bool, Avalonia.Layout.HorizontalAlignment>(
            staff => staff ? Avalonia.Layout.HorizontalAlignment.Right : Avalonia.Layout.HorizontalAlignment.Left);
}
