using System;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Auth;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Platform;
using ZalvoVo.Desktop.Features.Auth;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.Setup.Engine;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Setup.Steps.Identity;

/// <summary>
/// "You're in the right place." Proves the signed-in account,
/// brand and site resolved, offers a sign-out recovery for unrecognised accounts and
/// contact-support for a site that will not resolve.
/// Continuing records the confirmed setting for later steps.
/// </summary>
[SetupStep("identity.confirm-setting", Phase = SetupPhase.Identity, Order = 60, Rerunnable = true)]
public sealed partial class ConfirmSettingStepViewModel : ViewModelBase, ISetupStep, ISetupStepPresentation,
    Avalonia.Utilities.IWeakEventSubscriber<System.ComponentModel.PropertyChangedEventArgs>
{
    /// <summary>
    /// The confirmed brand/site/user triple, exposed to later phases. Saved to the
    /// cache so later steps still know what the human confirmed.
    /// </summary>
    public const string ConfirmedCacheKey = "setup-identity.confirmed-setting";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoading), nameof(IsReady), nameof(IsIncomplete),
        nameof(IsOffline), nameof(IsSignedOut), nameof(HasIdentity), nameof(CanContinue))]
    private ConfirmSettingMode _mode;

    [ObservableProperty] private AccountSummaryViewModel? _account;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBrand))]
    private BrandBadge? _brand;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSite))]
    private SiteBadge? _site;

    [ObservableProperty] private SignInViewModel? _signIn;

    [ObservableProperty] private bool _showWrongHelp;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanContinue))]
    [NotifyCanExecuteChangedFor(nameof(TryAgainCommand), nameof(UseDifferentAccountCommand))]
    private bool _isBusy;

    private bool _designMode;
    private bool _subscribed;
    private string? _brandKey; // identity of the last-applied brand, to not re-decode its logo on every event

    /// <summary>
    /// No rail or eyebrow head: the step draws its own stacked badge-and-heading
    /// header.
    /// </summary>
    public bool ShowsOwnHeader => true;

    public bool IsLoading => Mode == ConfirmSettingMode.Loading;
    public bool IsReady => Mode == ConfirmSettingMode.Ready;
    public bool IsIncomplete => Mode == ConfirmSettingMode.Incomplete;
    public bool IsOffline => Mode == ConfirmSettingMode.Offline;
    public bool IsSignedOut => Mode == ConfirmSettingMode.SignedOut;

    /// <summary>True while the verified account's brand and site panel is on screen.</summary>
    public bool HasIdentity => Mode is ConfirmSettingMode.Ready or ConfirmSettingMode.Incomplete;

    /// <summary>The design's "Part of" block renders only once a brand has resolved.</summary>
    public bool HasBrand => Brand is not null;

    /// <summary>The "Your site" block renders only once a site has resolved.</summary>
    public bool HasSite => Site is not null;

    public string TitleKey => "setup-identity.confirm.rail";

    /// <summary>There is nothing here to skip.</summary>
    public bool IsSkippable => false;

    /// <summary>
    /// Continue is the only action the Ready state has: no skip, no back.
    /// </summary>
    public bool CanContinue =>
        Mode == ConfirmSettingMode.Ready && !IsBusy && (_designMode || Svc.Auth.State == AuthState.SignedIn);

    public bool ShouldShow() => true;

    public Task OnEnterAsync()
    {
        // Design data is applied only once, so a variant already chosen through ApplyDesignData is
        // not overwritten when the step is entered.
        if (PageViewModel.DesignMode)
        {
            if (!_designMode)
            {
                ApplyDesignData();
            }

            return Task.CompletedTask;
        }

        Subscribe();
        ShowWrongHelp = false;
        Sync();

        // Already signed in (restored earlier this session) needs nothing more; an
        // unresolved state waits for the app-level first restore, anything else reloads.
        if (Svc.Auth.State != AuthState.SignedIn || Svc.Auth.Profile is null)
        {
            // The discarded task never faults, because RunAsync catches everything. Unknown joins
            // the shared first restore instead of starting its own, and other states reload.
            _ = RunAsync(Svc.Auth.State == AuthState.RestoringSession ? IdentityFlow.EnsureRestoredAsync : IdentityFlow.ReloadAsync);
        }

        return Task.CompletedTask;
    }

    public Task<bool> OnLeavingAsync()
    {
        if (!CanContinue)
        {
            return Task.FromResult(false);
        }

        // In design mode there is no real identity to save, so leaving only passes the CanContinue
        // check.
        if (!_designMode)
        {
            var auth = Svc.Auth;
            Svc.Cache.Save(ConfirmedCacheKey, new ConfirmedSetting
            {
                UserId = auth.UserId,
                BrandId = auth.Brand?.Id,
                BrandSlug = auth.Brand?.Slug,
                LocationId = auth.Location?.Id,
                ConfirmedAt = DateTimeOffset.UtcNow
            });
        }

        return Task.FromResult(true);
    }

    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task TryAgain() => RunAsync(IdentityFlow.ReloadAsync);

    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task UseDifferentAccount() => RunAsync(IdentityFlow.SignOutAsync);

    [RelayCommand]
    private void ContactSupport()
    {
        if (!_designMode)
        {
            IdentityFlow.EmailSupport();
        }
    }

    [RelayCommand]
    private void ToggleWrongHelp() => ShowWrongHelp = !ShowWrongHelp;

    private bool CanAct() => !IsBusy;

    private async Task RunAsync(Func<Task> work)
    {
        // Setting busy first disables both retry and switch-account until the work finishes, so a
        // second click cannot start overlapping work.
        IsBusy = true;

        // An offline→retry re-enters Loading; everything else keeps its state.
        if (Mode == ConfirmSettingMode.Offline)
        {
            Mode = ConfirmSettingMode.Loading;
        }

        try
        {
            await work();
        }
        catch (Exception ex) // the service contains its own calls; this guards the binding
        {
            Log.Error("setup confirm-setting step action failed", ex);
        }
        finally
        {
            IsBusy = false;
            // A reload that returns the same identity raises no state change, so Sync is still run
            // once the busy flag clears.
            Sync(); // the state change, when there is one, arrives as PropertyChanged too
        }
    }

    /// <summary>
    /// Hooks the shared <c>AuthService</c> through a weak, thread-safe handler.
    /// </summary>
    private void Subscribe()
    {
        if (_subscribed)
        {
            return;
        }

        // The flag prevents a second subscription on re-entry. The weak subscription lets the
        // shared service not hold this step alive.
        _subscribed = true;
        Avalonia.Utilities.WeakEvents.ThreadSafePropertyChanged.Subscribe(Svc.Auth, this);
    }

    void Avalonia.Utilities.IWeakEventSubscriber<System.ComponentModel.PropertyChangedEventArgs>.OnEvent(
        object? sender, Avalonia.Utilities.WeakEvent ev, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null property name means every property changed, so it forces a full sync as well.
        if (e.PropertyName is nameof(AuthService.State) or nameof(AuthService.Profile)
            or nameof(AuthService.Brand) or nameof(AuthService.Location) or nameof(AuthService.Roles)
            or null)
        {
            Sync();
        }
    }

    /// <summary>
    /// Reflects the shared identity into the step's state. Mode follows the auth state:
    /// SignedOut → SignedOut, Offline → Offline, otherwise (still Unknown) → Loading,
    /// and once verified → Ready or Incomplete by whether both brand and site resolved.
    /// Idempotent — safe to call off any notification.
    /// </summary>
    private void Sync()
    {
        if (_designMode)
        {
            return;
        }

        var auth = Svc.Auth;
        switch (auth.State)
        {
            case AuthState.SignedIn when auth.Profile is not null:
                // Leaving SignedOut drops the sign-in embed, so the next sign-out builds a clean
                // one.
                if (Mode == ConfirmSettingMode.SignedOut)
                {
                    SignIn = null;
                }

                Account = AccountSummaryViewModel.From(auth);

                // Rebuilding the badge re-decodes the brand's logo, so swap it only when
                // the brand itself changed.
                var brandKey = auth.Brand is { } b ? $"{b.Id}|{b.Name}|{b.BackgroundColour}|{b.LogoUrl}" : null;
                if (brandKey != _brandKey)
                {
                    Brand = auth.Brand is { } brandModel ? BrandBadge.From(brandModel) : null;
                    _brandKey = brandKey;
                }

                Site = auth.Location is { } loc ? SiteBadge.From(loc) : null;

                // Continue needs both a brand and a site. Either one missing leaves the panel in
                // Incomplete, which cannot continue.
                Mode = auth.Brand is not null && auth.Location is not null
                    ? ConfirmSettingMode.Ready
                    : ConfirmSettingMode.Incomplete;
                break;

            case AuthState.SignedOut:
                // While still signed out, the existing embed is kept so repeated notifications do
                // not reset what the user typed. A fresh one is built only when entering
                // SignedOut.
                if (SignIn is null || Mode != ConfirmSettingMode.SignedOut)
                {
                    SignIn = NewSignIn();
                }

                Account = null;
                Brand = null;
                Site = null;
                _brandKey = null;
                ShowWrongHelp = false;
                Mode = ConfirmSettingMode.SignedOut;
                break;

            case AuthState.Offline:
                Mode = ConfirmSettingMode.Offline;
                break;

            default: // Unknown — the app-level first restore has not reported yet
                Mode = ConfirmSettingMode.Loading;
                break;
        }

        // CanContinue also reads Svc.Auth.State, which this view model does not observe as a
        // property, so it is raised on every pass even when Mode did not change.
        OnPropertyChanged(nameof(CanContinue));
    }

    /// <summary>The embed the SignedOut state renders; rebuilt after each sign-out.</summary>
    private SignInViewModel NewSignIn()
    {
        var vm = new SignInViewModel { Email = "" };
        // A sign-in completed inside the embed is reflected here straight away, without waiting
        // for a service notification.
        vm.SignedIn += Sync;
        return vm;
    }

    /// <summary>
    /// Seeds a static, honest state for the design's review surface: <c>ready</c> |
    /// <c>no-brand</c> | <c>no-site</c> | <c>loading</c> | <c>offline</c> | <c>signed-out</c> | <c>wrong</c>.
    /// </summary>
    public void ApplyDesignData(string variant = "ready")
    {
        // This is set first, so Sync and OnLeavingAsync ignore the live session from here on, and
        // nothing is saved.
        _designMode = true;

        Account = new AccountSummaryViewModel(
            "Ava Thompson", "AT", "ava.thompson@example.org", "Room Leader", ["staff"]);
        Brand = variant == "no-brand" ? null : new BrandBadge("Eltador Education Group", null, null);
        Site = variant == "no-site" ? null : new SiteBadge("Orchard Lane Nursery", "12 Orchard Lane");
        SignIn = variant == "signed-out" ? new SignInViewModel { Email = "" } : null;
        // The "wrong" variant stays Ready, with the wrong-account help already open.
        ShowWrongHelp = variant == "wrong";
        Mode = variant switch
        {
            "no-site" or "no-brand" => ConfirmSettingMode.Incomplete,
            "loading" => ConfirmSettingMode.Loading,
            "offline" => ConfirmSettingMode.Offline,
            "signed-out" => ConfirmSettingMode.SignedOut,
            _ => ConfirmSettingMode.Ready,
        };
        OnPropertyChanged(nameof(CanContinue));
    }
}

