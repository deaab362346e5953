using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Brokers;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.People.Detail;

/// <summary>
/// One person: roles, contact, brand and setting, badge with QR, two-step state and reset,
/// password reset, photo, permissions and face sign-in. Opened from the people list with the
/// row's <see cref="HubPerson"/>, or from a wizard with the new account's user id.
/// </summary>
[NavFeature("person-detail", TitleKey = "people-detail.title", Icon = "AccountOutline",
            Section = NavSection.People, Hidden = true)]
public sealed partial class PersonDetailViewModel : PageViewModel
{
    private static readonly string[] DayKeys = ["mon", "tue", "wed", "thu", "fri"];

    private readonly string _userId;
    private List<LocationOption> _allLocations = new();
    /// <summary>Set while the editors are filled from the person, so that is not an edit.</summary>
    private bool _filling;

    [ObservableProperty] private HubPerson? _person;
    [ObservableProperty] private Bitmap? _avatar;
    [ObservableProperty] private Bitmap? _badgeQr;
    [ObservableProperty] private string? _verifyUrl;
    [ObservableProperty] private BrandOption? _selectedBrand;
    [ObservableProperty] private LocationOption? _selectedLocation;
    [ObservableProperty] private bool _isDirty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool? _faceEnrolled;
    [ObservableProperty] private bool _permChildren;
    [ObservableProperty] private bool _permPeople;
    [ObservableProperty] private bool _permAboutMe;
    [ObservableProperty] private bool _permissionsDirty;
    [ObservableProperty] private string _amTimes = Loc.T("people-detail.schedule.am");
    [ObservableProperty] private string _pmTimes = Loc.T("people-detail.schedule.pm");

    public PersonDetailViewModel() : this("") { }

    public PersonDetailViewModel(HubPerson person) : this(person.UserId)
    {
        Person = PersonRules.Clone(person);
    }

    public PersonDetailViewModel(string userId)
    {
        _userId = userId ?? "";
        Days = new ObservableCollection<ScheduleDayVm>(DayKeys.Select(k => new ScheduleDayVm(k, OnEdited)));
    }

    protected override string TitleKey => "people-detail.title";

    public override string Title => Person is { } p ? Name : base.Title;

    public override string? Subtitle => Person is null ? null : string.Join(" · ", RolePills.Select(r => r.Text));

    public ObservableCollection<PillVm> RolePills { get; } = new();
    public ObservableCollection<PillVm> StatePills { get; } = new();
    public ObservableCollection<FactVm> Facts { get; } = new();
    public ObservableCollection<BrandOption> Brands { get; } = new();
    public ObservableCollection<LocationOption> Locations { get; } = new();
    public ObservableCollection<ScheduleDayVm> Days { get; }

    public bool HasPerson => Person is not null;
    public string Name => Person?.Name is { Length: > 0 } n ? n : Person?.Email ?? "";
    public string Initials => PersonRules.Initials(Name);
    public bool HasAvatar => Avatar is not null;

    public bool IsStaffType => Person is { } p && PersonRules.IsStaffType(p);
    public bool IsAdminType => Person is { } p && PersonRules.IsAdminType(p);
    public bool HasPassword => Person is { } p && PersonRules.HasPassword(p);
    /// <summary>Admin-type roles hold every permission; only other staff get the toggles.</summary>
    public bool ShowPermissions => IsStaffType && !IsAdminType;
    public bool CanManage => Svc.Auth.IsAdmin || Svc.Auth.Can("canManagePeople");

    // ---- badge -------------------------------------------------------------------------

    public string? BadgeCode => Person?.BadgeCode;
    public bool HasBadge => !string.IsNullOrEmpty(BadgeCode);
    public bool HasVerifyUrl => !string.IsNullOrEmpty(VerifyUrl);
    public string BadgeText => HasBadge ? Loc.T("people-detail.badge.code", BadgeCode!) : Loc.T("people-detail.badge.none");

    // ---- two-step and sign-in ----------------------------------------------------------

    public string TwoStepText => Person switch
    {
        null => "",
        { MfaRequired: true } => Loc.T("people-detail.twostep.required"),
        var p when PersonRules.IsStaffType(p) => Loc.T("people-detail.twostep.not_required"),
        { Parent2faMethod: "totp" } => Loc.T("people-detail.twostep.app"),
        { Parent2faMethod: "sms" } => Loc.T("people-detail.twostep.sms"),
        { Parent2faMethod: "email" } => Loc.T("people-detail.twostep.email"),
        _ => Loc.T("people-detail.twostep.off"),
    };

