using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Features.Children.List;
using ZalvoVo.Desktop.Features.People.List;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Wizards.Child;

/// <summary>
/// The weekly timetable step. Each weekday's two sessions (morning, afternoon)
/// are a tap-to-toggle cell; the quick fills set the whole week at once while the
/// matrix underneath stays editable.
///
/// The session labels come from system_settings 'attendance_windows', so the
/// wizard follows the centre's settings instead of hard-coding hours.
/// </summary>
public sealed partial class ChildTimetableStepViewModel : ChildStepViewModel
{
    private bool _labelsLoaded;

    public override string Key => "timetable";
    public override string Heading => Loc.T("wizard-child.timetable.heading");
    public override string Lead => Loc.T("wizard-child.timetable.lead", ChildLabel);
    /// <summary>
    /// An empty week is accepted, so this step never blocks moving on.
    /// </summary>
    public override bool IsValid => true;   // a timetable is optional

    public ObservableCollection<TimetableDay> Days { get; } = new();

    // Defaults before the settings arrive, so the toggles are never unlabelled.
    [ObservableProperty] private string _amLabel = "08:30–11:30";
    [ObservableProperty] private string _pmLabel = "12:45–15:45";

    public string Summary => WeekPlan.Summary(Days) ?? Loc.T("wizard-child.timetable.none");
    public bool HasSessions => WeekPlan.SessionCount(Days) > 0;
    /// <summary>
    /// Exactly one session uses the singular text; zero falls under the counted form.
    /// </summary>
    public string CountText => WeekPlan.SessionCount(Days) == 1
        ? Loc.T("wizard-child.timetable.count_one")
        : Loc.T("wizard-child.timetable.count", WeekPlan.SessionCount(Days));
    public override string Value => WeekPlan.Summary(Days) ?? Loc.T("wizard-child.timetable.none");

    public ChildTimetableStepViewModel(AddChildViewModel wizard) : base(wizard)
    {
        foreach (var d in WeekPlan.Days)
        {
            var day = new TimetableDay(d);
            day.PropertyChanged += (_, _) => Touch();
            Days.Add(day);
        }
    }

    private bool _bulk;

    private void Touch()
    {
        if (_bulk) return;
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(HasSessions));
        OnPropertyChanged(nameof(CountText));
        Changed();
    }

    public override void OnEntered()
    {
        if (_labelsLoaded || PageViewModel.DesignMode) return;
        // The flag is set before the load starts, so re-entering the step while the request is in
        // flight starts no second load.
        _labelsLoaded = true;
        // Not awaited. SessionLabels catches its own failures and always returns a pair, so the
        // labels simply stay at their defaults on error.
        _ = LoadLabelsAsync();
    }

    private async Task LoadLabelsAsync()
    {
        var (am, pm) = await ChildWizardApi.SessionLabels();
        AmLabel = am;
        PmLabel = pm;
    }

    private void Fill(bool am, bool pm)
    {
        // Each cell change would otherwise run Touch, raising three notifications and Changed per
        // cell. The flag mutes them so the whole fill reports once, after the loop.
        _bulk = true;
        foreach (var day in Days) { day.Am = am; day.Pm = pm; }
        _bulk = false;
        Touch();
    }

    [RelayCommand]
    private void EverySession() => Fill(true, true);

    [RelayCommand]
    private void Mornings() => Fill(true, false);

    [RelayCommand]
    private void Afternoons() => Fill(false, true);

    [RelayCommand]
    private void ClearAll() => Fill(false, false);

    public void Reset() => Fill(false, false);
}

/// <summary>One weekday — two independently-toggled session cells.</summary>
public sealed partial class TimetableDay : ObservableObject
{
    [ObservableProperty] private bool _am;
    [ObservableProperty] private bool _pm;

    public TimetableDay(string key)
    {
        Key = key;
    }

    public string Key { get; }
    public string Short => Loc.T("wizard-child.day." + Key);
    public string Long => Loc.T("wizard-child.day_long." + Key);
    public string AmTip => Loc.T("wizard-child.timetable.tip_am", Long);
    public string PmTip => Loc.T("wizard-child.timetable.tip_pm", Long);
}

