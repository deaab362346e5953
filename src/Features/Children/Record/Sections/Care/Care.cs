using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Care;

public sealed record FoodDay(
    DateOnly? Day,
    string Heading,
    IReadOnlyList<string> Foods,
    IReadOnlyList<string> Drinks)
{
    public bool HasFoods => Foods.Count > 0;
    public bool HasDrinks => Drinks.Count > 0;
    public bool IsToday => Day == CareClock.ViewerToday;
}

static class CareLive
{
    /// <summary>
    /// Keyed by slot. Every read and write happens under a lock on this dictionary.
    /// </summary>
    static readonly Dictionary<string, Watcher> Watches = [];

    /// <summary>
    /// Keeps <paramref name="section"/> current while it is on screen, by listening to
    /// <paramref name="table"/> for changes and reloading. Registered over any registration
    /// under the same <paramref name="slot"/>, so re-opening the child's file does not stack a
    /// watcher per open.
    /// </summary>
    public static IDisposable Watch<T>(
        string slot, string table, T section, Func<T, Task> reload) where T : class
    {
        // In design mode a no-op disposable is returned, so callers can always dispose the result.
        if (PageViewModel.DesignMode) return Nothing.Instance;

        lock (Watches)
        {
            // A reopened section replaces the watcher under its slot, so the old one is stopped
            // before the new one is stored.
            if (Watches.TryGetValue(slot, out var stale)) stale.Stop();

            // Weak: a hard reference from the realtime subscription would keep the section alive.
            var weak = new WeakReference<T>(section);
            // Once the section is collected, this returns null and the timer tick skips the await,
            // so nothing reloads.
            var watch = new Watcher(() => weak.TryGetTarget(out var s) ? reload(s) : null);
            watch.Subscription = Svc.Realtime.Subscribe(table, watch.Poke);
            Watches[slot] = watch;
            return new Handle(slot, watch);
        }
    }

    sealed class Handle(string slot, Watcher watch) : IDisposable
    {
        public void Dispose()
        {
            // Remove the slot only if it still holds this handle's watcher. An older handle
            // disposed after a reopen must not unregister the newer watcher.
            lock (Watches)
                if (Watches.TryGetValue(slot, out var cur) && ReferenceEquals(cur, watch))
                    Watches.Remove(slot);
            watch.Stop();
        }
    }

    sealed class Watcher(Func<Task?> reload)
    {
        public IDisposable? Subscription;
        Avalonia.Threading.DispatcherTimer? _debounce;
        bool _stopped;

        /// <summary>One write often arrives as several changes. Reload once at the end rather
        /// than once per change.</summary>
        public void Poke() => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Stop may have run between the change arriving and this post running.
            if (_stopped) return;
            if (_debounce is null)
            {
                _debounce = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                _debounce.Tick += async (_, _) =>
                {
                    // Stop first so the timer fires once per burst, not every 1.5 s.
                    _debounce.Stop();
                    // Stop can land after the timer started but before it ticked.
                    if (_stopped) return;
                    // The handler is async void, so a failed reload is logged here rather than
                    // escaping to the dispatcher.
                    try { if (reload() is { } t) await t; }
                    catch (Exception ex) { Log.Error("child-sec-care: live reload failed", ex); }
                };
            }
            // Restarting on every poke means the reload runs 1.5 s after the last change. For
            // example, changes at 0, 0.5 and 1.0 s give a single reload at 2.5 s.
            _debounce.Stop();
            _debounce.Start();
        });

        public void Stop()
        {
            _stopped = true;
            Subscription?.Dispose();
            Subscription = null;
            // Stop may be called off the UI thread, and the timer is only touched on the UI
            // thread.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => _debounce?.Stop());
        }
    }

    sealed class Nothing : IDisposable
    {
        public static readonly Nothing Instance = new();
        public void Dispose() { }
    }
}

