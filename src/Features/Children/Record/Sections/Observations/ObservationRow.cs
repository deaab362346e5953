using System.Text.Json.Serialization;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Config;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;

// Dtos for the child-record "Observations" tab. Missing columns deserialize to null.

/// <summary>An observation — a `public.observations` row. Field names follow the
/// backend columns (<c>child_id</c>, <c>mood_score</c>…).</summary>
public sealed class ObservationRow
{
    /// <summary>
    /// A missing id deserializes to "", not null.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("child_id")] public string? ChildId { get; set; }
    [JsonPropertyName("staff_id")] public string? StaffId { get; set; }

    /// <summary>The practitioner's day — a <c>date</c> column, no time part.</summary>
    [JsonPropertyName("date")] public string? Date { get; set; }

    /// <summary>Free text; see <see cref="ObservationText"/> for the displayed form.</summary>
    [JsonPropertyName("content")] public string? Content { get; set; }

    /// <summary>1–5, or null. The colour follows this.</summary>
    [JsonPropertyName("mood_score")] public int? MoodScore { get; set; }

    [JsonPropertyName("mood_label")] public string? MoodLabel { get; set; }

    /// <summary>`green` / `blue` / `yellow` / `red`. Anything else is shown verbatim.</summary>
    [JsonPropertyName("zone")] public string? Zone { get; set; }

    [JsonPropertyName("curriculum")] public string? Curriculum { get; set; }
    [JsonPropertyName("learning_objective")] public string? LearningObjective { get; set; }
    [JsonPropertyName("food")] public string? Food { get; set; }
    [JsonPropertyName("drink")] public string? Drink { get; set; }
    /// <summary>
    /// This is Day's fallback when `date` is missing or does not parse. The local day can differ
    /// from the UTC date near midnight.
    /// </summary>
    [JsonPropertyName("created_at")] public DateTimeOffset? CreatedAt { get; set; }

    /// <summary>The day this belongs to: the stored <c>date</c>, else the local calendar day
    /// of <c>created_at</c>.</summary>
    [JsonIgnore]
    public DateOnly? Day =>
        ObsDates.ParseDay(Date) ?? (CreatedAt is { } c ? ObsDates.LocalDay(c) : (DateOnly?)null);

    /// <summary>The mood score when it lies in 1–5; null when absent or out of range.</summary>
    [JsonIgnore]
    public int? Score => MoodScore is >= 1 and <= 5 ? MoodScore : null;
}

/// <summary>A `public.attendance` row.</summary>
public sealed class AttendanceRow
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("date")] public string? Date { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("time_slot")] public string? TimeSlot { get; set; }
    [JsonPropertyName("notes")] public string? Notes { get; set; }
}

/// <summary>A `public.child_photos` row.</summary>
public sealed class ChildPhotoRow
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("image_path")] public string? ImagePath { get; set; }
    [JsonPropertyName("image_url")] public string? ImageUrl { get; set; }
    [JsonPropertyName("caption")] public string? Caption { get; set; }
    [JsonPropertyName("created_at")] public DateTimeOffset? CreatedAt { get; set; }

    /// <summary>The display URL: the stored <c>image_url</c>, else a child-photos storage URL
    /// composed from <c>image_path</c>.</summary>
    [JsonIgnore]
    public string? Url
    {
        get
        {
            // A stored image_url wins even when image_path is also set. Whitespace-only counts as
            // absent.
            if (!string.IsNullOrWhiteSpace(ImageUrl)) return ImageUrl;
            if (string.IsNullOrWhiteSpace(ImagePath)) return null;
            // Each segment is escaped on its own so the '/' separators survive, e.g. "a b/c#1.jpg"
            // becomes "a%20b/c%231.jpg". Empty segments from doubled slashes stay empty.
            var path = string.Join('/', ImagePath.Split('/').Select(Uri.EscapeDataString));
            return $"{BackendConfig.Url}/storage/v1/object/public/{Photos.ChildPhotosApi.Bucket}/{path}";
        }
    }

    /// <summary>The photo's local calendar day (the row has no date column).</summary>
    [JsonIgnore]
    public DateOnly? Day => CreatedAt is { } c ? ObsDates.LocalDay(c) : null;
}

/// <summary>A `public.mood_checkins` row — a 5-state mood record.</summary>
public sealed class MoodCheckinRow
{
    /// <summary>
    /// Score accepts the five words in any letter case, e.g. "Great" gives 5, and trims nothing, so
    /// " ok" gives null.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("child_id")] public string? ChildId { get; set; }

    /// <summary>Free text — `great`, `good`, `ok`, `low`, `sad`, …</summary>
    [JsonPropertyName("mood")] public string? Mood { get; set; }

    [JsonPropertyName("emoji")] public string? Emoji { get; set; }
    /// <summary>
    /// This drives Day; a check-in without `at` has no day.
    /// </summary>
    [JsonPropertyName("at")] public DateTimeOffset? At { get; set; }

    /// <summary>Score derived from the 5-state vocabulary; null for anything else.</summary>
    [JsonIgnore]
    public int? Score => Mood?.ToLowerInvariant() switch
    {
        "great" => 5,
        "good" => 4,
        "ok" => 3,
        "low" => 2,
        "sad" => 1,
        _ => null,
    };

    /// <summary>The local calendar day of <c>at</c>.</summary>
    [JsonIgnore]
    public DateOnly? Day => At is { } a ? ObsDates.LocalDay(a) : null;
}

/// <summary>One refresh's worth of record data for the sub-tabs.</summary>
public sealed class ChildObservationData
{
    /// <summary>
    /// The lists start empty, so a fresh instance has nothing to null-check; a source that failed
    /// can leave its list empty.
    /// </summary>
    public List<ObservationRow> Observations { get; set; } = new();
    public List<ChildPhotoRow> Photos { get; set; } = new();
    public List<MoodCheckinRow> Checkins { get; set; } = new();

    /// <summary>The failure that bars the data body — or null.</summary>
    [JsonIgnore]
    public string? Error { get; set; }

    /// <summary>When showing older data because the last refresh failed. Null = fresh.</summary>
    [JsonIgnore]
    public DateTime? StaleSince { get; set; }

    /// <summary>The photo source failed. Kept apart from <see cref="Error"/> so a photo
    /// outage does not bar the observations body.</summary>
    [JsonIgnore]
    public bool PhotosFailed { get; set; }

    /// <summary>Photos on the same local calendar day as <paramref name="day"/>, oldest first.</summary>
    public List<ChildPhotoRow> PhotosOn(DateOnly? day)
        => day is { } d ? Photos.Where(p => p.Day == d).OrderBy(p => p.CreatedAt).ToList() : [];
}