    public string SetupText => Person?.HasCompletedSetup == false
        ? Loc.T("people-detail.setup.awaiting")
        : Loc.T("people-detail.setup.done");

    public string FaceText => FaceEnrolled switch
    {
        true => Loc.T("people-detail.face.enrolled"),
        false => Loc.T("people-detail.face.not_enrolled"),
        null => Loc.T("people-detail.face.unknown"),
    };

    // ---- load --------------------------------------------------------------------------

    protected override async Task LoadAsync()
    {
        ErrorMessage = null;
        var peopleTask = People.CallAsync<PeopleListResponse>("people.list");
        var brandsTask = People.CallAsync<BrandsListResponse>("brands.list");
        var locationsTask = People.CallAsync<LocationsListResponse>("locations.list");
        var windowsTask = Api.GetAsync<List<SystemSettingRow>>("system_settings?select=key,value&key=eq.attendance_windows");
        await Task.WhenAll(peopleTask, brandsTask, locationsTask, windowsTask);

        var found = peopleTask.Result.ValueOrDefault?.People.FirstOrDefault(p => p.UserId == _userId);
        if (found is null && Person is null)
        {
            ErrorMessage = peopleTask.Result.ErrorMessage ?? Loc.T("people-detail.not_found");
            return;
        }

        var brands = brandsTask.Result.ValueOrDefault?.Brands ?? new();
        Brands.Clear();
        foreach (var b in brands.Where(b => !string.IsNullOrEmpty(b.Id)).OrderBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase))
            Brands.Add(new BrandOption(b.Id, b.Name));
        _allLocations = (locationsTask.Result.ValueOrDefault?.Locations ?? new())
            .Where(l => !string.IsNullOrEmpty(l.Id))
            .Select(l => new LocationOption(l.Id, l.DisplayName ?? l.Name ?? "", l.BrandId ?? ""))
            .OrderBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        ApplyWindows(windowsTask.Result.ValueOrDefault?.FirstOrDefault()?.Value);