// ── API plumbing for the wizard ───────────────────────────────────────────────

internal static class ChildWizardApi
{
    public static async Task<ApiResult<List<HubBrand>>> Brands() =>
        (await Svc.People.CallAsync<BrandsListResponse>("brands.list"))
        .Then(r => r.Brands ?? new List<HubBrand>());

    /// <summary>
    /// A brand's locations. Passes brandId only for an admin.
    /// </summary>
    public static async Task<ApiResult<List<HubLocation>>> Locations(string brandId) =>
        (await Svc.People.CallAsync<LocationsListResponse>(
            "locations.list",
            (Svc.Auth.IsAdmin && !string.IsNullOrEmpty(brandId)) ? new { brandId } : null))
        .Then(r => r.Locations ?? new List<HubLocation>());

    /// <summary>
    /// The people with the given role; the brand is passed only for an admin.
    /// </summary>
    public static async Task<ApiResult<List<HubPerson>>> People(string role, string? brandId) =>
        (await Svc.People.CallAsync<PeopleListResponse>(
            "people.list",
            new
            {
                scope = role,
                brandId = Svc.Auth.IsAdmin && !string.IsNullOrEmpty(brandId) ? brandId : null
            })).Then(r => r.People ?? new List<HubPerson>());

    public static Task<ApiResult<ChildCreatedResponse>> Create(ChildCreateRequest request) =>
        Svc.People.CallAsync<ChildCreatedResponse>("children.create", request);

    public static Task<ApiResult<ChildCreatedResponse>> SaveAbout(ChildAboutRequest request) =>
        Svc.Manage.CallAsync<ChildCreatedResponse>("children.update", request);

    /// <summary>
    /// The centre's session labels, from the system_settings
    /// 'attendance_windows' value. The value is an object (or its JSON
    /// serialisation); any shape we don't recognise falls back to the default
    /// windows.
    /// </summary>
    public static async Task<(string Am, string Pm)> SessionLabels()
    {
        // Keep these in step with the AmLabel and PmLabel defaults, or the labels would change
        // when the settings read fails.
        var fallback = ("08:30–11:30", "12:45–15:45");
        try
        {
            if (await Svc.Api.GetAsync<List<SystemSettingRow>>(
                    "system_settings?select=key,value&key=eq.attendance_windows") is not ApiResult<List<SystemSettingRow>>.Ok { Value: { Count: >= 1 } rows }
                || rows[0].Value is not { } raw)
            {
                return fallback;
            }

            // A JSON string is parsed as a second layer, and a null string becomes an empty
            // object. Any other kind yields a default element whose kind is Undefined, which the
            // next line sends to the fallback. A malformed string throws and reaches the catch
            // below.
            JsonElement obj = raw.ValueKind switch
            {
                JsonValueKind.Object => raw,
                JsonValueKind.String => JsonDocument.Parse(raw.GetString() ?? "{}").RootElement,
                _ => default
            };
            if (obj.ValueKind != JsonValueKind.Object) return fallback;

            return (
                Range(obj, "morning_arrival", "morning_departure", "morning") ?? fallback.Item1,
                Range(obj, "afternoon_arrival", "afternoon_departure", "afternoon") ?? fallback.Item2);
        }
        catch (Exception ex)
        {
            // Labels are a nicety: a failed settings read must not block the wizard.
            Log.Warn($"child wizard: session labels unavailable ({ex.GetType().Name})");
            return fallback;
        }
    }

    /// <summary>New shape arrival–departure, with a fallback to the old single
    /// start–end session window.</summary>
    private static string? Range(JsonElement obj, string arrival, string departure, string legacy)
    {
        // Arrival and departure must both be present to use the new shape; one without the other
        // drops to the legacy window. For example, morning_arrival {"start":"08:00"} with
        // morning_departure {"end":"12:00"} gives "08:00–12:00".
        if (Window(obj, arrival, "start") is { } a && Window(obj, departure, "end") is { } d) return $"{a}–{d}";
        if (Window(obj, legacy, "start") is { } s && Window(obj, legacy, "end") is { } e) return $"{s}–{e}";
        return null;
    }