/// <summary>One morning note — what a child arrives with. One note a child a day.
/// The enum values are sleep: well·ok·poorly, mood: happy·ok·unsettled.
/// `child_id` defaults empty.</summary>
public sealed class MorningNote
{
    /// <summary>
    /// Keep in step with the JsonPropertyName names below.
    /// </summary>
    public const string Columns = "id,child_id,date,sleep,mood,breakfast,medication_at_home,note";

    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("child_id")] public string ChildId { get; set; } = "";
    // The calendar day the note is *for*.
    [JsonPropertyName("date")] public string? Date { get; set; }
    [JsonPropertyName("sleep")] public string? Sleep { get; set; }
    [JsonPropertyName("mood")] public string? Mood { get; set; }
    [JsonPropertyName("breakfast")] public bool? Breakfast { get; set; }
    [JsonPropertyName("medication_at_home")] public string? MedicationAtHome { get; set; }
    [JsonPropertyName("note")] public string? Note { get; set; }

    /// <summary>
    /// Whitespace-only medication or note text counts as empty.
    /// </summary>
    [JsonIgnore] public bool IsEmpty =>
        Sleep is null && Mood is null && Breakfast is null
        && string.IsNullOrWhiteSpace(MedicationAtHome) && string.IsNullOrWhiteSpace(Note);

    // Flagged when the child arrived poorly slept, unsettled, without breakfast, with
    // medication given at home, or with a note.
    [JsonIgnore] public bool WorthFlagging =>
        Sleep == MorningKeys.SleepWarn || Mood == MorningKeys.MoodWarn
        || Breakfast == false || !string.IsNullOrWhiteSpace(MedicationAtHome)
        || !string.IsNullOrWhiteSpace(Note);
}

/// <summary>One `child_consent` row. `expires_at` is user-entered and nothing ages a row out
/// centrally, so expiry has to be measured here.</summary>
public sealed class ChildConsentRow
{
    /// <summary>
    /// Keep in step with the JsonPropertyName names below.
    /// </summary>
    public const string Columns = "id,child_id,kind,granted,expires_at,note";

    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("child_id")] public string ChildId { get; set; } = "";
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("granted")] public bool Granted { get; set; }
    /// <summary>
    /// The end day itself is not Expired. ExpiringSoon covers end days before today + 30, so with
    /// today 1 March, 30 March is soon and 31 March is not. With no date, the row is neither
    /// expired nor expiring.
    /// </summary>
    [JsonPropertyName("expires_at")] public string? ExpiresAt { get; set; }
    [JsonPropertyName("note")] public string? Note { get; set; }

    /// <summary>Null when no end date was recorded.</summary>
    [JsonIgnore] public DateOnly? Expiry => CareClock.ParseDay(ExpiresAt);
    /// <summary>Today is past the end date.</summary>
    [JsonIgnore] public bool Expired => Expiry is { } d && d < CareClock.SettingToday;
    /// <summary>Granted and not past its end date.</summary>
    [JsonIgnore] public bool Live => Granted && !Expired;
    /// <summary>Within 30 days of its end.</summary>
    [JsonIgnore] public bool ExpiringSoon => !Expired && Expiry is { } d && d < CareClock.SettingToday.AddDays(30);
}

/// <summary>One `food_drink` row. `date` is the day an entry is *for*.</summary>
public sealed class FoodDrinkRow
{
    [JsonPropertyName("date")] public string? Date { get; set; }
    [JsonPropertyName("food")] public string? Food { get; set; }
    [JsonPropertyName("drink")] public string? Drink { get; set; }

    [JsonIgnore] public DateOnly? Day => CareClock.ParseDay(Date);
}

/// <summary>A guardian's account id linked to a child.</summary>
public sealed class GuardianLinkRow
{
    [JsonPropertyName("user_id")] public string UserId { get; set; } = "";
}

/// <summary>Kinds a child's record can carry. The photo group is one permission in several
/// wordings; the care group is day‑to‑day care.</summary>
public static class ConsentKinds
{
    /// <summary>
    /// Photo kinds come first, then day-to-day kinds.
    /// </summary>
    public static IEnumerable<string> All => Photos.Concat(DayToDay);

    public static readonly string[] Photos =
    ["photos_internal", "photos_display", "photos_social"];

    public static readonly string[] DayToDay =
        ["first_aid", "suncream", "outings", "nappy_care", "emergency_medical"];
}

/// <summary>The staff‑side morning keys.</summary>
public static class MorningKeys
{
    /// <summary>
    /// Must be one of the Sleep values below, or WorthFlagging never matches on sleep.
    /// </summary>
    public const string SleepWarn = "poorly";
    /// <summary>
    /// Must be one of the Mood values below.
    /// </summary>
    public const string MoodWarn = "unsettled";
    public static readonly string[] Sleep = ["well", "ok", "poorly"];
    public static readonly string[] Mood = ["happy", "ok", "unsettled"];
}

