using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Support.Inbox;

public partial class SupportInboxView : UserControl
{
    public SupportInboxView()
    {
        InitializeComponent();
    }
}

/// <summary>Staff messages sit on the right of the transcript, the person's on the left.</summary>
public static class InboxView
{
    public static readonly Avalonia.Data.Converters.IValueConverter Side =
        new Avalonia.Data.Converters.FuncValueConverter<bool, Avalonia.Layout.HorizontalAlignment>(
            staff => staff ? Avalonia.Layout.HorizontalAlignment.Right : Avalonia.Layout.HorizontalAlignment.Left);
}
