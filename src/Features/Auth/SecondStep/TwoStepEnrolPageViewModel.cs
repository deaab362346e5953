/*
 * Hosts the optional two-step enrolment flow as a hidden page: loading starts it, leaving abandons
 * it, and completion or cancel navigates back.
 */
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Brokers;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Auth.SecondStep;

/// <summary>Standalone full-page host for <see cref="MfaEnrolViewModel"/>.</summary>
[NavFeature("two-step-enrol", TitleKey = "auth-mfa.enrol.title", Icon = "ShieldKeyOutline", Hidden = true)]
public sealed class TwoStepEnrolPageViewModel : PageViewModel
{
    protected override string TitleKey => "auth-mfa.enrol.title";

    public MfaEnrolViewModel Enrol { get; }

    public TwoStepEnrolPageViewModel()
    {
        Enrol = new MfaEnrolViewModel(mandatory: false, onEnrolled: OnEnrolled, onCancel: () => Svc.Nav.Back());
    }

    protected override Task LoadAsync() => Enrol.StartAsync();

    public override void ApplyDesignData() { }

    /// <summary>
    /// The task from AbandonAsync is discarded because this override returns void.
    /// </summary>
    public override void OnDeactivated() => Enrol.AbandonAsync();

    private async void OnEnrolled()
    {
        // Set before the server call so the flag stays true even if that call throws; the toast
        // and Back navigation still follow.
        Svc.Auth.TotpEnrolled = true;
        try { await Svc.People.CallAsync<OkResponse>("me.set-2fa", new { method = "totp" }); } catch { /* keep local state */ }
        Svc.Toast.Show(Loc.T("auth-mfa.enrol.done_toast"), ToastKind.Success);
        Svc.Nav.Back();
    }
}
