/*
 * Evaluates PostgREST filter, order and select syntax in memory over JSON rows instead of turning
 * it into SQL, so an operator matches Postgres only as far as its code below does.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZalvoVo.Backend;

/// <summary>
/// The PostgREST query subset the app sends, over <see cref="JsonObject"/> rows: filters
/// (<c>eq neq gt gte lt lte in is like ilike cs cd ov</c>, <c>not.</c>, <c>or=(...)</c>,
/// <c>and(...)</c>), <c>order</c> and <c>select</c> with embeds.
/// </summary>
public static class PgQuery
{
    private static readonly HashSet<string> Reserved = new(StringComparer.Ordinal)
        { "select", "order", "limit", "offset", "on_conflict", "columns", "apikey" };

    // ----- filters -------------------------------------------------------------------------

    public abstract record Cond
    {
        public abstract bool Test(JsonObject row);
    }

    public sealed record Leaf(string Column, bool Negate, string Op, string Value) : Cond
    {
        public override bool Test(JsonObject row)
        {
            var node = Get(row, Column);
            if (Op == "is") return Is(node, Value) != Negate;
            if (node is null) return false;                    // SQL: a comparison with null is never true
            return Match(node) != Negate;
        }

        private bool Match(JsonNode node)
        {
            switch (Op)
            {
                case "eq": return Equal(node, Value);
                case "neq": return !Equal(node, Value);
                case "gt": return Compare(node, Value) > 0;
                case "gte": return Compare(node, Value) >= 0;
                case "lt": return Compare(node, Value) < 0;
                case "lte": return Compare(node, Value) <= 0;
                case "like": return Like(node, Value, false);
                case "ilike": return Like(node, Value, true);
                // match and imatch run the pattern as a .NET regular expression, unlike PostgREST,
                // which hands it to Postgres' POSIX ~ and ~* operators, so POSIX-only syntax such
                // as [[:digit:]] classes does not behave the same here.
                case "match": return Regex.IsMatch(Store.Text(node) ?? "", Value);
                case "imatch": return Regex.IsMatch(Store.Text(node) ?? "", Value, RegexOptions.IgnoreCase);
                case "in": return List(Value).Any(v => Equal(node, v));
                case "cs": return Contains(node, Value);
                // cd holds here only for arrays, and a JSON object value always gives false, while
                // Postgres' <@ on jsonb also tests whether one object is contained in another.
                case "cd": return node is JsonArray a && a.All(x => List(Value).Any(v => Equal(x!, v)));
                case "ov": return node is JsonArray b && b.Any(x => List(Value).Any(v => Equal(x!, v)));
                // The full-text operators only test whether the text holds the value, with its
                // single quotes trimmed, as a substring ignoring case, unlike PostgREST, which
                // builds a Postgres text-search query and matches stemmed lexemes.
                case "fts" or "plfts" or "phfts" or "wfts":
                    return (Store.Text(node) ?? "").Contains(Value.Trim('\''), StringComparison.OrdinalIgnoreCase);
                default: throw new PgError(400, "PGRST100", $"unknown operator \"{Op}\"");
            }
        }
    }

    public sealed record Group(bool Or, bool Negate, List<Cond> Items) : Cond
    {
        public override bool Test(JsonObject row)
            => (Or ? Items.Any(i => i.Test(row)) : Items.All(i => i.Test(row))) != Negate;
    }

    /// <summary>The filters of a query string (everything not reserved) as one AND group.</summary>
    public static Group Filters(IQueryCollection query)
    {
        var all = new List<Cond>();
        foreach (var (key, values) in query)
        {
            if (Reserved.Contains(key)) continue;
            foreach (var value in values)
            {
                if (value is null) continue;
                switch (key)
                {
                    case "or" or "and" or "not.or" or "not.and":
                        all.Add(ParseGroup(key, value));
                        break;
                    default:
                        if (key.Contains('.') && !key.Contains("->")) continue;   // a filter on an embed: not served
                        all.Add(ParseLeaf(key, value));
                        break;
                }
            }
        }
        return new Group(false, false, all);
    }

    /// <summary><c>or</c> / <c>not.and</c> with <c>(a.eq.1,b.is.null,and(...))</c>.</summary>
    private static Group ParseGroup(string name, string body)
    {
        var negate = name.StartsWith("not.", StringComparison.Ordinal);
        var or = name.EndsWith("or", StringComparison.Ordinal);
        body = body.Trim();
        if (!body.StartsWith('(') || !body.EndsWith(')')) throw new PgError(400, "PGRST100", "failed to parse logic tree (" + body + ")");
        var items = new List<Cond>();
        foreach (var part in SplitTop(body[1..^1]))
        {
            var p = part.Trim();
            var paren = p.IndexOf('(');
            var head = paren > 0 ? p[..paren] : "";
            if (head is "and" or "or" or "not.and" or "not.or")
                items.Add(ParseGroup(head, p[paren..]));
            else
            {
                // col.op.value or col.not.op.value; the column may hold "->" but no dots.
                var dot = p.IndexOf('.');
                if (dot <= 0) throw new PgError(400, "PGRST100", "failed to parse filter (" + p + ")");
                items.Add(ParseLeaf(p[..dot], p[(dot + 1)..]));
            }
        }
        return new Group(or, negate, items);
    }

    /// <summary><c>op.value</c> or <c>not.op.value</c> for a column.</summary>
    private static Leaf ParseLeaf(string column, string expr)
    {
        var negate = false;
        if (expr.StartsWith("not.", StringComparison.Ordinal)) { negate = true; expr = expr[4..]; }
        var dot = expr.IndexOf('.');
        if (dot <= 0) throw new PgError(400, "PGRST100", $"failed to parse filter ({expr})");
        var op = expr[..dot];
        // A modifier such as eq(any) or an fts language is not served; strip it.
        if (op.IndexOf('(') is var i and > 0) op = op[..i];
        return new Leaf(column.Trim(), negate, op, expr[(dot + 1)..]);
    }

    /// <summary>Splits on commas outside parentheses, braces, brackets and double quotes.</summary>
    public static List<string> SplitTop(string s)
    {
        var parts = new List<string>();
        var depth = 0;
        var quoted = false;
        var sb = new StringBuilder();
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (c == '\\' && quoted && i + 1 < s.Length) { sb.Append(c).Append(s[++i]); continue; }
            if (c == '"') quoted = !quoted;
            else if (!quoted && c is '(' or '{' or '[') depth++;
            else if (!quoted && c is ')' or '}' or ']') depth--;
            else if (!quoted && depth == 0 && c == ',') { parts.Add(sb.ToString()); sb.Clear(); continue; }
            sb.Append(c);
        }
        if (sb.Length > 0 || parts.Count > 0) parts.Add(sb.ToString());
        return parts;
    }

    /// <summary>The items of <c>(a,b,"c,d")</c>, <c>{a,b}</c> or a JSON array.</summary>
    public static List<string> List(string v)
    {
        v = v.Trim();
        if (v.StartsWith('['))
        {
            try
            {
                return JsonNode.Parse(v) is JsonArray a ? a.Select(x => Store.Text(x) ?? "").ToList() : [];
            }
            catch (JsonException) { }
        }
        if (v.Length >= 2 && (v[0] == '(' && v[^1] == ')' || v[0] == '{' && v[^1] == '}')) v = v[1..^1];
        if (v.Length == 0) return [];
        return SplitTop(v).Select(Unquote).ToList();
    }

    private static string Unquote(string s)
    {
        s = s.Trim();
        if (s.Length >= 2 && s[0] == '"' && s[^1] == '"') s = s[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\");
        return s;
    }

    // ----- values --------------------------------------------------------------------------

    /// <summary>A column's value; <c>col->key</c> / <c>col->>key</c> reach into JSON.</summary>
    public static JsonNode? Get(JsonObject row, string column)
    {
        if (!column.Contains("->")) return row[column];
        var parts = column.Replace("->>", "->").Split("->");
        JsonNode? n = row[parts[0]];
        foreach (var p in parts.Skip(1))
            n = n switch
            {
                JsonObject o => o[p],
                JsonArray a when int.TryParse(p, out var i) && i >= 0 && i < a.Count => a[i],
                _ => null,
            };
        return n;
    }

    private static bool Is(JsonNode? node, string v) => v.ToLowerInvariant() switch
    {
        "null" or "unknown" => node is null || node.GetValueKind() == JsonValueKind.Null,
        "true" => node?.GetValueKind() == JsonValueKind.True,
        "false" => node?.GetValueKind() == JsonValueKind.False,
        _ => throw new PgError(400, "PGRST100", "is. takes null, true, false or unknown"),
    };

    public static bool Equal(JsonNode node, string v)
    {
        switch (node.GetValueKind())
        {
            case JsonValueKind.Number:
                return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                    && node.GetValue<double>() == d;
            case JsonValueKind.True: return v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "t";
            case JsonValueKind.False: return v.Equals("false", StringComparison.OrdinalIgnoreCase) || v == "f";
            case JsonValueKind.String:
                var s = node.GetValue<string>();
                return s == v || (AsTime(s) is { } a && AsTime(v) is { } b && a == b);
            default: return node.ToJsonString() == v;
        }
    }

    public static int Compare(JsonNode node, string v)
    {
        if (node.GetValueKind() == JsonValueKind.Number
            && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
            return node.GetValue<double>().CompareTo(d);
        var s = Store.Text(node) ?? "";
        if (AsTime(s) is { } a && AsTime(v) is { } b) return a.CompareTo(b);
        return string.CompareOrdinal(s, v);
    }

    /// <summary>An ISO date or timestamp as an instant (a bare date or time without offset is UTC).</summary>
    private static DateTimeOffset? AsTime(string s)
        => s.Length >= 10 && char.IsAsciiDigit(s[0]) && s[4] == '-' && s[7] == '-'
           && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t)
            ? t : null;

    private static bool Like(JsonNode node, string pattern, bool ignoreCase)
    {
        var sb = new StringBuilder("^");
        foreach (var c in pattern)
            sb.Append(c switch { '*' or '%' => ".*", '_' => ".", _ => Regex.Escape(c.ToString()) });
        sb.Append('$');
        return Regex.IsMatch(Store.Text(node) ?? "", sb.ToString(),
            RegexOptions.Singleline | (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None));
    }

    /// <summary><c>cs</c>: an array holds every listed item; a JSON object holds the given keys and values.</summary>
    private static bool Contains(JsonNode node, string v)
    {
        if (node is JsonObject o)
        {
            try
            {
                return JsonNode.Parse(v) is JsonObject want
                    && want.All(kv => o[kv.Key] is { } have && JsonNode.DeepEquals(have, kv.Value));
            }
            catch (JsonException) { return false; }
        }
        if (node is not JsonArray a) return false;
        return List(v).All(want => a.Any(x => x is not null && Equal(x, want)));
    }

    // ----- order ---------------------------------------------------------------------------

    /// <summary>Sorts by <c>a.asc,b.desc.nullslast</c> (Postgres' default: nulls last ascending, first descending).</summary>
    public static IEnumerable<JsonObject> Order(IEnumerable<JsonObject> rows, string? order)
    {
        if (string.IsNullOrWhiteSpace(order)) return rows;
        IOrderedEnumerable<JsonObject>? sorted = null;
        foreach (var term in SplitTop(order))
        {
            var bits = term.Trim().Split('.');
            var col = bits[0];
            if (col.Contains('(')) continue;                       // ordering an embed: not served
            var desc = bits.Contains("desc");
            var nullsFirst = bits.Contains("nullsfirst") || (desc && !bits.Contains("nullslast"));
            var cmp = Comparer<JsonObject>.Create((x, y) => CompareRows(Get(x, col), Get(y, col), desc, nullsFirst));
            sorted = sorted is null ? rows.Order(cmp) : sorted.ThenBy(r => r, cmp);
        }
        return sorted ?? rows;
    }

    private static int CompareRows(JsonNode? a, JsonNode? b, bool desc, bool nullsFirst)
    {
        var an = a is null || a.GetValueKind() == JsonValueKind.Null;
        var bn = b is null || b.GetValueKind() == JsonValueKind.Null;
        if (an || bn) return an == bn ? 0 : (an ? -1 : 1) * (nullsFirst ? 1 : -1);
        int c;
        if (a!.GetValueKind() == JsonValueKind.Number && b!.GetValueKind() == JsonValueKind.Number)
            c = a.GetValue<double>().CompareTo(b.GetValue<double>());
        else if (a.GetValueKind() is JsonValueKind.True or JsonValueKind.False)
            c = (a.GetValueKind() == JsonValueKind.True).CompareTo(b!.GetValueKind() == JsonValueKind.True);
        else
            c = Compare(a, Store.Text(b) ?? "");
        return desc ? -c : c;
    }

    // ----- select --------------------------------------------------------------------------

    /// <summary>One item of <c>select=</c>: a column (<c>alias:col</c>), <c>*</c>, or an embed <c>alias:target!hint(items)</c>.</summary>
    public sealed record SelectItem(string? Alias, string Name, string? Hint, bool Inner, List<SelectItem>? Embed)
    {
        public string Key => Alias ?? (Name.Contains("->") ? Name.Split("->").Last().TrimStart('>') : Name);
    }

    public static List<SelectItem> ParseSelect(string? select)
    {
        if (string.IsNullOrWhiteSpace(select)) return [];
        var items = new List<SelectItem>();
        foreach (var raw in SplitTop(select))
        {
            var s = raw.Trim();
            if (s.Length == 0) continue;
            if (s.StartsWith("...", StringComparison.Ordinal)) s = s[3..];   // spread: served as a plain embed
            List<SelectItem>? embed = null;
            var paren = s.IndexOf('(');
            if (paren > 0 && s.EndsWith(')'))
            {
                embed = ParseSelect(s[(paren + 1)..^1]);
                s = s[..paren];
            }
            string? alias = null;
            var colon = s.IndexOf(':');
            if (colon > 0 && (colon + 1 >= s.Length || s[colon + 1] != ':'))
            {
                alias = s[..colon];
                s = s[(colon + 1)..];
            }
            var cast = s.IndexOf("::", StringComparison.Ordinal);
            // A cast such as amount::text is dropped, so the value keeps its stored JSON type in
            // the response, whereas PostgREST casts it.
            if (cast > 0) s = s[..cast];
            string? hint = null;
            var inner = false;
            var bang = s.Split('!');
            s = bang[0];
            foreach (var h in bang.Skip(1))
                if (h is "inner") inner = true;
                else if (h is not "left") hint = h;
            items.Add(new SelectItem(alias, s.Trim(), hint, inner, embed));
        }
        return items;
    }
}

/// <summary>A PostgREST-style error: <c>{code, message, details, hint}</c> with a status.</summary>
public sealed class PgError(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}
