/*
 * Lists the consent forms sent to the signed-in account and lets the user answer them. LoadAsync
 * fetches consent.mine and passes the forms to SetForms, which sorts them, wraps each in a
 * MyFormItem and copies over any draft from the old item with the same recipient id. ApplyFilter
 * then fills the visible Forms by search text and restores the selection. The items call SignAsync
 * and DeclineAsync, which go through AnswerAsync: it blocks a second send, reports the result in a
 * toast or on the item, and reloads unless the answer failed.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Consent.Mine;

/// <summary>The consent forms sent to the signed-in account: those waiting first, then the
/// answered ones. Sign (with a typed name), agree, or decline with a reason.</summary>
[NavFeature("forms", TitleKey = "consent-mine.nav", Icon = "FileDocumentEditOutline", Section = NavSection.Account, Order = 40)]
public sealed partial class MyFormsViewModel : PageViewModel
{
    /// <summary>
    /// The full sorted list; Forms holds only the part that matches the search.
    /// </summary>
    private List<MyFormItem> _all = new();

    protected override string TitleKey => "consent-mine.title";

    /// <summary>
    /// Counts forms needing action across the full list, whatever the search.
    /// </summary>
    public override string? Subtitle => Loc.T("consent-mine.subtitle", _all.Count(f => f.NeedsAction));

    public ObservableCollection<MyFormItem> Forms { get; } = new();

    [ObservableProperty] private string _search = "";

    /// <summary>The form open beside the list.</summary>
    [ObservableProperty] private MyFormItem? _selected;

    partial void OnSearchChanged(string value) => ApplyFilter();

    protected override async Task LoadAsync()
    {
        // On failure the error is shown and the forms already listed stay.
        var result = await Manage.CallAsync<ConsentMineResponse>("consent.mine");
        if (result is ApiResult<ConsentMineResponse>.Ok ok)
        {
            ErrorMessage = null;
            SetForms(ok.Value.Forms);
        }
        else ErrorMessage = result.ErrorMessage;
    }

    /// <summary>
    /// Items are matched to their old versions by recipient id; the GroupBy keeps one old item for
    /// each id, so a repeated id cannot make ToDictionary throw.
    /// </summary>
    private void SetForms(List<MyConsentForm> forms)
    {
        // A refresh builds fresh items; an unfinished draft carries over to its successor.
        var before = _all.GroupBy(i => i.Form.RecipientId).ToDictionary(g => g.Key, g => g.First());
        var name = Auth.Profile?.FullName ?? "";
        // Sorting descending on a bool puts forms needing action first; a missing or unparseable
        // CreatedAt becomes DateTime.MinValue and sinks to the end of its group.
        _all = forms.OrderByDescending(f => f.NeedsAction)
            .ThenByDescending(f => ConsentDates.ParseInstant(f.CreatedAt) ?? DateTime.MinValue)
            .Select(f =>
            {
                var item = new MyFormItem(f, this, name);
                if (before.TryGetValue(f.RecipientId, out var old)) item.AdoptDraftFrom(old);
                return item;
            }).ToList();
        // Empty means no forms at all, not that the search hides them.
        IsEmpty = _all.Count == 0;
        OnPropertyChanged(nameof(Subtitle));
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // The selected recipient id is kept before the list is cleared, so the same form stays
        // open if it still matches; otherwise the first visible form is chosen, or none.
        var keep = Selected?.Form.RecipientId;
        // An empty query keeps every form; otherwise the match is a case-insensitive substring
        // test on SearchText under the current culture.
        var q = Search.Trim();
        Forms.Clear();
        foreach (var f in _all)
            if (q.Length == 0 || f.SearchText.Contains(q, StringComparison.CurrentCultureIgnoreCase)) Forms.Add(f);
        Selected = Forms.FirstOrDefault(f => f.Form.RecipientId == keep) ?? Forms.FirstOrDefault();
    }

    /// <summary>
    /// The typed name is trimmed and sent only when the form needs a signature; otherwise null is
    /// sent, and the success text is the "agree" one.
    /// </summary>
    internal Task SignAsync(MyFormItem item) => AnswerAsync(item, sign: true,
        new { recipientId = item.Form.RecipientId, signatureName = item.RequiresSignature ? item.SignatureName.Trim() : null },
        item.RequiresSignature ? "consent-mine.sign.done" : "consent-mine.agree.done");

    /// <summary>
    /// A reason that is blank or only whitespace is sent as null.
    /// </summary>
    internal Task DeclineAsync(MyFormItem item) => AnswerAsync(item, sign: false,
        new { recipientId = item.Form.RecipientId, reason = string.IsNullOrWhiteSpace(item.DeclineReason) ? null : item.DeclineReason.Trim() },
        "consent-mine.decline.done");

    private async Task AnswerAsync(MyFormItem item, bool sign, object fields, string doneKey)
    {
        // A form already being sent, or already answered, makes no call.
        if (item.IsBusy || !item.NeedsAction) return;
        item.IsBusy = true;
        item.ActionError = null;
        try
        {
            var result = await Manage.CallAsync<ConsentAnswerResponse>(sign ? "consent.sign" : "consent.decline", fields);
            // AlreadySigned is tested first, so a reply that has it set gets the info toast rather
            // than the success one; both cases then reload.
            if (result is ApiResult<ConsentAnswerResponse>.Ok { Value.AlreadySigned: true })
                Toast.Show(Loc.T("consent-mine.already_answered"), ToastKind.Info);
            else if (result is ApiResult<ConsentAnswerResponse>.Ok { Value.Ok: true })
                Toast.Show(Loc.T(doneKey), ToastKind.Success);
            else
            {
                // The server's own error text comes first, then the transport message, then a
                // generic one; the return skips the reload, so the item and its typed draft stay
                // as they are.
                item.ActionError = result.ValueOrDefault?.Error ?? result.ErrorMessage ?? Loc.T("consent-mine.answer_failed");
                return;
            }
        }
        finally { item.IsBusy = false; }
        // Runs after IsBusy is cleared; the new items take the drafts over from the old ones.
        await LoadAsync();
    }
}
