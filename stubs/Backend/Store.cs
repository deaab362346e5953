using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalvoVo.Backend;

/// <summary>One row change, as realtime pushes it.</summary>
public sealed record Change(string Table, string Type, JsonObject? Record, JsonObject? OldRecord, DateTimeOffset At);

/// <summary>
/// The in-memory tables: each a list of <see cref="JsonObject"/> rows, loaded from the seed.
/// One lock guards everything. Rows handed out are copies; writes go through the methods
/// here (or <see cref="Write{T}"/>), which raise <see cref="Changed"/> after the lock is let go.
/// </summary>
public sealed class Store
{
    private readonly Dictionary<string, List<JsonObject>> _tables = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _primaryKeys = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    /// <summary>Raised once per changed row, outside the lock, in the order of the writes.</summary>
    public event Action<Change>? Changed;

    public static string NewId() => Guid.NewGuid().ToString();
    public static string Now() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'+00:00'");

    /// <summary>
    /// Loads <paramref name="seedFile"/> (<c>{"tables": {"name": [rows]}}</c>) and then every
    /// <c>seed.d/*.json</c> beside it, in name order, appending their rows table by table.
    /// </summary>
    public void LoadSeed(string seedFile)
    {
        LoadFile(seedFile);
        var extra = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(seedFile))!, "seed.d");
        if (Directory.Exists(extra))
            foreach (var f in Directory.GetFiles(extra, "*.json").OrderBy(f => f, StringComparer.Ordinal))
                LoadFile(f);
    }

    private void LoadFile(string file)
    {
        var root = JsonNode.Parse(File.ReadAllText(file),
            documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
            as JsonObject ?? throw new InvalidDataException(file + ": not a JSON object");
        if (root["tables"] is not JsonObject tables) return;
        lock (_gate)
            foreach (var (name, rows) in tables)
            {
                var list = Table(name, create: true)!;
                if (rows is JsonArray a)
                    foreach (var r in a)
                        if (r is JsonObject o) list.Add((JsonObject)o.DeepClone());
            }
    }

    // ----- keys ----------------------------------------------------------------------------

    /// <summary>The column a table's rows are known by (default <c>id</c>).</summary>
    public string PrimaryKey(string table)
    {
        lock (_gate) return _primaryKeys.TryGetValue(table, out var k) ? k : "id";
    }

    public void SetPrimaryKey(string table, string column)
    {
        lock (_gate) _primaryKeys[table] = column;
    }

    // ----- reads -----------------------------------------------------------------------------

    public bool HasTable(string table)
    {
        lock (_gate) return _tables.ContainsKey(table);
    }

    public IReadOnlyList<string> TableNames
    {
        get { lock (_gate) return _tables.Keys.ToArray(); }
    }

    /// <summary>Copies of every row (none for an unknown table).</summary>
    public List<JsonObject> All(string table) => Where(table, _ => true);

    /// <summary>Copies of the rows that match.</summary>
    public List<JsonObject> Where(string table, Func<JsonObject, bool> match)
    {
        lock (_gate)
            return Table(table) is { } rows ? rows.Where(match).Select(Copy).ToList() : [];
    }

    /// <summary>A copy of the first row whose <paramref name="column"/> equals the value (text compare).</summary>
    public JsonObject? Find(string table, string column, string? value)
    {
        if (value is null) return null;
        lock (_gate)
            return Table(table)?.FirstOrDefault(r => Text(r[column]) == value) is { } row ? Copy(row) : null;
    }

    // ----- writes ----------------------------------------------------------------------------

    /// <summary>Adds a row (an <c>id</c> and <c>created_at</c> are filled in when absent). Returns a copy.</summary>
    public JsonObject Insert(string table, JsonObject row) => Write(tx => tx.Insert(table, row));

    /// <summary>Merges <paramref name="patch"/> into every matching row. Returns copies of the new rows.</summary>
    public List<JsonObject> Update(string table, Func<JsonObject, bool> match, JsonObject patch)
        => Write(tx => tx.Update(table, match, patch));

    /// <summary>Removes every matching row. Returns copies of the removed rows.</summary>
    public List<JsonObject> Delete(string table, Func<JsonObject, bool> match)
        => Write(tx => tx.Delete(table, match));

    /// <summary>
    /// Runs <paramref name="work"/> under the lock with direct access to the tables, then raises
    /// <see cref="Changed"/> for each change it recorded.
    /// </summary>
    public T Write<T>(Func<Tx, T> work)
    {
        var tx = new Tx(this);
        T result;
        lock (_gate) result = work(tx);
        foreach (var c in tx.Changes)
        {
            try { Changed?.Invoke(c); }
            catch (Exception e) { Console.Error.WriteLine("store: change handler failed: " + e.Message); }
        }
        return result;
    }

    /// <summary>The writes of one <see cref="Write{T}"/> call. Only valid inside it.</summary>
    public sealed class Tx(Store store)
    {
        internal readonly List<Change> Changes = [];

        /// <summary>The live rows (creating the table). Changes to them must be reported with <see cref="Report"/>.</summary>
        public List<JsonObject> Rows(string table) => store.Table(table, create: true)!;

        public string PrimaryKey(string table) => store._primaryKeys.TryGetValue(table, out var k) ? k : "id";

        public void Report(string table, string type, JsonObject? record, JsonObject? old)
            => Changes.Add(new Change(table, type, record is null ? null : Copy(record), old is null ? null : Copy(old), DateTimeOffset.UtcNow));

        public JsonObject Insert(string table, JsonObject row)
        {
            row = Copy(row);
            var pk = PrimaryKey(table);
            if (pk == "id" && row["id"] is null) row["id"] = NewId();
            if (row["created_at"] is null) row["created_at"] = Now();
            Rows(table).Add(row);
            Report(table, "INSERT", row, null);
            return Copy(row);
        }

        public List<JsonObject> Update(string table, Func<JsonObject, bool> match, JsonObject patch)
        {
            var done = new List<JsonObject>();
            foreach (var row in Rows(table).Where(match).ToList())
            {
                var old = Copy(row);
                foreach (var (k, v) in patch) row[k] = v?.DeepClone();
                if (row.ContainsKey("updated_at") && !patch.ContainsKey("updated_at")) row["updated_at"] = Now();
                Report(table, "UPDATE", row, old);
                done.Add(Copy(row));
            }
            return done;
        }

        public List<JsonObject> Delete(string table, Func<JsonObject, bool> match)
        {
            var rows = Rows(table);
            var gone = rows.Where(match).ToList();
            foreach (var row in gone)
            {
                rows.Remove(row);
                Report(table, "DELETE", null, row);
            }
            return gone.Select(Copy).ToList();
        }
    }

    // ----- helpers ---------------------------------------------------------------------------

    private List<JsonObject>? Table(string name, bool create = false)
    {
        if (_tables.TryGetValue(name, out var t)) return t;
        if (!create) return null;
        return _tables[name] = [];
    }

    public static JsonObject Copy(JsonObject o) => (JsonObject)o.DeepClone();

    /// <summary>A value as the text PostgREST would compare it by: strings bare, true/false, numbers as written, null as null.</summary>
    public static string? Text(JsonNode? n) => n switch
    {
        null => null,
        JsonValue v when v.GetValueKind() == JsonValueKind.String => v.GetValue<string>(),
        JsonValue v when v.GetValueKind() == JsonValueKind.Null => null,
        _ => n.ToJsonString(),
    };
}
