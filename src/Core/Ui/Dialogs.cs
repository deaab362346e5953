/*
 * Contracts for short toast notices and modal confirm or alert dialogs. Button texts and the
 * destructive style are optional.
 */
namespace ZalvoVo.Desktop.Core.Ui;

public enum ToastKind { Info, Success, Warning, Error }

public interface IToastService
{
    void Show(string message, ToastKind kind = ToastKind.Info);
}

public interface IDialogService
{
    Task<bool> ConfirmAsync(string title, string message,
        string? confirmText = null, string? cancelText = null, bool destructive = false);

    Task AlertAsync(string title, string message);
}