/// <summary>The confirmed brand/site/user triple handed to later phases.</summary>
public sealed class ConfirmedSetting
{
    public string? UserId { get; set; }
    public string? BrandId { get; set; }
    public string? BrandSlug { get; set; }
    public string? LocationId { get; set; }
    public DateTimeOffset ConfirmedAt { get; set; }
}

/// <summary>
/// Shared identity actions for the connect-the-account steps (<c>sign-in</c> and
/// <c>confirm-setting</c>): load /me/*, change account, and the "contact the office"
/// escape hatch. One place owns the one restore AuthService is allowed so
/// two steps rendered together cannot start it twice.
/// </summary>
internal static class IdentityFlow
{
    private static Task? _restore;

    /// <summary>
    /// Resolves the first silent restore without ever entering it twice: if one is already
    /// in flight — the shell's init, or a sibling step on screen together — the caller
    /// waits on that same task instead of starting another.
    /// </summary>
    public static Task EnsureRestoredAsync() =>
        Svc.Auth.State == AuthState.RestoringSession ? RestoreAsync() : Task.CompletedTask;

    /// <summary>
    /// Loads the signed-in account's identity again. Signed out does nothing; any other
    /// unresolved state runs the shared restore instead.
    /// </summary>
    public static Task ReloadAsync()
    {
        switch (Svc.Auth.State)
        {
            // Signed out has nothing to reload, because the sign-in embed takes over from here.
            case AuthState.SignedOut: return Task.CompletedTask;
            case AuthState.SignedIn: return Svc.Auth.LoadIdentityAsync(true);
            default: return RestoreAsync();
        }
    }

