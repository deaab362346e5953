using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.ViewModels;
using ZalvoVo.Desktop.Features.Panic;

namespace ZalvoVo.Desktop.Features.Home;

/// <summary>
/// What the five semantic colours mean, as opposed to how they paint.
/// </summary>
public enum Tone { Neutral, Teal, Ok, Warn, Err }

/// <summary>Anything that carries a tone; views bind to the Is* flags.</summary>
public abstract class Toned : ViewModelBase
{
    public abstract Tone Tone { get; }

    public bool IsTeal => Tone == Tone.Teal;
    public bool IsOk => Tone == Tone.Ok;
    public bool IsWarn => Tone == Tone.Warn;
    public bool IsErr => Tone == Tone.Err;
    public bool IsNeutral => Tone == Tone.Neutral;
}

/// <summary>A coloured status pill: "2 awaiting", "Finalised", "expires Friday".</summary>
public sealed class Pill : Toned
{
    public Pill(string text, Tone tone)
    { Text = text; Tone = tone; }

    public string Text { get; }
    public override Tone Tone { get; }
}

/// <summary>
/// The destination a tile or attention row opens. The keys are tried in order; the first
/// that resolves is the one opened.
/// </summary>
public sealed class HomeTarget
{
    private readonly string[] _keys;
    private readonly object? _parameter;

    /// <summary>
    /// Detail always carries exactly one key. Page passes its whole key list through.
    /// </summary>
    private HomeTarget(object? parameter, params string[] keys) { _keys = keys; _parameter = parameter; }

    public static HomeTarget Page(params string[] keys) => new(null, keys);
    /// <summary>A detail page opened with its parameter (a child's record).</summary>
    public static HomeTarget Detail(string key, object parameter) => new(parameter, key);

    /// <summary>
    /// Treats every target as available, so tiles are not coloured down when there is
    /// nothing to resolve against.
    /// </summary>
    public static bool AssumeAvailable { get; set; }

    /// <summary>
    /// The first key that resolves here: the tile's link does the same. A hidden page (a detail,
    /// or one reached only from a hub) resolves when the account's roles and capability admit it.
    /// </summary>
    public string? ResolvedKey => _keys.FirstOrDefault(k =>
        FeatureCatalog.Find(k) is { } f && (f.Meta.Hidden ? Admits(f.Meta) : f.IsVisibleTo(Svc.Auth)));

    private static bool Admits(NavFeatureAttribute m) =>
        (m.Roles.Length == 0 || Svc.Auth.HasAny(m.Roles)) && (m.Capability is null || Svc.Auth.Can(m.Capability));

    /// <summary>
    /// Whether anything will open. False colours the tile down so it reads as informational.
    /// </summary>
    public bool IsAvailable => AssumeAvailable || ResolvedKey is not null;

    public void Go()
    {
        // ResolvedKey is recomputed on each read, so the click resolves again. When no key
        // resolves, the click does nothing.
        if (ResolvedKey is not { } key) return;
        // A hidden page is opened over home (Back returns); a visible one is gone to.
        if (_parameter is null && FeatureCatalog.Find(key)?.Meta.Hidden != true) Svc.Nav.GoTo(key);
        else Svc.Nav.Open(key, _parameter);
    }
}

/// <summary>
/// One thing on the home screen that wants attention, in order of urgency. The summary tile
/// says "2 awaiting"; this says whose, since and on which page clears it.
/// </summary>
public sealed class AttentionItem : Toned
{
    private readonly HomeTarget? _target;
    public AttentionItem(Tone tone, MaterialIconKind icon, string title, HomeTarget? target = null)
    {
        Tone = tone; Icon = icon; Title = title;
        _target = target;
        // The command is disabled when there is no target or nothing resolves.
        Open = new RelayCommand(() => _target?.Go(), () => _target?.IsAvailable == true);
    }

    public override Tone Tone { get; }
    public MaterialIconKind Icon { get; }
    public string Title { get; }
    public string? Detail { get; init; }
    public Pill? Pill { get; init; }
    public int Rank { get; init; }

    public bool CanOpen => _target?.IsAvailable == true;
    public IRelayCommand Open { get; }
}

/// <summary>
/// A quick action: a feature key, a title, an icon name and a colour.
/// </summary>
public sealed class QuickLink : Toned
{
    /// <summary>
    /// Used whenever the icon name does not parse, so an unknown name never throws. Enum.TryParse
    /// is case-sensitive here and also accepts numeric strings.
    /// </summary>
    private const MaterialIconKind FallbackIcon = MaterialIconKind.CircleOutline;

    public QuickLink(string key, string title, string icon, Tone tone)
    {
        Key = key; Title = title; Tone = tone;
        Icon = Enum.TryParse(icon, out MaterialIconKind parsed) ? parsed : FallbackIcon;
        Open = new RelayCommand(() => Svc.Nav.GoTo(key));
    }

    public string Key { get; }
    public string Title { get; }
    public MaterialIconKind Icon { get; }
    public override Tone Tone { get; }
    public IRelayCommand Open { get; }
}

