/*
 * Turns raw server rows for kiosk terminals into display-ready view models. TerminalRow wraps a
 * TerminalWire with brand and location names, and derives online, offline or never-seen status
 * from the latest heartbeat measured against its own Now, so updating Heartbeat or Now re-raises
 * the dependent labels. Each row owns a list of FeatureToggle objects: ApplyServerFeatures writes
 * a server map into them quietly, and only changes made outside that path reach a toggle's
 * OnUserToggle handler. Toggles read the owner's FeaturesKnown and IsSaving, and the owner pushes
 * changes to those flags down to them. TerminalFeaturesWire reads the stored feature JSON into a
 * bool map and builds a patch object with one key changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using Material.Icons;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.Admin.Terminals;

/// <summary>
/// One kiosk terminal: an identity, a site, a type, and its last heartbeat.
/// </summary>
public sealed partial class TerminalRow : ObservableObject
{
    /// <summary>
    /// The names are passed in rather than looked up from the wire ids, so a row shows whatever was
    /// resolved when it was built, and either may be null.
    /// </summary>
    public TerminalRow(TerminalWire wire, string? brandName, string? locationName)
    {
        Wire         = wire;
        BrandName    = brandName;
        LocationName = locationName;
    }

    public TerminalWire Wire { get; }

    public string  Id    => Wire.Id;
    /// <summary>
    /// The null-forgiving operator holds because the whitespace check has already excluded null;
    /// null, empty and blank names all show the localized placeholder.
    /// </summary>
    public string  Name  => string.IsNullOrWhiteSpace(Wire.Name) ? Loc.T("admin-terminals.unnamed") : Wire.Name!;
    /// <summary>
    /// Derived from Name with invariant lowercasing, so the sort key does not depend on the current
    /// culture and unnamed terminals sort by the placeholder text.
    /// </summary>
    public string  SortName => Name.ToLowerInvariant();
    public string  Email => string.IsNullOrWhiteSpace(Wire.Email) ? Loc.T("admin-terminals.no_email") : Wire.Email!;

    public string? BrandName    { get; }
    public string? LocationName { get; }

    /// <summary>
    /// Falls back only when LocationName is null; an empty or blank name is shown as it is, unlike
    /// Name and Email, which also treat blank as missing.
    /// </summary>
    public string SiteLabel => LocationName ?? Loc.T("admin-terminals.no_site");
    public bool   HasBrand  => !string.IsNullOrWhiteSpace(BrandName);

    public string TypeKey => Wire.Type ?? "";

    /// <summary>
    /// The three known types get localized labels, and null or empty gets the unknown label; any
    /// other value, including a blank one, is shown raw, so a type of "kiosk" displays as "kiosk".
    /// </summary>
    public string TypeLabel => Wire.Type switch
    {
        "attendance"  => Loc.T("admin-terminals.type.attendance"),
        "observation" => Loc.T("admin-terminals.type.observation"),
        "onsite"      => Loc.T("admin-terminals.type.onsite"),
        "" or null    => Loc.T("admin-terminals.type.unknown"),
        var other     => other
    };

    public bool IsAttendance => Wire.Type == "attendance";
    public bool IsOnsite     => Wire.Type == "onsite";

    /// <summary>
    /// Attendance, null and any unrecognised type all share the Cellphone icon; only observation
    /// and onsite have icons of their own.
    /// </summary>
    public MaterialIconKind TypeIcon => Wire.Type switch
    {
        "observation" => MaterialIconKind.Visibility,
        "onsite"      => MaterialIconKind.AccountHardHat,
        _             => MaterialIconKind.Cellphone
    };

    // ---- Heartbeat -------------------------------------------------------

    // A heartbeat older than OnlineWindow means the terminal is offline.
    // Advancing Now re-evaluates the status without refetching.
    private DateTimeOffset? LastSeen => Heartbeat?.UpdatedAt;

    /// <summary>
    /// The window check is strict: a heartbeat at 10:00:00 is online at 10:09:59 and offline at
    /// 10:10:00. A heartbeat stamped later than Now gives a negative age and counts as online.
    /// </summary>
    public bool IsOnline =>
        LastSeen is { } seen && (Now - seen) < OnlineWindow;

    /// <summary>
    /// A heartbeat with no UpdatedAt counts as never seen, even if it reports a battery level;
    /// together with the two lines below this makes exactly one of online, never seen and offline
    /// true.
    /// </summary>
    public bool IsNeverSeen => LastSeen is null;
    public bool IsOffline   => !IsOnline && !IsNeverSeen;

    public string StatusLabel => IsOnline     ? Loc.T("admin-terminals.status.online")
                               : IsNeverSeen ? Loc.T("admin-terminals.status.never")
                                             : Loc.T("admin-terminals.status.offline");

    /// <summary>
    /// Uses the same Now as IsOnline, so the relative text and the status move together when Now is
    /// advanced.
    /// </summary>
    public string LastSeenLabel => LastSeen is not { } seen ? Loc.T("admin-terminals.last_seen.never")
                                                            : Ago(Now - seen);

    public string LastSeenExact => LastSeen is not { } seen
        ? Loc.T("admin-terminals.last_seen.never")
        : Formats.DateAndTime(seen);

    /// <summary>
    /// Low means a known level under 20 and Charging not true, so a null Charging counts as not
    /// charging: a level of 19 with unknown charging is low, while 20 is not.
    /// </summary>
    public bool IsBatteryLow =>
        Heartbeat is { Battery: { } b and < 20 } && Heartbeat.Charging != true;

    /// <summary>
    /// The level b is passed to the localized text as its argument; the charging wording is used
    /// only when Charging is explicitly true.
    /// </summary>
    public string BatteryLabel => Heartbeat?.Battery is not { } b
        ? Loc.T("admin-terminals.battery.unknown")
        : Heartbeat.Charging == true
            ? Loc.T("admin-terminals.battery.charging", b)
            : Loc.T("admin-terminals.battery.level", b);

    public bool HasBattery => Heartbeat?.Battery is not null;

    // Shorter form for the compact badge.
    public string BatteryShort => Heartbeat?.Battery is not { } b ? ""
        : Heartbeat.Charging == true ? Loc.T("admin-terminals.battery.short_charging", b)
        : Loc.T("admin-terminals.battery.level", b);

    public bool   HasVersion    => !string.IsNullOrWhiteSpace(Heartbeat?.AppVersion);
    /// <summary>
    /// The null-forgiving operators hold because HasVersion is true only when both Heartbeat and
    /// AppVersion are non-blank.
    /// </summary>
    public string VersionLabel  => HasVersion ? Heartbeat!.AppVersion! : Loc.T("admin-terminals.version.unknown");

    private static string Ago(TimeSpan age)
    {
        // A negative age, from a heartbeat later than Now, is clamped to zero and shows as now;
        // fractions are truncated, so 59.9 minutes gives 59.
        var minutes = (int)Math.Max(0, age.TotalMinutes);
        // Hours and days are whole-number divisions: 90 minutes gives 1 hour, 1439 gives 23 hours,
        // and 2880 gives 2 days.
        return minutes switch
        {
            < 1    => Loc.T("admin-terminals.ago.now"),
            < 60   => Loc.T("admin-terminals.ago.minutes", minutes),
            < 1440 => Loc.T("admin-terminals.ago.hours", minutes / 60),
            _      => Loc.T("admin-terminals.ago.days", minutes / 1440)
        };
    }

    // A heartbeat older than this counts as offline.
    public static readonly TimeSpan OnlineWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Replaced wholesale by ApplyServerFeatures with the map reference it receives; it is empty
    /// until then.
    /// </summary>
    public Dictionary<string, bool> FeatureMap { get; private set; } = new();

    /// <summary>
    /// The toggles themselves; FeaturesOn, FeaturesSummary and the owner-state fan-out below all
    /// work over whatever this list holds.
    /// </summary>
    public List<FeatureToggle> Features { get; } = new();

    /// <summary>
    /// The generated Heartbeat property raises change events for every heartbeat-derived member
    /// listed here, so assigning a new heartbeat refreshes the whole card at once.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOnline), nameof(IsNeverSeen), nameof(IsOffline),
                             nameof(StatusLabel), nameof(LastSeenLabel), nameof(BatteryLabel),
                             nameof(HasBattery), nameof(IsBatteryLow), nameof(VersionLabel), nameof(HasVersion),
                             nameof(LastSeenExact), nameof(BatteryShort))]
    private TerminalHeartbeatWire? _heartbeat;

    /// <summary>
    /// True once the feature state has been applied from the server.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FeaturesSummary))]
    private bool _featuresKnown;

    /// <summary>
    /// True while a toggle for this terminal is being saved.
    /// </summary>
    [ObservableProperty] private bool _isSaving;

    /// <summary>
    /// Only the status and last-seen text depend on elapsed time, so advancing Now re-notifies just
    /// those members; battery, version and LastSeenExact stay as they are. It starts at the UTC
    /// time of construction.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOnline), nameof(IsNeverSeen), nameof(IsOffline),
                             nameof(StatusLabel), nameof(LastSeenLabel))]
    private DateTimeOffset _now = DateTimeOffset.UtcNow;

    /// <summary>
    /// IsKnown and CanToggle on each toggle read this flag from the owner rather than holding their
    /// own state, so every change has to be pushed to each toggle.
    /// </summary>
    partial void OnFeaturesKnownChanged(bool value)
    {
        foreach (var toggle in Features)
            toggle.NotifyOwnerState();
    }

    /// <summary>
    /// Same fan-out for IsSaving, which disables every toggle of this terminal while a save is in
    /// progress.
    /// </summary>
    partial void OnIsSavingChanged(bool value)
    {
        foreach (var toggle in Features)
            toggle.NotifyOwnerState();
    }

    /// <summary>
    /// Recounted on every read; the row does not observe the toggles, so a change to IsOn does not
    /// re-raise this by itself.
    /// </summary>
    public int    FeaturesOn    => Features.Count(f => f.IsOn);
    /// <summary>
    /// Shows counts only once FeaturesKnown is true; for example, 3 of the 8 keys on reads as a
    /// summary of 3 and 8.
    /// </summary>
    public string FeaturesSummary => FeaturesKnown
        ? Loc.T("admin-terminals.features.summary", FeaturesOn, Features.Count)
        : Loc.T("admin-terminals.features.summary_unknown");

    /// <summary>
    /// Callers raise this after a toggle's IsOn changes, since FeaturesSummary depends on values
    /// the row does not watch.
    /// </summary>
    public void NotifyFeaturesChanged() => OnPropertyChanged(nameof(FeaturesSummary));

    /// <summary>
    /// Applies the server's feature map to the toggles without triggering a
    /// save. A key missing from the map is shown as off.
    /// </summary>
    public void ApplyServerFeatures(Dictionary<string, bool> map)
    {
        // Keeps the map that was passed in, without copying it.
        FeatureMap = map;
        // A key absent from the map is set to false, and keys in the map that have no toggle are
        // ignored.
        foreach (var toggle in Features)
            toggle.SetQuietly(map.GetValueOrDefault(toggle.Key));
        // Set only after every toggle holds its server value, so the toggles become enabled
        // already showing their final state.
        FeaturesKnown = true;
        // Needed because the generated setter raises nothing when FeaturesKnown is already true,
        // which would leave the summary stale after a second server apply.
        NotifyFeaturesChanged();
    }
}

/// <summary>
/// One on/off feature of a terminal.
/// </summary>
public sealed partial class FeatureToggle : ObservableObject
{
    /// <summary>
    /// The set of feature keys the Icon switch and the localization keys are written for.
    /// </summary>
    public static readonly string[] Keys =
        ["ratio", "mood", "allergy", "tts", "incident", "medication", "lockdown", "personal_care"];

    public FeatureToggle(TerminalRow owner, string key, bool isOn)
    {
        Owner = owner;
        Key   = key;
        // Assigns the backing field directly, so OnIsOnChanged does not run and construction never
        // triggers a save.
        _isOn = isOn;
    }

    public TerminalRow Owner { get; }
    public string Key { get; }

    // "admin-terminals.feature.{key}.title|body" — the Key is the namespace.
    public string Title => Loc.T($"admin-terminals.feature.{Key}.title");
    public string Description => Loc.T($"admin-terminals.feature.{Key}.body");

    public bool IsLockdown => Key == "lockdown";

    /// <summary>
    /// Any key outside Keys falls back to the Tablet icon.
    /// </summary>
    public MaterialIconKind Icon => Key switch
    {
        "ratio"     => MaterialIconKind.AccountMultiple,
        "mood"      => MaterialIconKind.EmoticonHappyOutline,
        "allergy"   => MaterialIconKind.Warning,
        "tts"       => MaterialIconKind.VolumeHigh,
        "incident"  => MaterialIconKind.Bandage,
        "medication" => MaterialIconKind.Pill,
        "lockdown"  => MaterialIconKind.LockOutline,
        "personal_care" => MaterialIconKind.HandHeart,
        _           => MaterialIconKind.Tablet
    };

    [ObservableProperty] private bool _isOn;

    /// <summary>True once the owner's feature state is known.</summary>
    public bool IsKnown => Owner.FeaturesKnown;
    /// <summary>
    /// False until the server state has been applied and while the owner is saving, so the user
    /// cannot change a toggle whose current value is unknown or whose save is in flight.
    /// </summary>
    public bool CanToggle => Owner.FeaturesKnown && !Owner.IsSaving;
    /// <summary>
    /// Called by the owner when FeaturesKnown or IsSaving change, because these two properties read
    /// owner state that this object cannot observe.
    /// </summary>
    internal void NotifyOwnerState()
    {
        OnPropertyChanged(nameof(IsKnown));
        OnPropertyChanged(nameof(CanToggle));
    }

    /// <summary>
    /// Separate from the owner's IsSaving; CanToggle reads only the owner's flag.
    /// </summary>
    [ObservableProperty] private bool _isSaving;

    // Invoked when IsOn changes outside SetQuietly. Null leaves the change unsaved.
    public Func<FeatureToggle, bool, System.Threading.Tasks.Task>? OnUserToggle { get; set; }

    // Set while SetQuietly applies a server value, so no save is triggered.
    internal bool Suppress;

    /// <summary>
    /// Apply the server's value without invoking OnUserToggle.
    /// </summary>
    internal void SetQuietly(bool value)
    {
        // The generated IsOn setter calls OnIsOnChanged synchronously, so the handler sees
        // Suppress set; if value equals the current IsOn, no change callback runs at all.
        Suppress = true;
        IsOn = value;
        Suppress = false;
    }

    partial void OnIsOnChanged(bool value)
    {
        // Returns without saving for server-applied values and when no handler has been attached.
        if (Suppress || OnUserToggle is null) return;
        // Runs after the new value is stored, so the handler sees IsOn already equal to value; the
        // setter does not wait for the returned task.
        OnUserToggle(this, value);
    }
}

/// <summary>
/// Raw terminal row as returned by the server.
/// </summary>
public sealed class TerminalWire
{
    [JsonPropertyName("id")]          public string  Id        { get; set; } = "";
    [JsonPropertyName("name")]        public string? Name      { get; set; }
    [JsonPropertyName("brand_id")]    public string? BrandId   { get; set; }
    [JsonPropertyName("location_id")] public string? LocationId { get; set; }
    [JsonPropertyName("email")]       public string? Email     { get; set; }
    [JsonPropertyName("type")]        public string? Type      { get; set; }
    [JsonPropertyName("user_id")]     public string? UserId    { get; set; }
    [JsonPropertyName("created_at")]  public DateTimeOffset? CreatedAt { get; set; }
}

/// <summary>
/// Response envelopes: each list defaults to empty, so a missing key reads as no items rather than
/// null.
/// </summary>
public sealed class TerminalsListResponse
{
    [JsonPropertyName("terminals")] public List<TerminalWire> Terminals { get; set; } = [];
}

public sealed class TerminalsBrandsResponse
{
    [JsonPropertyName("brands")] public List<Models.HubBrand> Brands { get; set; } = [];
}

public sealed class TerminalsLocationsResponse
{
    [JsonPropertyName("locations")] public List<Models.HubLocation> Locations { get; set; } = [];
}

/// <summary>
/// Latest heartbeat reported by a terminal: battery, app build, and when it
/// last arrived.
/// </summary>
public sealed class TerminalHeartbeatWire
{
    /// <summary>
    /// UpdatedAt is the only field the online status uses; battery, charging and version feed just
    /// the badges and labels.
    /// </summary>
    [JsonPropertyName("terminal_id")] public string         TerminalId { get; set; } = "";
    [JsonPropertyName("battery")]    public int?           Battery    { get; set; }
    [JsonPropertyName("charging")]   public bool?          Charging   { get; set; }
    [JsonPropertyName("app_version")] public string?        AppVersion { get; set; }
    [JsonPropertyName("updated_at")] public DateTimeOffset? UpdatedAt  { get; set; }
}

/// <summary>
/// A terminal's stored feature flags.
/// </summary>
public sealed class TerminalFeaturesWire
{
    [JsonPropertyName("id")]       public string   Id       { get; set; } = "";
    /// <summary>
    /// Kept as a raw JsonElement so any stored shape deserializes; ToMap and WithKey decide how
    /// each shape is read.
    /// </summary>
    [JsonPropertyName("features")] public JsonElement? Features { get; set; }

    public Dictionary<string, bool> ToMap()
    {
        var map = new Dictionary<string, bool>();
        // An absent or non-object value gives an empty map, which ApplyServerFeatures then shows
        // as every toggle off.
        if (Features is not { } element || element.ValueKind != JsonValueKind.Object) return map;
        foreach (var prop in element.EnumerateObject())
        {
            // Only a JSON true or the exact string "true" counts as on; "True", 1, false and null
            // are all off. If a name repeats, the last occurrence wins.
            map[prop.Name] = prop.Value.ValueKind switch
            {
                JsonValueKind.True               => true,
                JsonValueKind.String  when prop.Value.GetString() == "true" => true,
                _ => false,
            };
        }
        return map;
    }

    /// <summary>
    /// Copy of the fetched `features` map with <paramref name="key"/> set, ready
    /// to PATCH. Starts from an empty object when `features` is absent or null;
    /// null when it holds anything other than an object.
    /// </summary>
    public JsonObject? WithKey(string key, bool on)
    {
        // Re-parsing the raw text gives an independent mutable copy, so every other stored key is
        // kept and the fetched element is left unchanged; arrays, strings and numbers give null.
        JsonObject? obj = Features is not { } element
            ? new JsonObject()
            : element.ValueKind switch
            {
                JsonValueKind.Object    => JsonNode.Parse(element.GetRawText()) as JsonObject,
                JsonValueKind.Undefined => new JsonObject(),
                JsonValueKind.Null      => new JsonObject(),
                _                       => null
            };
        // Null tells the caller there is no object to merge the change into.
        if (obj is null) return null;
        // Adds or overwrites the key as a JSON boolean: {"mood":true,"tts":"true"} with ("tts",
        // false) becomes {"mood":true,"tts":false}.
        obj[key] = on;
        return obj;
    }
}