    /// <summary>
    /// Runs the first silent restore once, whichever step asks first. A restore still in
    /// flight is shared; a finished one is not. A throw still releases it, so the offline
    /// path stays retryable.
    /// </summary>
    private static Task RestoreAsync()
    {
        // A restore still running is handed back to every caller, so two steps on screen together
        // share one. A completed task, whether it succeeded or threw, is replaced by a fresh
        // restore, so a retry after going offline really runs again.
        return _restore is { IsCompleted: false } ? _restore : _restore = Svc.Auth.RestoreAsync();
    }

    /// <summary>Signs out and clears the session + identity.</summary>
    public static Task SignOutAsync() => Svc.Auth.SignOutAsync();

    /// <summary>
    /// Opens the support email with the design's prefilled brand/site/email block.
    /// A plain mailto — support is an address, not a bundled login.
    /// </summary>
    public static void EmailSupport()
    {
        var auth = Svc.Auth;
        var address = Loc.T("setup-identity.support.address");
        var subject = Loc.T("setup-identity.support.subject");
        var body = Loc.T("setup-identity.support.body",
            auth.Profile?.Email ?? "-",
            auth.UserId ?? "-",
            auth.Brand?.Id ?? auth.Profile?.BrandId ?? Loc.T("setup-identity.support.none"),
            auth.Location?.Id ?? auth.Profile?.LocationId ?? Loc.T("setup-identity.support.none"));

        // Subject and body are percent-encoded so that spaces, line breaks and "&" survive inside
        // the mailto query.
        Browser.Open($"mailto:{address}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}");
    }

