/*
 * Lists the school's sign-in domains from SignInDomainsApi, falls back to a cached copy when the
 * list call fails, and lets admin or support users add and remove domains. LoadAsync and
 * ReloadQuietlyAsync both pass the server's list through Show. Show rebuilds the Domains
 * collection in ordinal order, flags the row that matches _ownDomain, and updates Count and
 * IsEmpty. After a successful add or remove, the list is rebuilt from a fresh server answer rather
 * than edited locally. _ownDomain must be set before Show runs, because each row reads it when
 * built.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Admin.SignInDomains;

/// <summary>
/// Self-serve management of the school's sign-in domains: list, add and
/// remove. Removal asks for confirmation first and warns when the domain is
/// the caller's own or the last one left.
/// </summary>
[NavFeature(
    "admin-signin-domains",
    TitleKey = "admin-signin-domains.nav",
    Icon = "Domain",
    Section = NavSection.Admin,
    Order = 90,
    Roles = new[] { "admin", "support" },
    Hidden = true)]
public sealed partial class SignInDomainsViewModel : PageViewModel
{
    // Key under which the last good list is saved and read back; LoadAsync and ReloadQuietlyAsync
    // both use it.
    private const string CacheKey = "admin-signin-domains.list";

    /// <summary>The calling user's own email domain, looked up on load.
    /// Drives the "your own domain" advisory; nothing more.</summary>
    private string? _ownDomain;

    public SignInDomainsViewModel()
    {
    }

    protected override string TitleKey => "admin-signin-domains.title";

    public override string Subtitle => Loc.T("admin-signin-domains.subtitle");

    /// <summary>Page-level gate; the nav entry is also hidden.</summary>
    public bool CanManage => DesignMode || Auth.HasAny("admin", "support");

    public bool NoAccess => !CanManage;

    public ObservableCollection<DomainRow> Domains { get; } = new();

    // Each change re-evaluates the preview and re-queries AddCommand's CanExecute, so the Add
    // button enables as soon as non-blank text appears.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Preview)),
     NotifyPropertyChangedFor(nameof(HasPreview)),
     NotifyCanExecuteChangedFor(nameof(AddCommand))]
    private string _newDomain = "";

    [ObservableProperty] private string? _addError;

    /// <summary>Non-null while showing data from the offline cache.</summary>
    [ObservableProperty] private string? _staleNote;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddCommand))]
    private bool _isAdding;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CountText))]
    private int _count;

    public string CountText =>
        Count == 1 ? Loc.T("admin-signin-domains.count_one")
                   : Loc.T("admin-signin-domains.count", Count);

    /// <summary>The value that would be added, once it's a plausible domain.
    /// Null while there's nothing valid to preview.</summary>
    public string? Preview
    {
        get
        {
            // Normalise runs first so the preview shows the same form that Add would send.
            var d = DomainRules.Normalise(NewDomain);
            return DomainRules.LooksValid(d)
                ? Loc.T("admin-signin-domains.add.preview", d)
                : null;
        }
    }

    public bool HasPreview => Preview is not null;

    protected override async Task LoadAsync()
    {
        // Set before the access check and before Show, because Show compares each row against it
        // to mark IsYours.
        _ownDomain = DomainRules.DomainOf(Auth.Profile?.Email);
        if (!CanManage)
        {
            IsEmpty = false;     // the no-access note covers it
            return;
        }

        var result = await SignInDomainsApi.ListAsync();
        switch (result)
        {
            case ApiResult<List<string>>.Ok ok:
                StaleNote = null;
                Show(ok.Value);
                Cache.Save(CacheKey, ok.Value);
                break;

            default:
                if (Cache.TryLoad<List<string>>(CacheKey) is { } cached)
                {
                    Show(cached);
                    // When it was saved, not "now".
                    StaleNote = Cache.SavedAt(CacheKey) is { } saved
                        ? Loc.T("admin-signin-domains.stale", Formats.DateAndTime(saved))
                        : Loc.T("admin-signin-domains.stale_unknown");
                    // While cached data is shown, an offline error stays silent because the stale
                    // note already explains it, but any other error is still surfaced alongside
                    // the cached rows.
                    if (result.ErrorMessage is not null && result is not ApiResult<List<string>>.Error { Offline: true })
                        ErrorMessage = result.ErrorMessage;
                }
                else
                {
                    // With no cache to fall back on, the API's message is shown, or a generic load
                    // failure if it gave none.
                    ErrorMessage = result.ErrorMessage ?? Loc.T("common.load_failed");
                }
                break;
        }
    }

    private void Show(IEnumerable<string> domains)
    {
        Domains.Clear();
        // Ordinal sorting gives a culture-independent order, while the own-domain match ignores
        // case, so "Ashgrove-School.example" still matches "ashgrove-school.example".
        foreach (var domain in domains.OrderBy(x => x, System.StringComparer.Ordinal))
            Domains.Add(new DomainRow(domain, _ownDomain is not null
                && string.Equals(domain, _ownDomain, System.StringComparison.OrdinalIgnoreCase)));
        Count = Domains.Count;
        IsEmpty = Domains.Count == 0;
    }

    // This only checks for blank input; full validation happens in Add, so the user gets a
    // specific error rather than a disabled button.
    private bool CanAdd() => !IsAdding && !string.IsNullOrWhiteSpace(NewDomain);

    [RelayCommand(CanExecute = nameof(CanAdd))]
    private async Task Add()
    {
        var domain = DomainRules.Normalise(NewDomain);

        if (!DomainRules.LooksValid(domain))
        {
            AddError = Loc.T("admin-signin-domains.add.invalid");
            return;
        }
        if (DomainRules.IsPublicProvider(domain))
        {
            AddError = Loc.T("admin-signin-domains.add.public", domain);
            return;
        }
        // Exact, case-sensitive match against the rows currently shown, so it only catches a
        // domain whose normalised form equals the listed text.
        if (Domains.Any(d => d.Domain == domain))
        {
            AddError = Loc.T("admin-signin-domains.add.duplicate", domain);
            return;
        }
        // In design mode the checks above still run and set AddError, but nothing is sent.
        if (DesignMode) return;

        // IsAdding disables AddCommand for the duration of the call, which blocks a second submit;
        // finally resets it even if the call throws.
        IsAdding = true;
        AddError = null;
        try
        {
            if (await SignInDomainsApi.AddAsync(domain) is ApiResult<DomainsEnvelope>.Error err)
            {
                AddError = err.Message;
                return;
            }
            // Clearing NewDomain also clears AddError through OnNewDomainChanged.
            NewDomain = "";
            Toast.Show(Loc.T("admin-signin-domains.add.done", domain), ToastKind.Success);
            await ReloadQuietlyAsync();
        }
        finally
        {
            IsAdding = false;
        }
    }

    [RelayCommand]
    private async Task Remove(DomainRow? row)
    {
        // IsBusy stops a second remove of the same row while its delete is still pending.
        if (row is null || row.IsBusy) return;

        var body = Loc.T("admin-signin-domains.remove.body", row.Domain);
        if (row.IsYours) body += "\n\n" + Loc.T("admin-signin-domains.remove.body_yours", row.Domain);
        // A count of 1 means the row being removed is the only domain left.
        if (Domains.Count == 1) body += "\n\n" + Loc.T("admin-signin-domains.remove.body_last");

        if (!await Dialogs.ConfirmAsync(
                Loc.T("admin-signin-domains.remove.title", row.Domain),
                body,
                Loc.T("admin-signin-domains.remove.confirm"),
                destructive: true))
            return;
        if (DesignMode) return;

        row.IsBusy = true;
        try
        {
            // On failure an alert is shown instead of a toast, and the list is left as it was.
            if (await SignInDomainsApi.DeleteAsync(row.Domain) is ApiResult<DomainsEnvelope>.Error err)
            {
                await Dialogs.AlertAsync(Loc.T("admin-signin-domains.remove.failed"), err.Message);
                return;
            }
            Toast.Show(Loc.T("admin-signin-domains.remove.done", row.Domain), ToastKind.Success);
            await ReloadQuietlyAsync();
        }
        finally
        {
            // Reset even when the call throws; after a successful reload Show has already replaced
            // this row object, so the reset mainly matters on the failure path.
            row.IsBusy = false;
        }
    }

    /// <summary>Refresh after a change, without the full Loading blank.</summary>
    private async Task ReloadQuietlyAsync()
    {
        // Unlike LoadAsync, there is no cache fallback here: on failure the current rows stay and
        // only ErrorMessage changes.
        var result = await SignInDomainsApi.ListAsync();
        if (result is ApiResult<List<string>>.Ok ok)
        {
            StaleNote = null;
            ErrorMessage = null;
            Show(ok.Value);
            Cache.Save(CacheKey, ok.Value);
        }
        else
        {
            ErrorMessage = result.ErrorMessage;
        }
    }

    [RelayCommand]
    private void ClearNew()
    {
        NewDomain = "";
        AddError = null;
    }

    // Any edit to the input dismisses the previous add error.
    partial void OnNewDomainChanged(string value) => AddError = null;

    /// <summary>Design preview: the user's own domain, a second domain of the
    /// same school, and two other domains.</summary>
    public override void ApplyDesignData()
    {
        // Set before Show so the first row is marked as the user's own domain.
        _ownDomain = "ashgrove-school.example";
        Show(new[]
        {
            "ashgrove-school.example",
            "staff.ashgrove-school.example",
            "riverside-learning.example",
            "northside-therapy.example",
        });
        NewDomain = "hillcrest-school.example";
    }
}
