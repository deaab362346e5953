using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Ui;

namespace ZalvoVo.Desktop.Features.Wizards;

/// <summary>
/// How a wizard lets the shell take it away: never while a call is running, with a discard
/// question when something was typed, and without one when the wizard itself is leaving.
/// </summary>
public sealed class WizardLeaveGuard
{
    /// <summary>Set while the wizard's own Done/Close is moving away.</summary>
    private bool _leaving;

    /// <summary>The page's <c>CanLeaveAsync</c>: refuse while busy (saying why), else ask
    /// <paramref name="confirm"/> when given.</summary>
    public async Task<bool> CanLeaveAsync(bool busy, string busyKey, Func<Task<bool>>? confirm)
    {
        if (busy)
        {
            Svc.Toast?.Show(Loc.T(busyKey), ToastKind.Warning);
            return false;
        }
        if (_leaving || confirm is null) return true;
        return await confirm();
    }

    /// <summary>The wizard's own exit: goes to <paramref name="key"/> without a discard question,
    /// then runs <paramref name="then"/> (e.g. opens a page over it).</summary>
    public void Leave(string key, Action? then = null)
    {
        _leaving = true;
        try
        {
            Svc.Nav.GoTo(key);
            then?.Invoke();
        }
        finally { _leaving = false; }
    }

    /// <summary>Asks the shell to go to <paramref name="key"/>; the page's own leave check decides.</summary>
    public static void RequestLeave(string key) => Svc.Nav.GoTo(key);
}
