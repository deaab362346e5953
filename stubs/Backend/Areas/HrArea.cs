using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZalvoVo.Backend.Areas;

/// <summary>
/// Attendance and HR: the <c>hr-actions</c> function (<c>list-staff</c>, <c>list-absence</c>,
/// <c>list-absence-history</c>, <c>decide-absence</c>, <c>delete-absence</c>, <c>get-salary</c>,
/// <c>update-salary</c>), <c>hr-notify-targets</c>, <c>send-push</c> (to the outbox),
/// <c>staff-ratios</c> (this week's staff:children per brand and session, from
/// <c>staff_attendance</c> and <c>attendance</c>), and the row rules of <c>absence_requests</c>,
/// <c>staff_attendance</c>, <c>staff_salary_settings</c> and <c>salary_adjustments</c>.
/// <para>
/// Dates and times in seed.d/hr.json may be written relative to the start: <c>today</c>,
/// <c>today-2</c>, <c>today+20</c>, <c>week+1</c> (this week's Tuesday), <c>month-1</c> (the first
/// of last month), each optionally followed by a local time (<c>today 08:05</c>).
/// </para>
/// </summary>
public sealed class HrArea : IArea
{
    private static readonly string[] StaffRoles = ["admin", "support", "hr", "staff"];
    private static readonly string[] Decisions = ["approved", "approved_with_guidance", "denied"];
    private static readonly string[] DayKeys = ["mon", "tue", "wed", "thu", "fri"];

    private static readonly (string Table, string[] Columns)[] RelativeColumns =
    [
        ("staff_attendance", ["date", "arrived_at", "departed_at"]),
        ("attendance", ["date", "arrived_at", "departed_at"]),
        ("absence_requests", ["start_date", "end_date", "created_at", "decided_at"]),
        ("salary_adjustments", ["period_month"]),
    ];

    public void Map(Registry r)
    {
        var store = r.Store;
        r.PrimaryKey("staff_salary_settings", "user_id");
        FixRelative(store);

        // Staff see their own requests and pay; HR and admins see everyone's (support reads pay).
        r.Scope("absence_requests", (c, row) => !c.IsAnon && (c.Has("hr", "admin") || Store.Text(row["staff_id"]) == c.UserId));
        r.Scope("staff_salary_settings", (c, row) => !c.IsAnon && (c.Has("hr", "admin", "support") || Store.Text(row["user_id"]) == c.UserId));
        r.Scope("salary_adjustments", (c, row) => !c.IsAnon && (c.Has("hr", "admin", "support") || Store.Text(row["user_id"]) == c.UserId));
        r.Scope("staff_attendance", (c, _) => !c.IsAnon && !CoreArea.IsFamily(c));

        // A new request waits for a decision (the column's default).
        store.Changed += ch =>
        {
            if (ch is { Table: "absence_requests", Type: "INSERT", Record: { } rec } && rec["status"] is null)
                store.Update("absence_requests", x => Store.Text(x["id"]) == Store.Text(rec["id"]), new JsonObject { ["status"] = "pending" });
        };

        r.Function("hr-notify-targets", c => new JsonObject
        {
            ["userIds"] = Array(c.Store.Where("profiles", p => CoreArea.RolesOf(p).Any(x => x is "hr" or "admin"))
                .Select(p => (JsonNode)Store.Text(p["user_id"])!)),
        });
        r.Function("send-push", SendPush);
        r.Function("staff-ratios", Ratios);

        r.Action("hr-actions", "list-staff", c => Gate(c, "hr", "admin", "support") ?? new JsonObject
        {
            ["staff"] = Array(Staff(c.Store).Select(p => (JsonNode)new JsonObject
            {
                ["userId"] = Store.Text(p["user_id"]),
                ["name"] = Name(p),
                ["brandId"] = Store.Text(p["brand_id"]),
            })),
        });
        r.Action("hr-actions", "list-absence", c => Gate(c, "hr", "admin", "support") ?? Requests(c.Store, pending: true));
        r.Action("hr-actions", "list-absence-history", c => Gate(c, "hr", "admin", "support") ?? Requests(c.Store, pending: false));
        r.Action("hr-actions", "decide-absence", Decide);
        r.Action("hr-actions", "delete-absence", c =>
        {
            if (!c.Has("admin")) return c.Error(403, "Only admins can delete absence requests");
            var id = c.Str("id");
            return c.Store.Delete("absence_requests", x => Store.Text(x["id"]) == id).Count > 0
                ? c.Ok() : c.Fail("That request no longer exists");
        });
        r.Action("hr-actions", "get-salary", c => Gate(c, "hr", "admin", "support") ?? new JsonObject
        {
            ["settings"] = c.Store.Find("staff_salary_settings", "user_id", c.Str("userId")),
        });
        r.Action("hr-actions", "update-salary", UpdateSalary);
    }

