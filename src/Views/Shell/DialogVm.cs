/*
 * Holds the text and flags a shell dialog shows and turns its two commands into one callback:
 * Confirm passes true and Cancel passes false to the onClose action given at construction. Every
 * property is set once in the constructor and never changes.
 */
using CommunityToolkit.Mvvm.Input;

namespace ZalvoVo.Desktop.Views.Shell;

/// <summary>The shell's confirmation or alert dialog; closing it reports the answer once.</summary>
public sealed partial class DialogVm
{
    /// <summary>
    /// Receives the user's answer; what closing means is left to whoever created the dialog.
    /// </summary>
    private readonly Action<bool> _onClose;

    public DialogVm(string title, string message, string confirmLabel, string cancelLabel,
        bool destructive, bool showCancel, Action<bool> onClose)
    {
        Title = title;
        Body = message;
        ConfirmLabel = confirmLabel;
        CancelLabel = cancelLabel;
        Danger = destructive;
        ShowCancel = showCancel;
        _onClose = onClose;
    }

    /// <summary>The heading.</summary>
    public string Title { get; }
    /// <summary>The body text.</summary>
    public string Body { get; }
    public string ConfirmLabel { get; }
    public string CancelLabel { get; }
    /// <summary>
    /// Danger stores the destructive argument as given, and ShowCancel stores showCancel.
    /// </summary>
    public bool Danger { get; }
    public bool ShowCancel { get; }

    /// <summary>
    /// RelayCommand generates ConfirmCommand and CancelCommand from these two methods for the view
    /// to bind.
    /// </summary>
    [RelayCommand] private void Confirm() => _onClose(true);
    [RelayCommand] private void Cancel() => _onClose(false);
}