    private static string? Window(JsonElement obj, string key, string field)
    {
        // Only a string field counts; a numeric or missing start or end makes the whole window
        // null.
        if (!obj.TryGetProperty(key, out var w) || w.ValueKind != JsonValueKind.Object) return null;
        if (!w.TryGetProperty(field, out var v) || v.ValueKind != JsonValueKind.String) return null;
        return v.GetString();
    }

    /// <summary>
    /// An error keeps its message, status and offline flag, and f never runs on it. Any result that
    /// is neither Ok nor Error throws.
    /// </summary>
    private static ApiResult<TOut> Then<TIn, TOut>(this ApiResult<TIn> r, Func<TIn, TOut> f) => r switch
    {
        ApiResult<TIn>.Ok ok => new ApiResult<TOut>.Ok(f(ok.Value)),
        ApiResult<TIn>.Error e => new ApiResult<TOut>.Error(e.Message, e.Status, e.Offline),
        _ => throw new InvalidOperationException()
    };
}

/// <summary>children.create request body.</summary>
internal sealed class ChildCreateRequest
{
    public string? brandId { get; init; }
    public string firstName { get; init; } = "";
    public string? middleName { get; init; }
    public string lastName { get; init; } = "";
    public string nameMode { get; init; } = ChildNameRules.Full;
    public string? firstInitials { get; init; }
    public string? middleInitials { get; init; }
    public string? lastInitials { get; init; }
    public string? doubleName { get; init; }
    public string? locationId { get; init; }
    public Dictionary<string, Dictionary<string, bool>>? schedule { get; init; }
    public List<string>? guardianUserIds { get; init; }
}

/// <summary>
/// Child-wizard fields saved through the children.update RPC (allergies,
/// birthday, emergency contact…).
/// </summary>
internal sealed class ChildAboutRequest
{
    public string childId { get; init; } = "";
    public string? allergies { get; init; }
    public string? medication { get; init; }
    public string? diagnosis { get; init; }
    public string? likes { get; init; }
    public string? dislikesTriggers { get; init; }
    /// <summary>
    /// Day and month only; no birth year is sent.
    /// </summary>
    public int? birthDay { get; init; }
    public int? birthMonth { get; init; }
    public string? emergencyContactName { get; init; }
    public string? emergencyContactPhone { get; init; }
}

/// <summary>children.create / children.update → { ok, child }.</summary>
internal sealed class ChildCreatedResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("child")] public HubChild? Child { get; set; }
}

/// <summary>system_settings row.</summary>
internal sealed class SystemSettingRow
{
    [JsonPropertyName("key")] public string? Key { get; set; }
    [JsonPropertyName("value")] public JsonElement? Value { get; set; }
}

/// <summary>
/// Caps the child wizard's content column at <see cref="Cap"/> wide.
/// </summary>
public sealed class WizardCap : Decorator
{
    public static readonly StyledProperty<double> CapProperty =
        AvaloniaProperty.Register<WizardCap, double>(nameof(Cap), double.PositiveInfinity);

    static WizardCap()
    {
        // Changing Cap re-runs measure, so the new limit takes effect without any other layout
        // change.
        AffectsMeasure<WizardCap>(CapProperty);
    }

    public double Cap
    {
        get => GetValue(CapProperty);
        set => SetValue(CapProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // With no child the decorator takes no space.
        if (Child == null) return default;
        var width = Math.Min(availableSize.Width, Cap);
        Child.Measure(new Size(width, availableSize.Height));
        var desired = Child.DesiredSize;
        // Finite, so it can never overflow while the frame's Content Auto size
        // resolves against us.
        return new Size(double.IsInfinity(width) ? desired.Width : width, desired.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The child is capped again here because finalSize can be wider than what was measured. It
        // sits at the left edge and the extra width stays empty.
        Child?.Arrange(new Rect(0, 0, Math.Min(finalSize.Width, Cap), finalSize.Height));
        return finalSize;
    }
}
