namespace ZalvoVo.Desktop.Core.Auth.Google;

public static class GoogleEndpoints
{
    /// <summary>
    /// Authorize is opened in the browser; Token is posted to by GoogleTokenExchange.
    /// </summary>
    public const string Authorize = "https://accounts.google.com/o/oauth2/v2/auth";
    public const string Token = "https://oauth2.googleapis.com/token";

    // The two spellings Google has shipped as an id_token's `iss`.
    public static readonly string[] Issuers = { "https://accounts.google.com", "accounts.google.com" };
}
