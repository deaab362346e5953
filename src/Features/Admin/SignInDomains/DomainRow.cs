/*
 * Wraps one sign-in domain and its yours flag, both fixed at construction, and formats localised
 * example and remove-tip strings from the domain.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Admin.SignInDomains;

/// <summary>One sign-in domain with its removal state. Yours = matching your own email domain.</summary>
public sealed partial class DomainRow : ObservableObject
{
    public DomainRow(string domain, bool isYours)
    {
        Domain = domain;
        IsYours = isYours;
    }

    public string Domain { get; }
    public bool IsYours { get; }
    public string Example => Loc.T("admin-signin-domains.row.example", Domain);
    public string RemoveTip => Loc.T("admin-signin-domains.row.remove_tip", Domain);

    /// <summary>
    /// The toolkit generates an IsBusy property from this field that raises change notification.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _isBusy;
}
