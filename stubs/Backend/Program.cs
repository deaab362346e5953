// The stand-in backend for ZalvoVo.
//
// A small working replacement for the Supabase project and its edge functions, which can't be
// had here. It is written from the app's callers (the requests src/ makes and the replies it
// reads), not from any published server. It does the real work: in-memory tables loaded from
// seed.json (plus seed.d/*.json), PostgREST-style REST over them, GoTrue-style auth with JWT
// access tokens, the edge functions the app calls, RPCs, and the realtime websocket pushing
// every write. What one call writes, the next call reads; nothing is canned. Mail, SMS and
// pushes go to <data>/outbox.txt and the console.
//
//   dotnet run --project stubs/Backend -- --urls http://127.0.0.1:54321 [--data DIR] [--seed FILE]
//
// Tests: `await using var s = await BackendApp.StartAsync();` then s.Url, s.Outbox.Path, s.Store.
// Each area of the app adds one file under Areas/ (an IArea) and, if it needs rows, one
// seed.d/<area>.json; nothing shared needs editing.

using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace ZalvoVo.Backend;

public static class BackendApp
{
    public const string DefaultAnonKey = "SUPABASE_ANON_KEY_PLACEHOLDER";
    private const string DefaultJwtSecret = "zalvovo-stand-in-jwt-secret-not-for-production-use";

    /// <summary>
    /// Builds the stand-in, listening on <paramref name="urls"/> once started (a port of 0 picks a
    /// free one). <paramref name="dataFile"/> is the seed (default: stand-in/seed.json next to the
    /// assembly, else stubs/Backend/seed.json up the tree). <paramref name="dataDir"/> holds
    /// outbox.txt and sessions.json (default: env ZALVOVO_BACKEND_DATA, else a new temp folder,
    /// deleted when the app stops).
    /// The <see cref="StandIn"/> is in the app's services (<see cref="Of"/>).
    /// </summary>
    public static WebApplication Build(string urls, string? dataFile = null, string? dataDir = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            // No config files are watched, so many in-process instances use no inotify handles.
            Args = ["--hostBuilder:reloadConfigOnChange=false"],
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.WebHost.UseUrls(urls);
        builder.Logging.ClearProviders();
        builder.Logging.AddSimpleConsole(o => o.SingleLine = true);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);

        dataDir ??= Environment.GetEnvironmentVariable("ZALVOVO_BACKEND_DATA") is { Length: > 0 } env ? env : null;
        var ownTemp = dataDir is null;   // a folder of its own goes when the app stops
        dataDir ??= Path.Combine(Path.GetTempPath(), "zalvovo-backend-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(dataDir);

        var store = new Store();
        var seed = dataFile ?? FindSeed();
        store.LoadSeed(seed);

        var anonKey = Environment.GetEnvironmentVariable("ZALVOVO_ANON_KEY") is { Length: > 0 } k ? k : DefaultAnonKey;
        var secret = Environment.GetEnvironmentVariable("ZALVOVO_JWT_SECRET") is { Length: > 0 } s ? s : DefaultJwtSecret;
        var auth = new Auth(store, anonKey, secret, Path.Combine(dataDir, "sessions.json"));
        if (int.TryParse(Environment.GetEnvironmentVariable("ZALVOVO_TOKEN_TTL_SECONDS"), out var ttl) && ttl > 0)
            auth.TokenLifetime = TimeSpan.FromSeconds(ttl);

        var stand = new StandIn(store, new Outbox(Path.Combine(dataDir, "outbox.txt")), auth, dataDir, seed);
        builder.Services.AddSingleton(stand);

        var app = builder.Build();
        stand.Attach(app);
        if (ownTemp)
            app.Lifetime.ApplicationStopped.Register(() =>
            {
                try { Directory.Delete(dataDir, recursive: true); } catch (IOException) { }
            });
        app.UseWebSockets();
        app.MapGet("/", () => Results.Text("ZalvoVo stand-in backend\n"));
        new Rest(stand).Map(app);
        new Realtime(stand).Map(app);
        new Routes(stand).Map(app);
        stand.Registry.MapAreas();
        return app;
    }

    /// <summary>The stand-in behind an app made by <see cref="Build"/>.</summary>
    public static StandIn Of(WebApplication app) => app.Services.GetRequiredService<StandIn>();

    /// <summary>Builds and starts one on <paramref name="urls"/>; dispose it to stop it.</summary>
    public static async Task<StandIn> StartAsync(string urls = "http://127.0.0.1:0", string? dataFile = null, string? dataDir = null)
    {
        var app = Build(urls, dataFile, dataDir);
        await app.StartAsync();
        return Of(app);
    }

