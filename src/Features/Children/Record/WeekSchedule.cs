/*
 * Holds a Monday–Friday booking as morning and afternoon flag arrays, indexed 0–4 in Days order.
 * From reads the server's JSONB object, and ToWire writes the same shape back. Clone and SameAs
 * let an edited copy be compared with the original. Summary renders a localized one-line
 * description.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalvoVo.Desktop.Core.Localization;
using Avalonia.Media;
using Controls = Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

namespace ZalvoVo.Desktop.Features.Children.Record;

/// <summary>Which half of day each weekday is booked in.</summary>
internal sealed class WeekSchedule
{
    public static readonly string[] Days = { "mon", "tue", "wed", "thu", "fri" };

    /// <summary>
    /// Both arrays are indexed by day 0–4; any other index throws IndexOutOfRangeException in every
    /// accessor.
    /// </summary>
    private readonly bool[] _am = new bool[5];
    private readonly bool[] _pm = new bool[5];

    public bool Am(int day) => _am[day];
    public bool Pm(int day) => _pm[day];

    public void Set(int day, bool am, bool pm)
    {
        _am[day] = am;
        _pm[day] = pm;
    }

    public void SetAm(int day, bool on) => _am[day] = on;

    public void SetPm(int day, bool on) => _pm[day] = on;

    public bool IsEmpty => !_am.Any(x => x) && !_pm.Any(x => x);

    /// <summary>
    /// Counts half-days: Monday both slots plus Wednesday morning gives 3.
    /// </summary>
    public int Sessions => _am.Count(x => x) + _pm.Count(x => x);

    public WeekSchedule Clone()
    {
        var copy = new WeekSchedule();
        for (int i = 0; i < 5; i++)
            copy.Set(i, _am[i], _pm[i]);
        return copy;
    }

    public bool SameAs(WeekSchedule other)
    {
        for (int i = 0; i < 5; i++)
        {
            if (_am[i] != other._am[i] || _pm[i] != other._pm[i])
                return false;
        }
        return true;
    }

    /// <summary>Reads the JSONB shape <c>{"mon":{"am":true,"pm":false},…}</c>.</summary>
    public static WeekSchedule From(JsonElement? json)
    {
        var week = new WeekSchedule();
        // Null or non-object JSON yields an all-false week, and a missing or non-object day stays
        // false.
        if (json is not { ValueKind: JsonValueKind.Object })
            return week;

        for (int i = 0; i < 5; i++)
        {
            if (json.Value.TryGetProperty(Days[i], out JsonElement day) && day.ValueKind == JsonValueKind.Object)
                week.Set(i, Truthy(day, "am"), Truthy(day, "pm"));
        }
        return week;
    }

    private static bool Truthy(JsonElement day, string slot)
    {
        // Accepts JSON true or the string "true" in any letter case. Numbers, other strings and a
        // missing slot read as false.
        return day.TryGetProperty(slot, out JsonElement value)
            && (value.ValueKind == JsonValueKind.True
                || (value.ValueKind == JsonValueKind.String
                    && string.Equals(value.GetString(), "true", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>The shape sent back to the server.</summary>
    public Dictionary<string, Dictionary<string, bool>> ToWire()
    {
        // All five days and both slots are always written, false ones included.
        var body = new Dictionary<string, Dictionary<string, bool>>();
        for (int i = 0; i < 5; i++)
            body[Days[i]] = new Dictionary<string, bool> { ["am"] = _am[i], ["pm"] = _pm[i] };
        return body;
    }

    public string Summary()
    {
        var parts = new List<string>();
        for (int i = 0; i < 5; i++)
        {
            string day = Loc.T("child-record.day." + Days[i]);
            if (_am[i] && _pm[i])
                parts.Add(Loc.T("child-record.schedule.both", day));
            else if (_am[i])
                parts.Add(Loc.T("child-record.schedule.am", day));
            else if (_pm[i])
                parts.Add(Loc.T("child-record.schedule.pm", day));
        }
        // Spaces inside each day entry become non-breaking so an entry does not wrap apart.
        // Entries are joined with " · ", and a week with nothing booked gives the "none" text.
        return parts.Count == 0 ? Loc.T("child-record.schedule.none") : string.Join(" · ", parts.Select(p => p.Replace(' ', '\u00A0')));
    }
}
