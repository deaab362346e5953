namespace ZalvoVo.Desktop.Core.Config;

/// <summary>
/// Where the backend and the Google sign-in endpoints are. Read once from the environment
/// (<c>ZALVOVO_BACKEND_URL</c>, <c>ZALVOVO_ANON_KEY</c>, <c>ZALVOVO_GOOGLE_AUTHORIZE_URL</c>,
/// <c>ZALVOVO_GOOGLE_TOKEN_URL</c>); without them the placeholders stand.
/// </summary>
public static class BackendConfig
{
    public static string Url { get; } = Env("ZALVOVO_BACKEND_URL", "https://backend.example").TrimEnd('/');

    public static string AnonKey { get; } = Env("ZALVOVO_ANON_KEY", "SUPABASE_ANON_KEY_PLACEHOLDER");

    public static string GoogleAuthorizeUrl { get; } =
        Env("ZALVOVO_GOOGLE_AUTHORIZE_URL", "https://accounts.google.com/o/oauth2/v2/auth");

    public static string GoogleTokenUrl { get; } = Env("ZALVOVO_GOOGLE_TOKEN_URL", "https://oauth2.googleapis.com/token");

    private static string Env(string name, string fallback) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;
}
