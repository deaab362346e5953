/*
 * View models for the home page: a filter chip that passes its key to a callback when selected,
 * and the named destinations tiles link to.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZalvoVo.Desktop.Features.Home;

/// <summary>
/// A selectable filter chip.
/// </summary>
public sealed partial class FilterChip : ObservableObject
{
    private readonly Action<string> _select;

    public FilterChip(string key, string label, Action<string> select)
    {
        _select = select;
        Key = key;
        _label = label;
    }

    public string Key { get; }

    [ObservableProperty]
    private string _label;

    [ObservableProperty]
    private bool _isActive;

    /// <summary>
    /// The chip only reports its key; whatever owns the callback decides what becomes active.
    /// </summary>
    [RelayCommand]
    private void Select() => _select(Key);
}

/// <summary>
/// The destinations reached from home.
/// </summary>
public static class HomeRoutes
{
    /// <summary>
    /// Keys are tried in order, so Children opens "children" if it resolves and otherwise
    /// "my-children".
    /// </summary>
    public static HomeTarget Children => HomeTarget.Page("children", "my-children");
    public static HomeTarget People => HomeTarget.Page("people");
    public static HomeTarget SupportInbox => HomeTarget.Page("support-inbox", "support");
    public static HomeTarget ConsentAdmin => HomeTarget.Page("consent-admin");
    public static HomeTarget MyForms => HomeTarget.Page("forms", "my-forms", "consent-mine");
    public static HomeTarget AbsenceApprovals => HomeTarget.Page("absence-approvals", "hr-absence", "absence-records");
    public static HomeTarget StaffAttendance => HomeTarget.Page("admin-staff-attendance");
    public static HomeTarget Register => HomeTarget.Page("admin-attendance", "children", "my-children");
    public static HomeTarget Panics => HomeTarget.Page("panic-history");
    /// <summary>
    /// Opens the child-record detail with the child's id as its parameter.
    /// </summary>
    public static HomeTarget ChildRecord(string childId) => HomeTarget.Detail("child-record", childId);
}