    /// <summary>Localised label for a backend role slug (one definition, no futile per-VM wrapper).</summary>
    public static string RoleLabel(string role)
    {
        // A lookup that comes back equal to its key is treated as having no resource.
        var key = "role." + role;
        var label = Loc.T(key);
        if (label != key)
        {
            return label; // resource values (en-AU) → "Owner", "Room Leader", …
        }

        // An unknown slug degrades readably instead of leaking the raw wire form.
        return string.IsNullOrEmpty(role)
            ? role
            : char.ToUpperInvariant(role[0]) + role[1..].Replace('_', ' ');
    }
}

/// <summary>
/// A brand mark: the brand's logo when it has one, otherwise its initial on the
/// brand colour.
/// </summary>
public sealed partial class BrandBadge : ObservableObject
{
    /// <param name="backgroundColour">Legacy <c>#RRGGBB</c>; unreadable falls back to Teal.</param>
    public BrandBadge(string? name, string? backgroundColour, string? logoUrl)
    {
        Name = name;
        // Leading spaces are skipped, so "  eltador" gives "B". A null or blank name gives "?".
        Initial = string.IsNullOrWhiteSpace(name) ? "?" : char.ToUpperInvariant(name.Trim()[0]).ToString();

        // The colour paints the fill; a light fill takes the canvas colour as ink,
        // a darker one the on-teal token.
        var colour = backgroundColour is not null && Color.TryParse(backgroundColour.Trim(), out var parsed)
            ? parsed
            : Token("TealColor");
        Swatch = new SolidColorBrush(colour);
        // For example, white scores 1.0 and takes the canvas ink. Mid grey #808080 scores about
        // 0.50 and takes the on-teal brush. The weights apply straight to the 0–255 channels, with
        // no gamma step.
        Ink = Luminance(colour) > 0.55 ? new SolidColorBrush(Token("CanvasColor")) : TokenBrush("OnTealBrush");

        if (!string.IsNullOrWhiteSpace(logoUrl))
        {
            _ = LoadLogoAsync(logoUrl!);
        }
    }

