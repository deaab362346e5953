using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Auth.SecondStep;

/// <summary>
/// The second step by a one-time code sent by email or SMS: send on start (<c>otp.send</c>),
/// check the six digits (<c>otp.verify</c>), resend after a short wait.
/// </summary>
public sealed partial class OtpChallengeViewModel : ViewModelBase
{
    private static readonly TimeSpan ResendWait = TimeSpan.FromSeconds(30);

    private readonly Action _onPassed;
    private DateTimeOffset _sentAt = DateTimeOffset.MinValue;
    private bool _passed;

    public OtpChallengeViewModel(string channel, string? destination, Action onPassed)
    {
        Channel = channel;
        Destination = destination;
        _onPassed = onPassed;
    }

    public string Channel { get; }
    public string? Destination { get; }
    public bool IsSmsChannel => Channel == "sms";

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(VerifyCommand))]
    private string _code = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle), nameof(VerifyButtonText), nameof(ResendButtonText))]
    [NotifyCanExecuteChangedFor(nameof(VerifyCommand), nameof(ResendCommand))]
    private bool _isBusy;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle), nameof(Title), nameof(Subtitle))]
    [NotifyCanExecuteChangedFor(nameof(VerifyCommand), nameof(ResendCommand))]
    private bool _isVerified;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError), nameof(ShowError))]
    private string? _errorMessage;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasErrorDetail))]
    private string? _errorDetail;

    /// <summary>Bumped on every failure, so the same message still registers as new.</summary>
    [ObservableProperty] private int _errorTick;

    public bool IsIdle => !IsBusy && !IsVerified;
    public bool HasError => ErrorMessage is not null;
    public bool ShowError => HasError && !IsVerified;
    public bool HasErrorDetail => !string.IsNullOrEmpty(ErrorDetail);

    public string Title => Loc.T(IsVerified ? "auth-mfa.verified.title" : "auth-mfa.otp.title");

    public string Subtitle => IsVerified
        ? Loc.T("auth-mfa.verified.body")
        : Loc.T(IsSmsChannel ? "auth-mfa.otp.sent_sms" : "auth-mfa.otp.sent_email",
            (IsSmsChannel ? Mask.Phone(Destination) : Mask.Email(Destination))
            ?? Loc.T(IsSmsChannel ? "auth-mfa.otp.your_phone" : "auth-mfa.otp.your_email"));

    public string VerifyButtonText => Loc.T(IsBusy ? "auth-mfa.verifying" : "auth-mfa.verify");
    public string ResendButtonText => Loc.T("auth-mfa.otp.resend");

    partial void OnCodeChanged(string value)
    {
        if (value.Length > 0) { ErrorMessage = null; ErrorDetail = null; }
    }

    /// <summary>Sends the first code.</summary>
    public Task StartAsync() => SendAsync();

    private bool CanResend() => !IsBusy && !IsVerified;

    [RelayCommand(CanExecute = nameof(CanResend))]
    private async Task Resend()
    {
        var wait = _sentAt + ResendWait - DateTimeOffset.UtcNow;
        if (wait > TimeSpan.Zero)
        {
            Fail(Loc.T("auth-mfa.otp.wait", (int)Math.Ceiling(wait.TotalSeconds)), null);
            return;
        }
        await SendAsync();
    }

    private async Task SendAsync()
    {
        IsBusy = true;
        try
        {
            var r = await MfaApi.OtpSendAsync(Channel);
            if (r is ApiResult<OtpSentResponse>.Ok { Value.Ok: true }) { _sentAt = DateTimeOffset.UtcNow; ErrorMessage = null; }
            else Fail(Loc.T(r.IsOffline ? "auth-mfa.err.offline" : "auth-mfa.otp.send_failed"),
                (r as ApiResult<OtpSentResponse>.Ok)?.Value.Error ?? r.ErrorMessage);
        }
        finally { IsBusy = false; }
    }

    private bool CanVerify() => !IsBusy && !IsVerified && Code.Length == 6;

    [RelayCommand(CanExecute = nameof(CanVerify))]
    private async Task Verify()
    {
        IsBusy = true;
        try
        {
            var r = await MfaApi.OtpVerifyAsync(Channel, Code);
            if (r is ApiResult<Core.Brokers.OkResponse>.Ok { Value.Ok: true })
            {
                IsVerified = true;
                await Task.Delay(900);
                if (!_passed) { _passed = true; _onPassed(); }
                return;
            }
            Code = "";
            Fail(Loc.T(r.IsOffline ? "auth-mfa.err.offline" : "auth-mfa.err.wrong_code"),
                (r as ApiResult<Core.Brokers.OkResponse>.Ok)?.Value.Error ?? r.ErrorMessage);
        }
        finally { IsBusy = false; }
    }

    private void Fail(string message, string? detail)
    {
        ErrorMessage = message;
        ErrorDetail = detail;
        ErrorTick++;
    }

    public static OtpChallengeViewModel Design(string channel, string state) =>
        new(channel, channel == "sms" ? "+447700900123" : "ava.thompson@example.org", () => { })
        {
            ErrorMessage = state switch
            {
                "wrong-code" => Loc.T("auth-mfa.err.wrong_code"),
                "exhausted" => Loc.T("auth-mfa.otp.exhausted"),
                _ => null,
            },
        };
}
