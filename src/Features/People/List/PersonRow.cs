using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.People.List;

public sealed partial class PersonRow : ObservableObject
{
    // Sorts empty values below everything else; DESC lands them on top.
    private const string NullsLast = "￿";

    /// <summary>
    /// Array position is the rank, and the first role in this order becomes the primary one.
    /// Anything not listed, "tester" included, ranks RoleOrder.Length, after all of these.
    /// </summary>
    internal static readonly string[] RoleOrder =
        ["admin", "support", "hr", "staff", "terminal", "parent", "external"];

    // The crowd badge means something only for these. External (read-only warehouse
    // staff) and parent accounts keep their solid role badge.
    private static readonly HashSet<string> StaffTypeRoles = new(StringComparer.OrdinalIgnoreCase)
    { "admin", "support", "hr", "staff", "terminal" };

    public PersonRow(HubPerson person, string? brandName, string? locationName)
    {
        Person = person;
        Name = person.Name;
        SortName = Name.ToLower(CultureInfo.CurrentCulture);
        Initials = MakeInitials(Name);

        Email = string.IsNullOrWhiteSpace(person.Email) ? null : person.Email.Trim();
        // A missing email sorts as "", ahead of every address when ascending. Brand and site use
        // NullsLast instead.
        SortEmail = Email?.ToLowerInvariant() ?? "";
        JobTitle = string.IsNullOrWhiteSpace(person.JobTitle) ? null : person.JobTitle.Trim();

        // Blank entries are dropped, case and padding are folded, duplicates are removed, then the
        // roles are ranked. OrderBy is stable, so unknown roles keep their input order. [" Staff",
        // "admin", "staff"] becomes ["admin", "staff"].
        var roles = person.Roles
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(r => r.Trim().ToLowerInvariant())
            .Distinct()
            .OrderBy(RoleRank)
            .ToList();
        Roles = roles;
        PrimaryRole = roles.FirstOrDefault();
        RoleLabel = RoleName(PrimaryRole);
        // No role sorts after every known one, so the column groups rather than scatters.
        RoleSortKey = PrimaryRole is null ? RoleOrder.Length + 1 : RoleRank(PrimaryRole);
        // Counts the roles beyond the primary. Two roles give "+1"; one gives null and no tooltip.
        ExtraRolesText = roles.Count > 1 ? $"+{roles.Count - 1}" : null;
        RolesTooltip = roles.Count > 1 ? Loc.T("people-list.roles.tip", string.Join(", ", roles.Select(RoleName))) : null;
        ToneTeam = PrimaryRole is "admin" or "support";
        ToneHr = PrimaryRole == "hr";
        ToneStaff = PrimaryRole == "staff";
        ToneParent = PrimaryRole == "parent";
        ToneExternal = PrimaryRole == "external";
        ToneTerminal = PrimaryRole == "terminal";
        // True for no role, and for any role outside the six tones, "tester" included.
        ToneNone = !ToneTeam && !ToneHr && !ToneStaff && !ToneParent && !ToneExternal && !ToneTerminal;

        // Ids already arrive resolved from HubApi, so the name maps are a join, not a lookup
        // that can fail. An id with no matching row renders blank, the same as hub.html and
        // staff.html.
        BrandName = string.IsNullOrWhiteSpace(brandName) ? null : brandName;
        LocationName = string.IsNullOrWhiteSpace(locationName) ? null : locationName;
        // Blank and missing names both become null first, so they sort together under NullsLast.
        SortBrand = BrandName?.ToLower(CultureInfo.CurrentCulture) ?? NullsLast;
        SortLocation = LocationName?.ToLower(CultureInfo.CurrentCulture) ?? NullsLast;

        // Comparison keys are trimmed and lower-cased. An unlisted status is shown title-cased and
        // sorts with missing ones at 3.
        var status = person.Status?.Trim().ToLowerInvariant();
        StatusActive = status == "active";
        StatusPending = status == "pending";
        StatusInactive = status == "inactive";
        StatusLabel = status switch
        {
            "active" => Loc.T("people-list.status.active"),
            "pending" => Loc.T("people-list.status.pending"),
            "inactive" => Loc.T("people-list.status.inactive"),
            null or "" => Loc.T("people-list.none"),
            _ => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(status),
        };
        HasStatus = !string.IsNullOrEmpty(status);
        StatusSortKey = status switch { "active" => 0, "pending" => 1, "inactive" => 2, _ => 3 };

        // Setup runs less today than it did, so unknown has to read as a third state.
        // A pending invite has not been signed into yet, so it always counts as awaiting setup.
        SetupDone = person.HasCompletedSetup == true && !StatusPending;
        // Exactly one of SetupDone, SetupAwaiting and SetupUnknown is true. HasCompletedSetup null
        // on a non-pending person is the unknown case.
        SetupAwaiting = StatusPending || person.HasCompletedSetup == false;
        SetupUnknown = !SetupDone && !SetupAwaiting;
        SetupLabel = SetupDone ? Loc.T("people-list.setup.done")
            : SetupAwaiting ? Loc.T("people-list.setup.awaiting")
            : Loc.T("people-list.none");
        // Awaiting is 0, unknown 1 and done 2, so ascending puts people still to set up first.
        SetupSortKey = SetupAwaiting ? 0 : SetupDone ? 2 : 1;

        // Any staff-type role counts, not only the primary, so an admin who is also a parent takes
        // this branch. Here TwoFactorCode and TwoFactorOff stay false, and a tooltip is always
        // set.
        if (person.MfaRequired == true || roles.Any(StaffTypeRoles.Contains))
        {
            // The account setting is the source of truth for staff types and parents alike
            // - the Parent page shows the same wording (parent.html's setMfaUI). Only
            // exempt parents carry a method they used to opt into, so they say what to do.
            TwoFactorStrong = person.MfaRequired == true;
            TwoFactorNotRequired = !TwoFactorStrong;
            TwoFactorLabel = TwoFactorStrong
                ? Loc.T("people-list.twofa.app")
                : Loc.T("people-list.twofa.not_required");
            TwoFactorTooltip = TwoFactorStrong
                ? Loc.T("people-list.twofa.required_tip")
                : Loc.T("people-list.twofa.staff_tip");
        }
        else
        {
            // Null, blank or any unlisted method falls to the default and reads as off. This
            // branch never sets a tooltip.
            switch (person.Parent2faMethod?.Trim().ToLowerInvariant())
            {
                case "totp":
                    TwoFactorStrong = true;
                    TwoFactorLabel = Loc.T("people-list.twofa.app");
                    break;
                case "sms":
                    TwoFactorCode = true;
                    TwoFactorLabel = Loc.T("people-list.twofa.sms");
                    break;
                case "email":
                    TwoFactorCode = true;
                    TwoFactorLabel = Loc.T("people-list.twofa.email");
                    break;
                default:
                    TwoFactorOff = true;
                    TwoFactorLabel = Loc.T("people-list.twofa.off");
                    break;
            }
        }
        // Exactly one of the four flags is true by this point. Ascending runs strong (0), code
        // (1), not required (2), then off (3).
        TwoFactorSortKey = TwoFactorStrong ? 0 : TwoFactorCode ? 1 : TwoFactorNotRequired ? 2 : 3;

        CreatedAt = person.CreatedAt;
        CreatedText = person.CreatedAt is { } createdLocal
            ? Formats.Date(createdLocal)
            : Loc.T("people-list.none");
        CreatedTooltip = person.CreatedAt is { } createdLocalTip
            ? Loc.T("people-list.created.tip", $"{Formats.LongDate(createdLocalTip)}, {Formats.Time(createdLocalTip)}")
            : null;

        // Must run last, because it reads Email and JobTitle, which are set above.
        UpdateSecondary();
    }

