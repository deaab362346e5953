/*
 * Backs one consent form's detail view. Counts come from the form row until the detail request
 * finishes, then from the fetched recipient list. Loading calls the consent admin API, resolves
 * child names through a caller-supplied lookup, and sorts the recipients into `_all`. That sorted
 * list feeds the counts, the state and search filters that fill `Recipients`, and the CSV export.
 * Closing asks for confirmation, calls the API, rebuilds `Row` so its dependents refresh, and then
 * hands the updated form to the owner's callback.
 */
using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.Core.Ui;

namespace ZalvoVo.Desktop.Features.Consent.Admin;

/// <summary>One form's detail — the declaration, live counts, and the per-child recipient list — plus the "close
/// form" action.</summary>
public sealed partial class ConsentFormDetail : ObservableObject
{
    /// <summary>
    /// Awaited only after a successful close, after the success toast, with the form already marked
    /// closed.
    /// </summary>
    private readonly Func<ConsentForm, Task> _onClosed;

    /// <summary>
    /// Assigning a new row raises change notifications for the properties listed here, but the
    /// counts are not listed; `SetRecipients` raises those itself.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title), nameof(Body), nameof(IsClosed), nameof(IsOpen), nameof(SignatureText),
              nameof(MetaText), nameof(DeadlineText), nameof(HasDeadline), nameof(IsOverdue), nameof(FormId))]
    private ConsentFormRow _row;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _isClosing;
    [ObservableProperty] private bool _loaded;

    public ConsentFormDetail(ConsentFormRow row, Func<ConsentForm, Task> onClosed)
    {
        _onClosed = onClosed;
        _row = row;
    }

    /// <summary>Stable identity for the view's id-keyed repeaters.</summary>
    public string FormId => Row.Id;

    public string Title => Row.Title;
    public string Body => string.IsNullOrWhiteSpace(Row.Form.Body) ? Loc.T("consent-admin.detail.no_body") : Row.Form.Body.Trim();
    public bool IsClosed => Row.IsClosed;
    public bool IsOpen => !Row.IsClosed;
    public string SignatureText => Loc.T(Row.Form.RequiresSignature ? "consent-admin.detail.signature_required" : "consent-admin.detail.ack_only");
    public string? DeadlineText => Row.DeadlineText;
    public bool HasDeadline => DeadlineText != null;
    /// <summary>
    /// Reads `Waiting`, so once recipients load it follows the loaded list rather than the row's
    /// own count, and a form with nobody waiting is never overdue.
    /// </summary>
    public bool IsOverdue => IsOpen && Waiting > 0 && ConsentFormat.IsOverdue(Row.Form.Deadline);

    /// <summary>The subtitle under the title — when it went out, and by whom.</summary>
    public string MetaText => string.Join("  ·  ", new[] { Row.SentText, Row.BrandName }.Where(s => !string.IsNullOrWhiteSpace(s)));

    // Counts — from the row until the detail arrives, then from the loaded recipients.
    public int Total => Loaded ? _all.Count : Row.Total;
    /// <summary>
    /// Once `Loaded` is set, every count is recomputed from `_all`; with three recipients and one
    /// signed, `Signed` is 1 whatever the row reported.
    /// </summary>
    public int Signed => Loaded ? _all.Count(r => r.IsSigned) : Row.Signed;
    public int Declined => Loaded ? _all.Count(r => r.IsDeclined) : Row.Declined;
    public int Waiting => Loaded ? _all.Count(r => r.IsWaiting) : Row.Waiting;

    public string SignedLabel => Loc.T(Row.Form.RequiresSignature ? "consent-admin.stat.signed" : "consent-admin.stat.agreed");
    /// <summary>
    /// For example, 18 signed plus 2 declined out of 24 gives 83.33, which `Math.Round` shows as
    /// "83%". The zero-total guard avoids dividing by zero.
    /// </summary>
    public string AnsweredPercent => Total == 0 ? "0%" : $"{Math.Round(100.0 * (Signed + Declined) / Total)}%";
    public string AnsweredCaption => Loc.T("consent-admin.stat.answered_caption", Signed + Declined, Total);

    // ── Filters ──

    [ObservableProperty]
    private RecipientFilter _filter;

    [RelayCommand]
    private void SetFilter(string key)
    {
        // A key that does not parse, such as a misspelled chip name, resets the filter to All
        // instead of throwing.
        Filter = Enum.TryParse<RecipientFilter>(key, ignoreCase: true, out var f) ? f : RecipientFilter.All;
    }

    public bool FilterAll => Filter == RecipientFilter.All;
    public bool FilterWaiting => Filter == RecipientFilter.Waiting;
    public bool FilterSigned => Filter == RecipientFilter.Signed;
    public bool FilterDeclined => Filter == RecipientFilter.Declined;

    /// <summary>Chip labels carry their counts — "All : 24" / "Signed : 18" — so the group totals at a glance.</summary>
    public string FilterAllText => Loc.T("consent-admin.detail.filter_all", Total);
    public string FilterWaitingText => Loc.T("consent-admin.detail.filter_waiting", Waiting);
    public string FilterSignedText => Loc.T(Row.Form.RequiresSignature ? "consent-admin.detail.filter_signed" : "consent-admin.detail.filter_agreed", Signed);
    public string FilterDeclinedText => Loc.T("consent-admin.detail.filter_declined", Declined);

    /// <summary>The recipients that pass the state + search filters.</summary>
    public ObservableCollection<ConsentRecipientRow> Recipients { get; } = new();

    /// <summary>
    /// Replaced wholesale by `SetRecipients` and never edited in place; `Recipients` is always
    /// rebuilt from it.
    /// </summary>
    private List<ConsentRecipientRow> _all = new();

    [ObservableProperty]
    private string _search = "";

    public bool HasRecipients => _all.Count > 0;
    /// <summary>No recipients at all — as distinct from "these filters match nobody".</summary>
    public bool ShowNoRecipients => Loaded && _all.Count == 0;
    /// <summary>
    /// Depends on the filtered list, so `ApplyFilter` raises its change notification after every
    /// rebuild.
    /// </summary>
    public bool ShowNoMatches => Loaded && _all.Count > 0 && Recipients.Count == 0;

    /// <summary>
    /// A filter change also flips the four chip flags; a search change leaves them untouched, so it
    /// only re-filters.
    /// </summary>
    partial void OnFilterChanged(RecipientFilter value) { ApplyFilter(); NotifyFilterFlags(); }
    partial void OnSearchChanged(string value) => ApplyFilter();

    /// <summary>
    /// `MinValue` means "never loaded", which makes `IsStale` true until a load succeeds.
    /// </summary>
    private DateTime _loadedAt = DateTime.MinValue;
    private Task? _inFlight;

    /// <summary>True when the cached recipients are old enough to be worth re-fetching.</summary>
    public bool IsStale => (_inFlight == null || _inFlight.IsCompleted) && DateTime.UtcNow - _loadedAt > TimeSpan.FromSeconds(30);

    /// <summary>
    /// While a load is still running, callers get the same task back, so repeated opens share one
    /// request instead of starting another.
    /// </summary>
    public Task LoadAsync(Func<IReadOnlyCollection<string>, Task<IReadOnlyDictionary<string, string>>> childNames)
        => _inFlight is { IsCompleted: false } ? _inFlight : _inFlight = LoadCoreAsync(childNames);

    private async Task LoadCoreAsync(Func<IReadOnlyCollection<string>, Task<IReadOnlyDictionary<string, string>>> childNames)
    {
        // Stamped at the start of the load; the failure paths below reset it to `MinValue` so that
        // a failed load counts as stale.
        _loadedAt = DateTime.UtcNow;
        // The spinner appears only on the first load; a refresh keeps the previous list on screen
        // until new rows arrive.
        IsLoading = !Loaded;
        Error = null;
        try
        {
            var result = await ConsentAdminApi.DetailAsync(FormId);
            switch (result)
            {
                case ApiResult<ConsentDetailResponse>.Ok ok:
                    {
                        // If the response has no form, the current one is reused. Missing counts
                        // are also copied over from the row so the card's figures stay filled.
                        var form = ok.Value.Form ?? Row.Form;
                        // Child ids are de-duplicated and blanks are dropped. The name lookup is
                        // skipped entirely when no recipient has a child.
                        var ids = ok.Value.Recipients.Select(x => x.ChildId).Where(id => !string.IsNullOrEmpty(id))
                            .Select(id => id!).Distinct().ToList();
                        var names = ids.Count == 0 ? new Dictionary<string, string>() : await childNames(ids);

                        form.Counts ??= Row.Form.Counts;
                        Row = new ConsentFormRow(form, Row.BrandName);
                        // A recipient with no child id, or an id the lookup did not return, gets a
                        // null child name.
                        SetRecipients(ok.Value.Recipients.Select(x =>
                            new ConsentRecipientRow(x, x.ChildId != null && names.TryGetValue(x.ChildId, out var n) ? n : null, form.RequiresSignature)));
                        break;
                    }
                default:
                    // The previously loaded recipients stay in place, so a failed refresh shows an
                    // error next to the old list.
                    Error = result.ErrorMessage;
                    _loadedAt = DateTime.MinValue;      // a failed load isn't cached — coming back retries
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Error("consent.detail failed", ex);
            Error = Loc.T("common.load_failed");
            _loadedAt = DateTime.MinValue;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Load / replace the recipient rows, then re-derive the counts and the filtered list.</summary>
    public void SetRecipients(IEnumerable<ConsentRecipientRow> rows)
    {
        // Rows are ordered by state, then by name ignoring case in the current culture; export and
        // the filtered view both keep this order.
        _all = rows.OrderBy(r => r.StateOrder).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        // Set before filtering and notifying so that the counts and the empty-state flags read
        // from `_all`.
        Loaded = true;
        ApplyFilter();
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(Signed));
        OnPropertyChanged(nameof(Declined));
        OnPropertyChanged(nameof(Waiting));
        OnPropertyChanged(nameof(AnsweredPercent));
        OnPropertyChanged(nameof(AnsweredCaption));
        OnPropertyChanged(nameof(IsOverdue));
        OnPropertyChanged(nameof(HasRecipients));
        OnPropertyChanged(nameof(SignedLabel));
        OnPropertyChanged(nameof(FilterAllText));
        OnPropertyChanged(nameof(FilterWaitingText));
        OnPropertyChanged(nameof(FilterSignedText));
        OnPropertyChanged(nameof(FilterDeclinedText));
        OnPropertyChanged(nameof(ShowNoRecipients));
    }

    private void ApplyFilter()
    {
        // The search text is trimmed; an empty query filters by state only.
        var query = Search.Trim();
        Recipients.Clear();
        foreach (var r in _all)
        {
            if (Filter == RecipientFilter.Waiting && !r.IsWaiting) continue;
            if (Filter == RecipientFilter.Signed && !r.IsSigned) continue;
            if (Filter == RecipientFilter.Declined && !r.IsDeclined) continue;
            // A recipient matches if the query appears anywhere in its own name or its child's
            // name, ignoring case.
            if (query.Length > 0 && !r.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                && !(r.ChildName?.Contains(query, StringComparison.CurrentCultureIgnoreCase) ?? false)) continue;
            Recipients.Add(r);
        }
        OnPropertyChanged(nameof(ShowNoMatches));
    }

    private void NotifyFilterFlags()
    {
        OnPropertyChanged(nameof(FilterAll));
        OnPropertyChanged(nameof(FilterWaiting));
        OnPropertyChanged(nameof(FilterSigned));
        OnPropertyChanged(nameof(FilterDeclined));
    }

    // ── Close ──

    [RelayCommand]
    private async Task Close()
    {
        // Prevents a second close while one is running or after the form is already closed.
        if (IsClosed || IsClosing) return;

        // When recipients are still waiting, the confirmation text uses the pluralised message
        // built from that count.
        var body = Waiting > 0 ? ConsentFormat.Plural("consent-admin.close.body_waiting", Waiting, Waiting) : Loc.T("consent-admin.close.body");
        if (!await Dialogs.ConfirmAsync(Loc.T("consent-admin.close.title", Title), body,
                Loc.T("consent-admin.close.confirm"), Loc.T("consent-admin.close.keep")))
            return;

        IsClosing = true;
        try
        {
            var result = await ConsentAdminApi.CloseAsync(FormId);
            // On failure, a 5xx status or a blank message shows the generic failure text, and a
            // 403 is shown as a warning rather than an error.
            if (result is ApiResult<Core.Brokers.OkResponse>.Ok)
            {
                // The status is changed on the form object, then wrapped in a fresh row so that
                // `IsClosed`, `IsOpen` and the other listed properties are re-raised.
                Row.Form.Status = "closed";
                Row = new ConsentFormRow(Row.Form, Row.BrandName);
                Toast.Show(Loc.T("consent-admin.close.done"), ToastKind.Success);
                await _onClosed(Row.Form);
            }
            else if (result is ApiResult<Core.Brokers.OkResponse>.Error err)
                Toast.Show(err.Status >= 500 || string.IsNullOrWhiteSpace(err.Message) ? Loc.T("consent-admin.close.failed") : err.Message, err.Status == 403 ? ToastKind.Warning : ToastKind.Error);
        }
        finally
        {
            // Cleared even if the API call or the callback throws, so the button re-enables.
            IsClosing = false;
        }
    }

    // ── Export ──

    [RelayCommand]
    private async Task Export()
    {
        // Export always writes every loaded recipient regardless of the active filter, and does
        // nothing before any have loaded.
        if (_all.Count == 0) return;

        var sb = new StringBuilder();
        sb.AppendLine(string.Join(',', new[]
        {
            Loc.T("consent-admin.csv.name"), Loc.T("consent-admin.csv.child"), Loc.T("consent-admin.csv.status"),
            Loc.T("consent-admin.csv.answered"), Loc.T("consent-admin.csv.signature"), Loc.T("consent-admin.csv.reason"),
        }.Select(Csv)));

        // Answer times are converted to local time; fields missing on a recipient become empty
        // cells.
        foreach (var r in _all)
            sb.AppendLine(string.Join(',', new[]
            {
                r.Name, r.ChildName ?? "", r.StatusText,
                r.AnsweredAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "",
                r.Recipient.SignatureName ?? "", r.Recipient.DeclineReason ?? "",
            }.Select(Csv)));

        // Characters not allowed in file names become '-', and the result is cut to 60 characters,
        // trimming again after the cut.
        var safeTitle = new string(Title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray()).Trim();
        if (safeTitle.Length > 60) safeTitle = safeTitle[..60].Trim();
        var suggested = Loc.T("consent-admin.csv.filename", safeTitle, DateTime.Now.ToString("yyyy-MM-dd"));

        try
        {
            var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(sb.ToString())).ToArray(); // BOM → Excel reads the accents
            // A null result from the save dialog is treated as cancelled, so no toast is shown.
            if (await Files.SaveAsync(suggested, bytes, Loc.T("consent-admin.csv.type"), "*.csv") != null)
                Toast.Show(Loc.T("consent-admin.csv.saved"), ToastKind.Success);
        }
        catch (Exception ex)
        {
            Log.Error("consent export failed", ex);
            Toast.Show(Loc.T("consent-admin.csv.failed"), ToastKind.Error);
        }
    }

    /// <summary>
    /// Prefixes an apostrophe to values starting with a character that spreadsheets read as a
    /// formula, so "=SUM(A1)" becomes "'=SUM(A1)". It then quotes any value containing a comma,
    /// quote or line break and doubles inner quotes, so `a,"b"` becomes `"a,""b"""`.
    /// </summary>
    private static string Csv(string value)
    {
        var s = value ?? "";
        if (s.Length > 0 && s[0] is '=' or '+' or '-' or '@' or '\t' or '\r') s = "'" + s;
        return s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
    }
}