        Show(found ?? Person!);
        await Task.WhenAll(LoadAvatarAsync(), LoadStaffExtrasAsync());
    }

    /// <summary>Fills every part of the page from the person.</summary>
    private void Show(HubPerson p)
    {
        Person = p;
        _filling = true;
        RolePills.Clear();
        foreach (var role in PersonRules.OrderedRoles(p))
            RolePills.Add(new PillVm(Loc.T("role." + role), PersonRules.IsStaffType(p) ? "teal" : "neutral"));
        StatePills.Clear();
        StatePills.Add(p.Status switch
        {
            "active" => new PillVm(Loc.T("people-detail.status.active"), "ok"),
            "inactive" => new PillVm(Loc.T("people-detail.status.inactive"), "err"),
            null or "" => new PillVm(Loc.T("people-detail.status.unknown")),
            var s => new PillVm(Loc.T("people-detail.status.other", s), "warn"),
        });
        if (p.HasCompletedSetup == false) StatePills.Add(new PillVm(Loc.T("people-detail.setup.awaiting"), "warn"));

        SelectedBrand = Brands.FirstOrDefault(b => b.Id == p.BrandId);
        FilterLocations();
        SelectedLocation = Locations.FirstOrDefault(l => l.Id == p.LocationId);
        var schedule = p.Schedule is { ValueKind: JsonValueKind.Object } s2 ? s2 : (JsonElement?)null;
        foreach (var day in Days)
        {
            day.Set(Session(schedule, day.Key, "am"), Session(schedule, day.Key, "pm"));
            day.IsEnabled = PersonRules.IsStaffType(p) && CanManage;
        }
        BuildFacts();
        BadgeQr = HasBadge ? PersonDetailImages.ToBitmap(PersonDetailImages.QrPng(VerifyUrl ?? BadgeCode!, 8)) : null;
        IsDirty = false;
        _filling = false;
        RefreshAll();
    }

    private static bool Session(JsonElement? schedule, string day, string part) =>
        schedule is { } s && s.TryGetProperty(day, out var d) && d.ValueKind == JsonValueKind.Object
        && d.TryGetProperty(part, out var v) && v.ValueKind == JsonValueKind.True;

    private void BuildFacts()
    {
        if (Person is not { } p) return;
        Facts.Clear();
        Facts.Add(Fact("email", p.Email, MaterialIconKind.EmailOutline));
        Facts.Add(Fact("phone", p.PhoneNumber, MaterialIconKind.PhoneOutline));
        if (PersonRules.IsStaffType(p)) Facts.Add(Fact("job", p.JobTitle, MaterialIconKind.BriefcaseOutline));
        Facts.Add(Fact("brand", SelectedBrand?.Name, MaterialIconKind.Domain));
        if (PersonRules.IsStaffType(p)) Facts.Add(Fact("location", SelectedLocation?.Name, MaterialIconKind.MapMarkerOutline));
        if (!string.IsNullOrEmpty(p.NfcUid)) Facts.Add(Fact("nfc", PersonRules.FormatNfcUid(p.NfcUid), MaterialIconKind.Nfc));
        if (p.CreatedAt is { } at) Facts.Add(Fact("created", Formats.Date(at), MaterialIconKind.CalendarOutline));
    }

    private static FactVm Fact(string key, string? value, MaterialIconKind icon) =>
        new(Loc.T("people-detail.fact." + key),
            string.IsNullOrWhiteSpace(value) ? Loc.T("people-detail.fact.missing") : value.Trim(),
            icon, string.IsNullOrWhiteSpace(value));

    /// <summary>The session times from the group's attendance windows; the plain words otherwise.</summary>
    private void ApplyWindows(JsonElement? value)
    {
        if (value is not { ValueKind: JsonValueKind.Object } w) return;
        AmTimes = Range(w, "morning_arrival", "morning_departure", "morning") ?? AmTimes;
        PmTimes = Range(w, "afternoon_arrival", "afternoon_departure", "afternoon") ?? PmTimes;
    }

    private static string? Range(JsonElement w, string arrival, string departure, string legacy)
    {
        string? Text(string key, string field) =>
            w.TryGetProperty(key, out var r) && r.ValueKind == JsonValueKind.Object
            && r.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        if (Text(arrival, "start") is { } s && Text(departure, "end") is { } e) return s + "–" + e;
        return Text(legacy, "start") is { } s2 && Text(legacy, "end") is { } e2 ? s2 + "–" + e2 : null;
    }

    private async Task LoadAvatarAsync()
    {
        Avatar = Person?.AvatarUrl is { Length: > 0 } url ? await PersonDetailImages.LoadAvatarAsync(url) : null;
    }

    /// <summary>Permissions and face sign-in, for staff-type people only.</summary>
    private async Task LoadStaffExtrasAsync()
    {
        if (!IsStaffType) return;
        var faceTask = Manage.CallAsync<FaceStatusResponse>("people.face-status", new { userId = _userId });
        var permsTask = ShowPermissions
            ? Api.GetAsync<List<PermissionsRow>>($"hub_user_permissions?select=permissions&user_id=eq.{Uri.EscapeDataString(_userId)}")
            : Task.FromResult<ApiResult<List<PermissionsRow>>>(new ApiResult<List<PermissionsRow>>.Ok(new()));
        await Task.WhenAll(faceTask, permsTask);
        FaceEnrolled = faceTask.Result is ApiResult<FaceStatusResponse>.Ok { Value.Ok: true } face ? face.Value.Enrolled : Person?.FacialEnrolled;
        SetPermissions(permsTask.Result.ValueOrDefault?.FirstOrDefault()?.Permissions ?? new());
    }

    private void SetPermissions(List<string> granted)
    {
        _filling = true;
        PermChildren = granted.Contains(PersonRules.PermChildren);
        PermPeople = granted.Contains(PersonRules.PermPeople);
        PermAboutMe = granted.Contains(PersonRules.PermAboutMe);
        PermissionsDirty = false;
        _filling = false;
    }

    // ---- editing -----------------------------------------------------------------------

    private void OnEdited()
    {
        if (!_filling) IsDirty = true;
    }

    partial void OnSelectedBrandChanged(BrandOption? value)
    {
        if (_filling) return;
        FilterLocations();
        if (SelectedLocation is { } l && l.BrandId != value?.Id) SelectedLocation = null;
        IsDirty = true;
    }

    partial void OnSelectedLocationChanged(LocationOption? value) => OnEdited();

    partial void OnPermChildrenChanged(bool value) { if (!_filling) PermissionsDirty = true; }
    partial void OnPermPeopleChanged(bool value) { if (!_filling) PermissionsDirty = true; }
    partial void OnPermAboutMeChanged(bool value) { if (!_filling) PermissionsDirty = true; }

    private void FilterLocations()
    {
        var keep = SelectedLocation;
        Locations.Clear();
        foreach (var l in _allLocations.Where(l => l.BrandId == SelectedBrand?.Id)) Locations.Add(l);
        if (keep is not null && Locations.Contains(keep)) SelectedLocation = keep;
    }

    partial void OnPersonChanged(HubPerson? value) => RefreshAll();
    partial void OnAvatarChanged(Bitmap? value) => OnPropertyChanged(nameof(HasAvatar));
    partial void OnVerifyUrlChanged(string? value) => OnPropertyChanged(nameof(HasVerifyUrl));
    partial void OnFaceEnrolledChanged(bool? value) => OnPropertyChanged(nameof(FaceText));

    private void RefreshAll()
    {
        foreach (var n in new[] { nameof(HasPerson), nameof(Name), nameof(Initials), nameof(IsStaffType), nameof(IsAdminType),
                     nameof(HasPassword), nameof(ShowPermissions), nameof(BadgeCode), nameof(HasBadge), nameof(BadgeText),
                     nameof(TwoStepText), nameof(SetupText), nameof(CanManage) })
            OnPropertyChanged(n);
        RefreshTitle();
    }

    /// <summary>Saves the brand, setting and working week.</summary>
    [RelayCommand]
    private async Task Save()
    {
        if (Person is not { } p || IsBusy) return;
        IsBusy = true;
        try
        {
            var schedule = Days.ToDictionary(d => d.Key, d => new Dictionary<string, bool> { ["am"] = d.Am, ["pm"] = d.Pm });
            var r = await Manage.CallAsync<OkResponse>("people.update", new
            {
                userId = p.UserId,
                brandId = SelectedBrand?.Id,
                // "" clears the setting (a null would not be sent at all).
                locationId = SelectedLocation?.Id ?? "",
                schedule = IsStaffType ? schedule : null,
            });
            if (r is ApiResult<OkResponse>.Ok { Value: { Ok: true } ok })
            {
                p.BrandId = SelectedBrand?.Id;
                p.LocationId = SelectedLocation?.Id;
                if (IsStaffType) p.Schedule = JsonSerializer.SerializeToElement(schedule);
                IsDirty = false;
                BuildFacts();
                Events.Raise(AppEvents.PeopleChanged);
                Toast.Show(Loc.T("people-detail.saved"), ToastKind.Success);
            }
            else Toast.Show(r.ErrorMessage ?? (r.ValueOrDefault?.Error ?? Loc.T("people-detail.save_failed")), ToastKind.Error);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task SavePermissions()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            var perms = new List<string>();
            if (PermChildren) perms.Add(PersonRules.PermChildren);
            if (PermPeople) perms.Add(PersonRules.PermPeople);
            if (PermAboutMe) perms.Add(PersonRules.PermAboutMe);
            var r = await Manage.CallAsync<PermissionsResponse>("people.set-permissions", new { userId = _userId, permissions = perms });
            if (r is ApiResult<PermissionsResponse>.Ok { Value.Ok: true } ok)
            {
                SetPermissions(ok.Value.Permissions ?? perms);
                Toast.Show(Loc.T("people-detail.permissions.saved"), ToastKind.Success);
            }
            else Toast.Show(r.ErrorMessage ?? Loc.T("people-detail.save_failed"), ToastKind.Error);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task GenerateBadge()
    {
        if (Person is not { } p || IsBusy) return;
        if (HasBadge && !await Dialogs.ConfirmAsync(Loc.T("people-detail.badge.replace_title"),
                Loc.T("people-detail.badge.replace_body", Name), Loc.T("people-detail.badge.replace_confirm"), destructive: true))
            return;
        IsBusy = true;
        try
        {
            var r = await Manage.CallAsync<BadgeResponse>("people.generate-badge", new { userId = p.UserId });
            if (r is ApiResult<BadgeResponse>.Ok { Value: { Ok: true, BadgeCode: { Length: > 0 } code } badge })
            {
                p.BadgeCode = code;
                VerifyUrl = badge.VerifyUrl;
                BadgeQr = PersonDetailImages.ToBitmap(PersonDetailImages.QrPng(VerifyUrl ?? code, 8));
                RefreshAll();
                Events.Raise(AppEvents.PeopleChanged);
                Toast.Show(Loc.T("people-detail.badge.generated"), ToastKind.Success);
            }
            else Toast.Show(r.ErrorMessage ?? Loc.T("people-detail.action_failed"), ToastKind.Error);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task SaveBadgePng()
    {
        if (!HasBadge) return;
        var png = PersonDetailImages.QrPng(VerifyUrl ?? BadgeCode!, 20);
        var path = await Files.SaveAsync($"badge-{BadgeCode}.png", png, Loc.T("people-detail.badge.png_type"), "*.png");
        if (path is not null) Toast.Show(Loc.T("people-detail.badge.saved"), ToastKind.Success);
    }

    [RelayCommand]
    private async Task ResetMfa()
    {
        if (Person is not { } p || IsBusy) return;
        if (!await Dialogs.ConfirmAsync(Loc.T("people-detail.twostep.reset_title"),
                Loc.T("people-detail.twostep.reset_body", Name), Loc.T("people-detail.twostep.reset_confirm"), destructive: true))
            return;
        IsBusy = true;
        try
        {
            var r = await Manage.CallAsync<MfaResetResponse>("people.reset-mfa", new { userId = p.UserId });
            if (r is ApiResult<MfaResetResponse>.Ok { Value.Ok: true } ok)
                Toast.Show(Loc.T("people-detail.twostep.reset_done", ok.Value.FactorsRemoved), ToastKind.Success);
            else Toast.Show(r.ErrorMessage ?? Loc.T("people-detail.action_failed"), ToastKind.Error);
        }
        finally { IsBusy = false; }
    }

    /// <summary>Emails a password reset; an account not yet set up gets a new setup code instead.</summary>
    [RelayCommand]
    private async Task SendPasswordReset()
    {
        if (Person is not { } p || IsBusy) return;
        IsBusy = true;
        try
        {
            var r = await Manage.CallAsync<PasswordResetResponse>("people.send-password-reset", new { userId = p.UserId });
            if (r is ApiResult<PasswordResetResponse>.Ok { Value.Ok: true } ok)
                Toast.Show(ok.Value.EmailSent ? Loc.T("people-detail.password.sent", p.Email ?? Name) : Loc.T("people-detail.password.not_sent"),
                    ok.Value.EmailSent ? ToastKind.Success : ToastKind.Warning);
            else Toast.Show(r.ErrorMessage ?? Loc.T("people-detail.action_failed"), ToastKind.Error);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ChangePhoto()
    {
        if (Person is not { } p || IsBusy) return;
        if (await Files.PickImageAsync() is not { } picked) return;
        if (PersonDetailImages.PrepareUpload(picked.Bytes) is not { } upload)
        {
            Toast.Show(Loc.T("people-detail.photo.unreadable"), ToastKind.Error);
            return;
        }
        await SendPhotoAsync(p, upload.Base64, upload.ContentType);
    }

    /// <summary>Sends a prepared photo (base64 JPEG) as the person's picture.</summary>
    public async Task SendPhotoAsync(HubPerson p, string base64, string contentType)
    {
        IsBusy = true;
        try
        {
            var r = await Manage.CallAsync<PhotoResponse>("people.generate-photo", new { userId = p.UserId, base64, contentType });
            if (r is ApiResult<PhotoResponse>.Ok { Value.Ok: true } ok)
            {
                p.AvatarUrl = ok.Value.AvatarUrl;
                await LoadAvatarAsync();
                Events.Raise(AppEvents.PeopleChanged);
                Toast.Show(Loc.T("people-detail.photo.saved"), ToastKind.Success);
            }
            else Toast.Show(r.ErrorMessage ?? Loc.T("people-detail.action_failed"), ToastKind.Error);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task RemovePhoto()
    {
        if (Person is not { } p || IsBusy || !HasAvatar) return;
        IsBusy = true;
        try
        {
            var r = await Manage.CallAsync<PhotoResponse>("people.remove-photo", new { userId = p.UserId });
            if (r is ApiResult<PhotoResponse>.Ok { Value.Ok: true })
            {
                p.AvatarUrl = null;
                Avatar = null;
                Events.Raise(AppEvents.PeopleChanged);
            }
            else Toast.Show(r.ErrorMessage ?? Loc.T("people-detail.action_failed"), ToastKind.Error);
        }
        finally { IsBusy = false; }
    }
}