/// <summary>
/// The coloured initials badge at the head of a child row. The colour is chosen by name, not
/// position, so a child keeps their colour between loads.
/// </summary>
public sealed class Avatar : Toned
{
    public Avatar(string name)
    {
        Initials = MakeInitials(name);
        // StableHash is never negative, so the index always lies in 0..3.
        Tone = Palette[StableHash(name) % Palette.Length];
    }

    public string Initials { get; }
    public override Tone Tone { get; }

    private static string MakeInitials(string name)
    {
        // Empty entries are dropped, so surrounding or doubled spaces do not count. A blank name
        // gives "?".
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch
        {
            0 => "?",
            1 => parts[0][..1].ToUpperInvariant(),
            _ => (parts[0][..1] + parts[^1][..1]).ToUpperInvariant(),
        };
    }

    // string.GetHashCode is not stable across runs: two children could swap colours between
    // launches, which reads as the data changing when nothing did.
    private static int StableHash(string s)
    {
        // Overflow wraps, since arithmetic is unchecked by default, and the mask clears the sign
        // bit. For "A": 17*31+65 = 592, and 592 % 4 = 0, which is Teal.
        var h = 17; foreach (var c in s) h = h * 31 + c; return h & 0x7FFFFFFF;
    }

    /// <summary>
    /// Changing the order or length of this palette reassigns every child's colour.
    /// </summary>
    private static readonly Tone[] Palette = [Tone.Teal, Tone.Ok, Tone.Warn, Tone.Neutral];
}

/// <summary>
/// One block of a tile's progress bar. Lit or not is carried by <see cref="Segment"/>
/// itself: all blocks share the tile's tone and the ones not reached are simply dim.
/// </summary>
public sealed class Segment : Toned
{
    public Segment(bool lit, Tone tone)
    { Lit = lit; Tone = tone; }

    public bool Lit { get; }
    public override Tone Tone { get; }
}

/// <summary>
/// One of the summary tiles. A tile with nothing in it keeps its label and value and
/// says it's nothing, rather than vanishing.
/// </summary>
public sealed class StatTile : Toned
{
    private readonly HomeTarget? _target;
    private readonly double? _progress;

    /// <remarks>Set once, in <see cref="Progress"/>'s initialiser, and never mutated.</remarks>
    public IReadOnlyList<Segment> Segments { get; private init; } = [];

    public StatTile(string label, string value, MaterialIconKind icon, Tone tone, HomeTarget? target = null)
    {
        // Upper-cased with the current culture, so the label follows the UI language's casing
        // rules.
        Label = label.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
        Value = value; Icon = icon; Tone = tone;
        _target = target;
        Open = new RelayCommand(() => _target?.Go(), () => _target?.IsAvailable == true);
    }

    public string Label { get; }
    public string Value { get; }
    public MaterialIconKind Icon { get; }
    public override Tone Tone { get; }

    public string? Caption { get; init; }
    public Pill? Pill { get; init; }
    public string? Tooltip { get; init; }
    /// <summary>
    /// A run of segments as the fraction that are lit. Twelve blocks, so 90% reads as eleven.
    /// </summary>
    public double? Progress
    {
        get => _progress;
        init
        {
            _progress = value;
            // A null Progress leaves Segments empty, so HasSegments is false.
            if (value is not { } v) return;
            // Out-of-range values are clamped. Math.Round rounds midpoints to even: 0.125 gives
            // 1.5, which becomes 2, and 0.375 gives 4.5, which becomes 4.
            var lit = (int)Math.Round(Math.Clamp(v, 0, 1) * 12);
            // Init accessors run after the constructor, so Tone is already set when the segments
            // copy it.
            Segments = Enumerable.Range(0, 12).Select(i => new Segment(i < lit, Tone)).ToList();
        }
    }

    public bool HasSegments => Segments.Count > 0;

    public IRelayCommand Open { get; }
}

/// <summary>A panic alert, already shaped for display.</summary>
public sealed class PanicRow
{
    /// <remarks>
    /// States who pressed the button, plainly: the note, where there is one, goes on a
    /// second line.
    /// </remarks>
    public PanicRow(PanicAlertRow p)
    {
        Title = Loc.T("home.panic.title", string.IsNullOrWhiteSpace(p.StaffName)
            ? Loc.T("home.panic.someone") : p.StaffName);
        // Line breaks are folded to spaces so the note stays on one second line.
        Note = string.IsNullOrWhiteSpace(p.Note) ? null : p.Note.ReplaceLineEndings(" ");
        // A CreatedAt that does not parse gives an empty When rather than an error.
        When = HomeToday.ParseInstant(p.CreatedAt) is { } at ? Loc.T("home.panic.when", HomeToday.Ago(at)) : "";
        var target = HomeRoutes.Panics;
        // A centre without the panics feature has no view to open an alert in.
        CanOpen = target.IsAvailable;
        // CanOpen is captured once at construction, while the command checks availability itself.
        Open = new RelayCommand(target.Go, () => target.IsAvailable);
    }

    public string Title { get; }
    public string? Note { get; }
    public bool HasNote => Note is not null;
    public string When { get; }

    public bool CanOpen { get; }
    public IRelayCommand Open { get; }
}
