using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ZalvoVo.Desktop.Features.Auth
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using CommunityToolkit.Mvvm.ComponentModel;
    using CommunityToolkit.Mvvm.Input;
    using ZalvoVo.Desktop.Core;
    using ZalvoVo.Desktop.Core.Auth;
    using ZalvoVo.Desktop.Core.Localization;

    public sealed partial class AuthEntryViewModel : ViewModels.ViewModelBase
    {
        private readonly SignInViewModel _host;
        private CancellationTokenSource? _googleCts;

        public AuthEntryViewModel(SignInViewModel host)
        {
            _host = host;
            // Assigned to the field so no change handler runs during construction. With no
            // settings, the box starts empty.
            _email = Svc.Settings?.LastSignedInEmail ?? "";
        }

        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignInCommand))] private string _email;

        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignInCommand))] private string _password = "";

        private void ClearParentError()
        {
            // While a sign-in runs, edits leave the error alone. That includes clearing the
            // password after success and the fields set by SignInWith.
            if (IsBusy) return;
            Error = null;
            ErrorOffersSetup = false;
        }

        partial void OnEmailChanged(string value) => ClearParentError();
        partial void OnPasswordChanged(string value) => ClearParentError();

        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle))]
        [NotifyCanExecuteChangedFor(nameof(SignInCommand),
                                    nameof(GoogleSignInCommand))] private bool _isBusy;
        [ObservableProperty] private string? _error;
        [ObservableProperty] private bool _errorOffersSetup;

        /// <summary>
        /// Empty fields don't disable the command. SignIn reports them itself.
        /// </summary>
        private bool CanSignIn() => !IsBusy && !IsGoogleBusy;

        [RelayCommand(CanExecute = nameof(CanSignIn))]
        private async Task SignIn()
        {
            // Trimmed and lower-cased once, so the lookup and the sign-in see the same address. A
            // whitespace-only email counts as missing, but the password isn't trimmed.
            string email = Email.Trim().ToLowerInvariant();
            if (email.Length == 0 || Password.Length == 0) { Error = Loc.T("auth-entry.error.missing"); return; }
            IsBusy = true; Error = null; ErrorOffersSetup = false;
            try
            {
                // Name the reason the account isn't there, and only then:
                // a wrong password shouldn't read as "no account".
                var who = await Svc.Api.InvokeAsync<ResolveLoginResponse>(
                    "resolve-login-email", new { email, reason = "relink" });
                // Any non-Ok reply ends here, falling back to the no-account text.
                if (who is not Core.Http.ApiResult<ResolveLoginResponse>.Ok ok)
                    { Error = AuthErrors.For(who, "auth-entry.error.no_account"); return; }
                // Server-sent error text is shown as it came.
                if (!string.IsNullOrWhiteSpace(ok.Value.Error))
                    { Error = ok.Value.Error; return; }
                // Any role will do — the host app is for both.
                var match = ok.Value.Matches?.FirstOrDefault();
                // A null or empty match list both mean no account.
                if (match is null) { Error = Loc.T("auth-entry.error.no_account"); return; }
                // An account that hasn't finished setup has no password set yet —
                // tell them that before they try to guess one.
                if (match.SetupComplete == false)
                {
                    // Only an explicit false lands here. A missing setupComplete goes on to the
                    // password check.
                    Error = Loc.T("auth-entry.error.not_setup");
                    ErrorOffersSetup = true;
                    return;
                }

                var result = await Svc.Auth.SignInWithPasswordAsync(email, Password);
                if (result is Core.Http.ApiResult<bool>.Error) { Error = AuthErrors.For(result, "auth-entry.error.incorrect"); return; }
                // Cleared only on success, so a mistyped password stays for correction.
                Password = "";
                _host.NotifySignedIn();
            }
            catch (Exception ex)
            {
                // Only the exception type is logged, and the person only ever sees the generic
                // text.
                Log.Error($"parent sign-in failed ({ex.GetType().Name})");
                Error = Loc.T("auth-entry.error.generic");
            }
            finally { IsBusy = false; }
        }

        // Availability is decided once, at construction.
        [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowGoogleButton))]
        private bool _isGoogleAvailable = GoogleAuth.IsConfigured;

        /// <summary>
        /// CanGoogle reads this flag, so the command has to be re-queried when it changes.
        /// </summary>
        partial void OnIsGoogleAvailableChanged(bool value) => GoogleSignInCommand.NotifyCanExecuteChanged();

        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle),
                                                      nameof(ShowGoogleButton))]
        [NotifyCanExecuteChangedFor(nameof(SignInCommand),
                                    nameof(GoogleSignInCommand))] private bool _isGoogleBusy;
        [ObservableProperty] private string? _googleError;

        // Busy → hide the Google button.
        public bool ShowGoogleButton => IsGoogleAvailable && !IsGoogleBusy;
        public bool IsIdle => !IsBusy && !IsGoogleBusy;

        private bool CanGoogle() => IsGoogleAvailable && !IsBusy && !IsGoogleBusy;

        [RelayCommand(CanExecute = nameof(CanGoogle))]
        private async Task GoogleSignIn()
        {
            GoogleError = null; Error = null;
            IsGoogleBusy = true;
            // Kept in the field so CancelGoogle can reach it. It is disposed when the method ends,
            // after the finally has cleared the field.
            using var cts = _googleCts = new CancellationTokenSource();
            try
            {
                var result = await GoogleAuth.SignInAsync(cts.Token);
                // Checked even when SignInAsync returned normally, so a late result after X is
                // dropped.
                if (cts.IsCancellationRequested) return; // they hit X — say nothing
                if (result is Core.Http.ApiResult<bool>.Error)
                {
                    GoogleError = AuthErrors.For(result, "auth-entry.staff.failed");
                    return;
                }
                // Any result that isn't an Error counts as signed in.
                _host.NotifySignedIn();
            }
            catch (OperationCanceledException) { /* X pressed */ }
            catch (Exception ex)
            {
                // Never the exception text.
                Log.Error($"google sign-in failed ({ex.GetType().Name})");
                GoogleError = Loc.T("auth-entry.staff.failed");
            }
            finally
            {
                // Nulled before disposal, so a late Cancel hits nothing rather than a disposed
                // source.
                _googleCts = null;
                IsGoogleBusy = false;
            }
        }

        // The X beside the waiting message — back to asking for email
        // + password. Never taken as an error.
        [RelayCommand]
        private void CancelGoogle() => _googleCts?.Cancel();

        [RelayCommand]
        private void OpenSetup()
        {
            if (!IsIdle) return;
            // Prefilled only when the error offered setup. The email is trimmed but not
            // lower-cased.
            _host.ShowSetup(ErrorOffersSetup && AuthRules.LooksLikeEmail(Email) ? Email.Trim() : null);
        }
        [RelayCommand]
        private void OpenForgot()
        {
            if (!IsIdle) return;
            _host.ShowForgot(AuthRules.LooksLikeEmail(Email) ? Email.Trim() : null);
        }

        // Fills the form and signs in, as if the person had typed it.
        internal void SignInWith(string email, string password)
        {
            Email = email;
            Password = password;
            // Goes through CanExecute, so while busy the fields change but no second sign-in
            // starts.
            if (SignInCommand.CanExecute(null)) SignInCommand.Execute(null);
        }

        internal void ShowDesignError()
        {
            Error = Loc.T("auth-entry.error.not_setup");
            ErrorOffersSetup = true;
        }
    }

    // ── Wire shapes ─────────────────────────────────────────────────────

    internal sealed class ResolveLoginResponse
    {
        /// <summary>
        /// Can still be null when the reply omits it, so readers use ?.
        /// </summary>
        [JsonPropertyName("matches")] public List<ResolveLoginMatch> Matches { get; set; }
        [JsonPropertyName("error")]   public string? Error { get; set; }
    }

    internal sealed class ResolveLoginMatch
    {
        [JsonPropertyName("role")]          public string? Role { get; set; }
        [JsonPropertyName("roles")]         public List<string>? Roles { get; set; }
        [JsonPropertyName("twoFactor")]     public string? TwoFactor { get; set; }
        /// <summary>
        /// Null when the reply omits it.
        /// </summary>
        [JsonPropertyName("setupComplete")] public bool? SetupComplete { get; set; }
    }

    internal sealed class SetupVerifyResponse
    {
        [JsonPropertyName("valid")]    public bool Valid { get; set; }
        [JsonPropertyName("fullName")] public string? FullName { get; set; }
        [JsonPropertyName("error")]    public string? Error { get; set; }
    }

    internal sealed class SetupCompleteResponse
    {
        [JsonPropertyName("ok")]    public bool Ok { get; set; }
        [JsonPropertyName("email")] public string? Email { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
    }

    // ── Tolerance rules for the setup sheet ───────────────────────
    // Pure. No UI.

    internal static partial class AuthRules
    {
        // The characters the server generates with (so what's on the card
        // is typeable here): A-Z minus I, L and O, digits 2-9.
        public const string SetupCodeAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
        /// <summary>
        /// Neither CleanSetupCode nor SetupCodeHasBadChars checks this length.
        /// </summary>
        public const int SetupCodeLength = 8;
        /// <summary>
        /// Only these eight count for PwSymbol; '?' or '-' don't.
        /// </summary>
        public const string PasswordSymbols = "!@#$%^&*";

        // What a person typed as an identifier → what it should equal.
        // Email: trimmed and lower-cased. Phone: spaces, hyphens and
        // brackets stripped.
        public static string CleanIdentifier(string raw)
        {
            // Any '@' sends the input down the email path, with no other checks.
            if (raw.Contains('@')) return raw.Trim().ToLowerInvariant();
            // "(0123) 456-789" becomes "0123456789", then "+44123456789" below.
            var digits = PhoneJunk().Replace(raw, "").Trim();
            // A UK number without the country code — 07… — is the national
            // format; normalise it to +44 so the person isn't made
            // to type +44.
            if (digits.StartsWith('0')) return "+44" + digits[1..];
            // No leading 0 or + also gets +44. Empty input gives "+44". Letters and other
            // punctuation are kept.
            return digits.StartsWith('+') ? digits : "+44" + digits;
        }

        /// <summary>
        /// \s also covers tabs and other whitespace.
        /// </summary>
        [GeneratedRegex(@"[\s\-()]")]
        private static partial Regex PhoneJunk();

        // The code on a letterhead card: hyphens as separators, spaces and
        // case ignored.
        public static string CleanSetupCode(string raw)
            => new(raw.ToUpperInvariant().Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());

        // Anything left over can't be a typing slip on a card, so don't
        // spend a request on it.
        public static bool SetupCodeHasBadChars(string code)
            => code.Any(c => !SetupCodeAlphabet.Contains(c));

        /// <summary>
        /// Counts UTF-16 units.
        /// </summary>
        public static bool PwLength(string p) => p.Length >= 8;
        /// <summary>
        /// ASCII only: accented capitals don't count.
        /// </summary>
        public static bool PwUpper(string p) => p.Any(c => c is >= 'A' and <= 'Z');
        public static bool PwDigit(string p) => p.Any(c => c is >= '0' and <= '9');
        public static bool PwSymbol(string p) => p.Any(c => PasswordSymbols.Contains(c));
        public static bool PasswordOk(string p) => PwLength(p) && PwUpper(p) && PwDigit(p) && PwSymbol(p);

        // Checked by shape only: an '@' that is neither first nor last,
        // and no spaces.
        public static bool LooksLikeEmail(string s)
        {
            var t = s.Trim();
            var at = t.IndexOf('@');
            return at > 0 && at < t.Length - 1 && !t.Contains(' ');
        }

        // "Alex Example" → "Alex". First space-separated word, so extra
        // spaces don't leave an empty greeting.
        public static string FirstName(string? fullName)
            => (fullName ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
    }

    // Known generic messages fall back to the localised text for the case.
    internal static class AuthErrors
    {
        /// <summary>
        /// Matched exactly, so any change in wording or case lets a message through as specific.
        /// </summary>
        private static readonly string[] Generic =
        {
            "Something went wrong. Please try again.",
            "That couldn't be found.",
            "Your session has ended. Please sign in again.",
            "You don't have permission to do that.",
            "Re:Link Hub got an unexpected reply. Please try again.",
            "Sign-in failed. Please try again.",
        };

        /// <summary>
        /// Offline wins even when a message is present. Ok results also get the fallback.
        /// </summary>
        public static string For<T>(Core.Http.ApiResult<T> result, string fallbackKey) => result switch
        {
            Core.Http.ApiResult<T>.Error { Offline: true }                => Loc.T("auth-entry.error.offline"),
            Core.Http.ApiResult<T>.Error { Message: { } m } e when !string.IsNullOrWhiteSpace(m) && !Generic.Contains(m) => e.Message,
            _                                                             => Loc.T(fallbackKey),
        };
    }
}