    private static string FindSeed()
    {
        var here = Path.GetDirectoryName(typeof(BackendApp).Assembly.Location) is { Length: > 0 } d ? d : AppContext.BaseDirectory;
        var copied = Path.Combine(here, "stand-in", "seed.json");
        if (File.Exists(copied)) return copied;
        for (var dir = new DirectoryInfo(here); dir is not null; dir = dir.Parent)
        {
            var src = Path.Combine(dir.FullName, "stubs", "Backend", "seed.json");
            if (File.Exists(src)) return src;
        }
        throw new FileNotFoundException("stand-in seed.json not found near " + here);
    }
}

/// <summary>One running stand-in: its tables, outbox, auth and registry, and where it listens.</summary>
public sealed class StandIn : IAsyncDisposable
{
    private WebApplication? _app;

    internal StandIn(Store store, Outbox outbox, Auth auth, string dataFolder, string seedFile)
    {
        Store = store; Outbox = outbox; Auth = auth; DataFolder = dataFolder; SeedFile = seedFile;
    }

    public Store Store { get; }
    public Outbox Outbox { get; }
    public Auth Auth { get; }
    /// <summary>The folder of outbox.txt and sessions.json.</summary>
    public string DataFolder { get; }
    public string SeedFile { get; }
    public Registry Registry { get; private set; } = null!;
    public WebApplication App => _app!;

    /// <summary>The bound address (after start), e.g. <c>http://127.0.0.1:41234</c>.</summary>
    public string Url
        => App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault()
           ?? throw new InvalidOperationException("the stand-in has not started");

    internal void Attach(WebApplication app)
    {
        _app = app;
        Registry = new Registry(this, app);
    }

    /// <summary>
    /// The caller of a request: the <c>apikey</c> header (or query) must be the anon key, and the
    /// bearer token the anon key or a live user JWT. Null with the reason otherwise.
    /// </summary>
    public (Caller? Caller, string? Error) Authenticate(HttpContext http)
    {
        if (http.Items["caller"] is Caller known) return (known, null);
        var key = http.Request.Headers["apikey"].FirstOrDefault() ?? (string?)http.Request.Query["apikey"];
        if (key != Auth.AnonKey) return (null, "Invalid API key");
        var header = http.Request.Headers.Authorization.FirstOrDefault() ?? "";
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : key;
        var (caller, error) = Auth.Check(token);
        if (caller is not null) http.Items["caller"] = caller;
        return (caller, error);
    }

    /// <summary>Runs a handler and turns what it returns into the reply; a throw becomes a 500 <c>{error}</c>.</summary>
    internal async Task<IResult> Run(AsyncHandler handler, Ctx c)
    {
        try
        {
            return await handler(c) switch
            {
                Reply r => Json.Result(r.Body, r.Status),
                IResult ir => ir,
                var body => Json.Result(body),
            };
        }
        catch (PgError e) { return Json.Result(new { error = e.Message }, e.Status); }
        catch (Exception e)
        {
            Console.Error.WriteLine($"stand-in: {c.Http.Request.Path} failed: {e}");
            return Json.Result(new { error = e.Message }, 500);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_app is null) return;
        try { await _app.StopAsync(); } catch (Exception) { }
        await _app.DisposeAsync();
    }
}

public static class Program
{
    public static void Main(string[] args)
    {
        string Arg(string name, string fallback)
        {
            var i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        }
        var urls = Arg("--urls", Environment.GetEnvironmentVariable("ASPNETCORE_URLS") is { Length: > 0 } u ? u : "http://127.0.0.1:54321");
        // Run by hand, the data folder stays put between runs, so a stored session outlives a restart.
        var data = Arg("--data", Environment.GetEnvironmentVariable("ZALVOVO_BACKEND_DATA") is { Length: > 0 } d
            ? d : Path.Combine(Path.GetTempPath(), "zalvovo-backend"));
        var seed = Arg("--seed", "");
        var app = BackendApp.Build(urls, seed.Length > 0 ? seed : null, data);
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            var s = BackendApp.Of(app);
            Console.WriteLine($"ZalvoVo stand-in backend on {s.Url}");
            Console.WriteLine($"  seed:   {s.SeedFile}");
            Console.WriteLine($"  outbox: {s.Outbox.Path}");
        });
        app.Run();
    }
}