    // ---------- identity ----------

    public HubPerson Person { get; }
    public string UserId => Person.UserId;
    public string Name { get; }
    public string SortName { get; }
    public string Initials { get; }

    public string? Email { get; }
    public string SortEmail { get; }
    public string EmailText => Email ?? Loc.T("people-list.none");
    public string? JobTitle { get; }

    public IReadOnlyList<string> Roles { get; }
    public string? PrimaryRole { get; }
    public string RoleLabel { get; }
    public int RoleSortKey { get; }
    public string? ExtraRolesText { get; }
    public bool HasExtraRoles => ExtraRolesText is not null;
    public string? RolesTooltip { get; }
    // The full set, not just the first role - a HR person who is also an admin
    // belongs under "Brands & team" on the detail page even though the chip says HR.
    public bool HasRole(string role) => Roles.Contains(role);
    public bool ToneTeam { get; }
    public bool ToneHr { get; }
    public bool ToneStaff { get; }
    public bool ToneParent { get; }
    public bool ToneExternal { get; }
    public bool ToneTerminal { get; }
    public bool ToneNone { get; }

    // ---------- brand / site ----------

    public string? BrandId => Person.BrandId;
    public string? BrandName { get; }
    public string BrandText => BrandName ?? Loc.T("people-list.none");
    public bool HasBrand => BrandName is not null;
    // Sorting by raw brand id jumbled the rows: no tenant's ids order together, so
    // one brand's people were scattered through the list.
    public string SortBrand { get; }