    /// <summary>A 403 unless the caller holds one of the roles; null when they may go on.</summary>
    private static object? Gate(Ctx c, params string[] roles)
        => c.Has(roles) ? null : c.Error(403, "Only HR, support and admins can see staff records");

    private static List<JsonObject> Staff(Store store)
        => store.Where("profiles", p => CoreArea.RolesOf(p).Any(StaffRoles.Contains) && Store.Text(p["status"]) is null or "active")
            .OrderBy(Name, StringComparer.OrdinalIgnoreCase).ToList();

    private static string Name(JsonObject p) => Store.Text(p["full_name"]) ?? Store.Text(p["display_name"]) ?? Store.Text(p["email"]) ?? "";

    private static JsonObject Requests(Store store, bool pending)
    {
        var names = store.All("profiles").ToDictionary(p => Store.Text(p["user_id"]) ?? "", Name);
        var rows = store.Where("absence_requests", x => (Store.Text(x["status"]) is null or "pending") == pending);
        rows = pending
            ? rows.OrderBy(x => Store.Text(x["created_at"]), StringComparer.Ordinal).ToList()
            : rows.OrderByDescending(x => Store.Text(x["decided_at"]) ?? Store.Text(x["created_at"]), StringComparer.Ordinal).ToList();
        return new JsonObject
        {
            ["requests"] = Array(rows.Select(x => (JsonNode)new JsonObject
            {
                ["id"] = Store.Text(x["id"]),
                ["staffId"] = Store.Text(x["staff_id"]),
                ["staffName"] = names.GetValueOrDefault(Store.Text(x["staff_id"]) ?? ""),
                ["type"] = Store.Text(x["type"]),
                ["status"] = Store.Text(x["status"]) ?? "pending",
                ["startDate"] = Store.Text(x["start_date"]),
                ["endDate"] = Store.Text(x["end_date"]),
                ["sickDays"] = x["sick_days"]?.DeepClone(),
                ["reason"] = Store.Text(x["reason"]),
                ["guidanceNote"] = Store.Text(x["guidance_note"]),
                ["createdAt"] = Store.Text(x["created_at"]),
                ["decidedAt"] = Store.Text(x["decided_at"]),
            })),
        };
    }

    /// <summary><c>{id, status, guidanceNote?}</c>: decides a pending request and pushes the answer to its requester.</summary>
    private static object Decide(Ctx c)
    {
        if (!c.Has("hr", "admin")) return c.Error(403, "Only HR and admins can decide absence requests");
        var id = c.Str("id");
        var status = c.Str("status");
        var note = c.Str("guidanceNote")?.Trim();
        if (!Decisions.Contains(status)) return c.Fail("Unknown decision");
        if (status == "approved_with_guidance" && string.IsNullOrEmpty(note)) return c.Fail("Guidance needs a note");
        if (c.Store.Find("absence_requests", "id", id) is not { } request) return c.Fail("That request no longer exists");
        if (Store.Text(request["status"]) is not (null or "pending")) return c.Fail("That request has already been decided");

        c.Store.Update("absence_requests", x => Store.Text(x["id"]) == id, new JsonObject
        {
            ["status"] = status,
            ["guidance_note"] = string.IsNullOrEmpty(note) ? null : note,
            ["decided_at"] = Store.Now(),
            ["decided_by"] = c.UserId,
        });
        var staff = c.Store.Find("profiles", "user_id", Store.Text(request["staff_id"]));
        c.Outbox.Send("push", Store.Text(staff?["email"]) ?? Store.Text(request["staff_id"]) ?? "",
            $"Absence request {status!.Replace('_', ' ')}: {Store.Text(request["start_date"])} to {Store.Text(request["end_date"])}");
        return c.Ok();
    }

    /// <summary><c>{userId, settings:{pay_type, pay_rate, daily_rate, hours_per_day, days_per_week, ssp_enabled}}</c>.</summary>
    private static object UpdateSalary(Ctx c)
    {
        if (!c.Has("hr", "admin")) return c.Error(403, "Only HR and admins can change pay");
        var userId = c.Str("userId");
        if (userId is null || !Staff(c.Store).Any(p => Store.Text(p["user_id"]) == userId)) return c.Fail("No such staff member");
        if (c["settings"] is not JsonObject settings) return c.Fail("No settings were sent");
        var row = new JsonObject { ["user_id"] = userId, ["updated_at"] = Store.Now() };
        foreach (var col in new[] { "pay_type", "pay_rate", "daily_rate", "hours_per_day", "days_per_week", "ssp_enabled" })
            row[col] = settings[col]?.DeepClone();
        c.Store.Write(tx =>
        {
            var existing = tx.Rows("staff_salary_settings").FirstOrDefault(x => Store.Text(x["user_id"]) == userId);
            if (existing is null) return tx.Insert("staff_salary_settings", row);
            return tx.Update("staff_salary_settings", x => ReferenceEquals(x, existing), row)[0];
        });
        return c.Ok();
    }