    public string? Name { get; }

    public string Initial { get; }

    public IBrush Swatch { get; }

    public IBrush Ink { get; }

    /// <summary>Badge for a confirmed hub brand; the brand name appears verbatim.</summary>
    public static BrandBadge From(HubBrand b) => new(b.Name, b.BackgroundColour, b.LogoUrl);

    /// <summary>
    /// The brand's logo, once loaded; null while loading or when there is none.
    /// <see cref="ShowInitial"/> stands the coloured block in meanwhile.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLogo), nameof(ShowInitial))]
    private Avalonia.Media.Imaging.Bitmap? _logo;

    private async Task LoadLogoAsync(string url)
    {
        if (await RemoteImages.LoadAsync(url) is { } bmp)
        {
            // The await may resume off the UI thread, so the bound property is set through the
            // dispatcher.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => Logo = bmp);
        }
    }

    /// <summary>A logo wins over the initial block; the block stays until one arrives.</summary>
    public bool HasLogo => Logo is not null;

    /// <summary>The coloured initial stands in while there is no logo.</summary>
    public bool ShowInitial => Logo is null;

    /// <summary>Approximate luminance (0–1) from a colour's channels.</summary>
    private static double Luminance(Color c) => (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;

    /// <summary>A theme token resolved as a colour, or the default colour when it is missing.</summary>
    private static Color Token(string key) =>
        Avalonia.Application.Current?.TryGetResource(key, Avalonia.Styling.ThemeVariant.Dark, out var v) == true && v is Color c
            ? c : default;

    /// <summary>A theme token resolved as its brush.</summary>
    private static IBrush TokenBrush(string key) =>
        Avalonia.Application.Current?.TryGetResource(key, Avalonia.Styling.ThemeVariant.Dark, out var v) == true && v is IBrush b
            ? b : Brushes.Transparent;
}

/// <summary>
/// The confirmed site as the design presents it: the room/site name, with its street
/// address on a second line whenever the address says more than the name. The short
/// name stands alone when there is no address.
/// </summary>
public sealed class SiteBadge
{
    public SiteBadge(string? name, string? address)
    {
        Name = name;
        Address = address;
    }

    /// <summary>Room or site name (<c>displayName</c>).</summary>
    public string? Name { get; }

    /// <summary>Street address, suppressed when it merely repeats <see cref="Name"/>.</summary>
    public string? Address { get; }

    /// <summary>True when there is an address line to show beneath the name.</summary>
    public bool HasAddress => !string.IsNullOrWhiteSpace(Address);

    public static SiteBadge From(HubLocation l)
    {
        // Missing parts interpolate as empty and are trimmed, so an absent number gives "Orchard
        // Lane" and both absent give "". An empty address then fails HasAddress.
        var street = $"{l.StreetNumber} {l.StreetName}".Trim();
        var name = l.DisplayName;
        return new SiteBadge(name,
            string.Equals(street, name, StringComparison.OrdinalIgnoreCase) ? null : street);
    }
}
