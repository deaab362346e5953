/*
 * Holds a fixed snapshot of an account's name, initials, email, job title and roles, with flags
 * telling the view which optional parts to show; From builds it from an authentication service.
 */
using System.Collections.Generic;
using System.Linq;
using ZalvoVo.Desktop.Core.Auth;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Setup.Steps.Identity;

public sealed class AccountSummaryViewModel : ViewModelBase
{
    public string Name { get; }
    public string Initials { get; }
    public string? Email { get; }
    public string? JobTitle { get; }
    public IReadOnlyList<string> Roles { get; }

    /// <summary>
    /// An email made only of whitespace counts as absent, though Email still keeps the raw value.
    /// </summary>
    public bool HasEmail => !string.IsNullOrWhiteSpace(Email);
    public bool HasJobTitle => !string.IsNullOrWhiteSpace(JobTitle);
    public bool HasRoles => Roles.Count > 0;

    public AccountSummaryViewModel(string name, string initials, string? email, string? jobTitle, IEnumerable<string> roles)
    {
        Name = name;
        Initials = initials;
        Email = email;
        JobTitle = jobTitle;
        // Blank roles are dropped before labelling, and Distinct runs on the labels, so two roles
        // that map to the same label appear once.
        Roles = roles.Where(r => !string.IsNullOrWhiteSpace(r)).Select(IdentityFlow.RoleLabel).Distinct().ToList();
    }

    public static AccountSummaryViewModel? From(AuthService auth)
    {
        var profile = auth.Profile;
        // Without a loaded profile there is no summary.
        return profile is null ? null : new AccountSummaryViewModel(profile.DisplayName, profile.Initials, profile.Email, profile.JobTitle, auth.Roles);
    }
}