    /// <summary><c>{title, message, userIds, type}</c>: one outbox line per person.</summary>
    private static object SendPush(Ctx c)
    {
        var ids = c["userIds"] is JsonArray a ? a.Select(Store.Text).Where(x => x is not null).ToList() : [];
        var text = $"{c.Str("title")}: {c.Str("message")}";
        foreach (var id in ids)
            c.Outbox.Send("push", Store.Text(c.Store.Find("profiles", "user_id", id)?["email"]) ?? id!, text);
        return c.Ok(new { sent = ids.Count });
    }

    /// <summary>
    /// <c>{ok, brands:[{id, name, days:{mon:{am:"S:C", pm:"S:C"}, ...}}]}</c>: for each weekday of
    /// this week and session, the staff of the brand marked in and the brand's children marked in.
    /// </summary>
    private static object Ratios(Ctx c)
    {
        if (!c.Has("admin", "support", "hr")) return c.Error(403, "Unauthorised");
        var today = DateTime.Today;
        var monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        var staffBrand = c.Store.All("profiles").ToDictionary(p => Store.Text(p["user_id"]) ?? "", p => Store.Text(p["brand_id"]));
        var childBrand = c.Store.All("children").ToDictionary(x => Store.Text(x["id"]) ?? "", x => Store.Text(x["brand_id"]));
        static bool In(JsonObject m) => Store.Text(m["status"]) is "present" or "late";
        var staffMarks = c.Store.Where("staff_attendance", In);
        var childMarks = c.Store.Where("attendance", In);

        string Count(List<JsonObject> marks, string key, Dictionary<string, string?> brandOf, string brand, string date, string slot)
            => marks.Where(m => Store.Text(m["date"]) == date && Store.Text(m["time_slot"]) == slot
                                && brandOf.GetValueOrDefault(Store.Text(m[key]) ?? "") == brand)
                .Select(m => Store.Text(m[key])).Distinct().Count().ToString(CultureInfo.InvariantCulture);

        var brands = new JsonArray();
        foreach (var b in c.Store.All("brands").OrderBy(b => Store.Text(b["name"]), StringComparer.OrdinalIgnoreCase))
        {
            var id = Store.Text(b["id"]) ?? "";
            var days = new JsonObject();
            for (var i = 0; i < DayKeys.Length; i++)
            {
                var date = monday.AddDays(i).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                var slots = new JsonObject();
                foreach (var slot in new[] { "am", "pm" })
                    slots[slot] = Count(staffMarks, "staff_id", staffBrand, id, date, slot) + ":" + Count(childMarks, "child_id", childBrand, id, date, slot);
                days[DayKeys[i]] = slots;
            }
            brands.Add(new JsonObject { ["id"] = id, ["name"] = Store.Text(b["name"]), ["days"] = days });
        }
        return c.Ok(new { brands });
    }

    // ----- seed helpers -------------------------------------------------------------------

    private static void FixRelative(Store store)
    {
        foreach (var (table, columns) in RelativeColumns)
            store.Write(tx =>
            {
                foreach (var row in tx.Rows(table))
                    foreach (var col in columns)
                        if (Store.Text(row[col]) is { } t && Relative(t) is { } value)
                            row[col] = value;
                return 0;
            });
    }

    /// <summary><c>today</c>, <c>today-2</c>, <c>week+1</c>, <c>month-1</c> (a date), or with <c> HH:mm</c> (a UTC timestamp); null otherwise.</summary>
    internal static string? Relative(string text)
    {
        var m = Regex.Match(text, @"^(today|week|month)([+-]\d+)?(?: (\d{2}):(\d{2}))?$");
        if (!m.Success) return null;
        var n = m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
        var today = DateTime.Today;
        var day = m.Groups[1].Value switch
        {
            "today" => today.AddDays(n),
            "week" => today.AddDays(-(((int)today.DayOfWeek + 6) % 7) + n),
            _ => new DateTime(today.Year, today.Month, 1).AddMonths(n),
        };
        if (!m.Groups[3].Success) return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var local = day.AddHours(int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)).AddMinutes(int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture));
        return new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local)).ToUniversalTime()
            .ToString("yyyy-MM-dd'T'HH:mm:ss'+00:00'", CultureInfo.InvariantCulture);
    }

    private static JsonArray Array(IEnumerable<JsonNode?> items) => new(items.ToArray());
}
