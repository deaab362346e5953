namespace ZalvoVo.Desktop.Core.Auth.Google;

public static class GoogleEndpoints
{
    /// <summary>
    /// Authorize is opened in the browser; Token is posted to by GoogleTokenExchange.
    /// </summary>
    public static string Authorize => Config.BackendConfig.GoogleAuthorizeUrl;
    public static string Token => Config.BackendConfig.GoogleTokenUrl;

    // The two spellings Google has shipped as an id_token's `iss`.
    public static readonly string[] Issuers = { "https://accounts.google.com", "accounts.google.com" };
}