/// <summary>Two sections shown side by side when the container is wide, and one above the other
/// when it is not.</summary>
public sealed class CareSplit : Panel
{
    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<CareSplit, double>(nameof(Spacing), 24);
    public static readonly StyledProperty<double> CollapseBelowProperty =
        AvaloniaProperty.Register<CareSplit, double>(nameof(CollapseBelow), 560);
    public static readonly StyledProperty<double> FirstShareProperty =
        AvaloniaProperty.Register<CareSplit, double>(nameof(FirstShare), 0.5);
    public static readonly StyledProperty<double> StackedFirstMaxWidthProperty =
        AvaloniaProperty.Register<CareSplit, double>(nameof(StackedFirstMaxWidth), double.PositiveInfinity);

    /// <summary>
    /// Changing any of these re-runs measure and therefore layout.
    /// </summary>
    static CareSplit() =>
        AffectsMeasure<CareSplit>(SpacingProperty, CollapseBelowProperty, FirstShareProperty,
            StackedFirstMaxWidthProperty);

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    public double CollapseBelow
    {
        get => GetValue(CollapseBelowProperty);
        set => SetValue(CollapseBelowProperty, value);
    }

    public double FirstShare
    {
        get => GetValue(FirstShareProperty);
        set => SetValue(FirstShareProperty, value);
    }

    /// <summary>Caps only the first child when stacked.</summary>
    public double StackedFirstMaxWidth
    {
        get => GetValue(StackedFirstMaxWidthProperty);
        set => SetValue(StackedFirstMaxWidthProperty, value);
    }

    double StackedWidth(Control c, double w) =>
        Children.Count > 0 && c == Children[0] ? Math.Min(w, StackedFirstMaxWidth) : w;

    /// <summary>
    /// A third visible child is never measured and gets an empty rect.
    /// </summary>
    IEnumerable<Control> Shown => Children.Where(c => c.IsVisible).Take(2);

    // Only two visible children read as two sections — otherwise the stacked layout is used, so a
    // single visible child keeps the full width.
    // An unbounded width (a scroll host) stacks rather than measuring Infinity out.
    bool Wide(double w) => !double.IsInfinity(w) && w >= CollapseBelow && Shown.Count() == 2;

    // The first child's share of the width that is left once the gap between them is out,
    // rounded so that what is drawn adds up to exactly the width the panel was given.
    (double First, double Second) Widths(double w)
    {
        // Shares outside 0.2–0.8 are clamped, so neither side can be squeezed to nothing.
        var share = Math.Clamp(FirstShare, 0.2, 0.8);
        // For example, with w = 600, Spacing = 24 and share 0.35: 576 × 0.35 = 201.6 floors to
        // 201, the second gets 375, and 201 + 24 + 375 = 600.
        var first = Math.Floor((w - Spacing) * share);
        // Max guards a width narrower than the gap.
        return (first, Math.Max(0, w - Spacing - first));
    }

    protected override Size MeasureOverride(Size available)
    {
        var w = available.Width;
        var shown = Shown.ToList();
        (double first, double second) = Widths(w);

        if (Wide(w))
        {
            // Unbounded height lets each side report its natural height. The panel takes the
            // taller one.
            shown[0].Measure(new Size(first, double.PositiveInfinity));
            shown[1].Measure(new Size(second, double.PositiveInfinity));
            return new Size(w, Math.Max(shown[0].DesiredSize.Height, shown[1].DesiredSize.Height));
        }

        double height = 0, widest = 0;
        foreach (var c in shown)
        {
            c.Measure(new Size(StackedWidth(c, w), double.PositiveInfinity));
            // The stacked gap is three quarters of Spacing (24 gives 18). It is skipped while
            // nothing above has any height.
            if (height > 0) height += Spacing * 0.75 ;
            height += c.DesiredSize.Height;
            widest = Math.Max(widest, c.DesiredSize.Width);
        }
        // Under an unbounded width, report the widest child rather than Infinity.
        return new Size(double.IsInfinity(w) ? widest : w, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var w = final.Width;
        var shown = Shown.ToList();

        // Hidden and surplus children get an empty rect so they keep no stale position.
        foreach (var c in Children)
            if (!shown.Contains(c)) c.Arrange(new Rect());

        if (Wide(w))
        {
            (double first, double second) = Widths(w);
            shown[0].Arrange(new Rect(0, 0, first, shown[0].DesiredSize.Height));
            shown[1].Arrange(new Rect(first + Spacing , 0, second, shown[1].DesiredSize.Height));
            return final;
        }

        double y = 0;
        foreach (var c in shown)
        {
            if (y > 0) y += Spacing * 0.75;
            // Same width rule as measure, so the first child's cap applies here too.
            c.Arrange(new Rect(0, y, StackedWidth(c, w), c.DesiredSize.Height));
            y += c.DesiredSize.Height;
        }
        return final;
    }
}