    public string? LocationName { get; }
    public string LocationText => LocationName ?? Loc.T("people-list.none");
    public bool HasLocation => LocationName is not null;
    public string SortLocation { get; }

    // ---------- status and lifecycle ----------

    public string StatusLabel { get; }
    public bool HasStatus { get; }
    public bool StatusActive { get; }
    public bool StatusPending { get; }
    public bool StatusInactive { get; }
    public int StatusSortKey { get; }

    public string SetupLabel { get; }
    public bool SetupDone { get; }
    public bool SetupAwaiting { get; }
    public bool SetupUnknown { get; }
    public int SetupSortKey { get; }

    // Strength first.
    public string TwoFactorLabel { get; }
    public string? TwoFactorTooltip { get; }
    public bool TwoFactorStrong { get; }
    public bool TwoFactorCode { get; }
    public bool TwoFactorOff { get; }
    public bool TwoFactorNotRequired { get; }
    public bool TwoFactorWeak => TwoFactorOff || TwoFactorNotRequired;
    public int TwoFactorSortKey { get; }

    public DateTimeOffset? CreatedAt { get; }
    public string? CreatedText { get; }
    public string? CreatedTooltip { get; }

    // ---------- the Email display mode ----------

    private bool _emailUnderName = true;

    /// <summary>The toolbar's Display control. The row height never changes between modes.</summary>
    public bool EmailUnderName
    {
        get => _emailUnderName;
        set
        {
            // SetProperty returns false when the value is unchanged, so the secondary line is
            // rebuilt only on a real change.
            if (SetProperty(ref _emailUnderName, value)) UpdateSecondary();
        }
    }

    private void UpdateSecondary()
    {
        // With email under the name, a person without email shows the job title instead. In the
        // other mode the email is never shown here.
        var text = EmailUnderName ? Email ?? JobTitle : JobTitle;
        SecondaryText = text;
        HasSecondary = !string.IsNullOrEmpty(text);
    }

    [ObservableProperty] private string? _secondaryText;
    [ObservableProperty] private bool _hasSecondary;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasAvatar))]
    private Bitmap? _avatar;

    public bool HasAvatar => Avatar is not null;
    /// <summary>
    /// Blank URLs become null, so callers test one condition.
    /// </summary>
    public string? AvatarUrl => string.IsNullOrWhiteSpace(Person.AvatarUrl) ? null : Person.AvatarUrl;

    // ---------- search ----------

    public bool MatchesQuery(string q) => q.Length == 0 ||
        Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
        (Email?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
        (JobTitle?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false) ||
        (Person.PhoneNumber?.Replace(" ", "").Contains(q.Replace(" ", ""), StringComparison.OrdinalIgnoreCase) ?? false);

    // ---------- shared helpers ----------

    internal static int RoleRank(string role)
    {
        // Ordinal and case-sensitive; callers pass roles that are already lower-cased.
        var i = Array.IndexOf(RoleOrder, role);
        return i >= 0 ? i : RoleOrder.Length;
    }

    /// <summary>
    /// Known keys, "tester" included, are localised. Anything else is title-cased, so "auditor"
    /// shows "Auditor".
    /// </summary>
    internal static string RoleName(string? role) => role switch
    {
        null => Loc.T("people-list.role.none"),
        "admin" or "staff" or "support" or "hr" or "terminal" or "external" or "parent" or "tester" =>
            Loc.T("people-list.role." + role),
        _ => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(role),
    };

    private static string MakeInitials(string name)
    {
        // An email or job title can stand in for the name, and "@" is not a letter the
        // first-letter trick should read.
        var source = name.Contains('@') ? name[..name.IndexOf('@')] : name;
        // Splits on space, hyphen, dot and underscore, and drops parts that do not start with a
        // letter or digit. "jo.smith@host" gives "JS", "Ana-María López" gives "AL", and "Cher"
        // gives "C".
        var parts = source.Split([' ', '-', '.', '_'], StringSplitOptions.RemoveEmptyEntries)
                          .Where(p => char.IsLetterOrDigit(p[0])).ToArray();
        // No usable part, as with "" or "@", gives "?".
        return parts.Length switch
        {
            0 => "?",
            1 => parts[0][..1].ToUpperInvariant(),
            _ => (parts[0][..1] + parts[^1][..1]).ToUpperInvariant(),
        };
    }
}
