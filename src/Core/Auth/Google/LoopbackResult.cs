namespace ZalvoVo.Desktop.Core.Auth.Google;

public enum LoopbackOutcome
{
    Code,        // an authorization code was found WITH the right state
    Denied,      // Google answered error=access_denied — the user declined on its own page
    GoogleError, // some other error= from Google (invalid_client, redirect_uri_mismatch, …)
    TimedOut,    // nothing came back before the deadline
    Cancelled,   // the user abandoned the attempt
    ListenerFailed,
}

/// <summary>
/// The constructor is private, so only the factories and the shared instances below exist. Code is
/// set only for the Code outcome.
/// </summary>
public sealed class LoopbackResult
{
    public LoopbackOutcome Outcome { get; }
    public string? Code { get; }
    public string? Error { get; }

    private LoopbackResult(LoopbackOutcome o, string? code = null, string? error = null)
    {
        Outcome = o;
        Code = code;
        Error = error;
    }

    public static LoopbackResult Success(string code) => new(LoopbackOutcome.Code, code);
    /// <summary>
    /// Every error other than access_denied becomes GoogleError. access_denied has its own Denied
    /// instance, which also sets Error.
    /// </summary>
    public static LoopbackResult Failed(string error) => new(LoopbackOutcome.GoogleError, error: error);

    /// <summary>
    /// These are immutable, so a single instance of each is shared.
    /// </summary>
    public static readonly LoopbackResult Denied = new(LoopbackOutcome.Denied, error: "access_denied");
    public static readonly LoopbackResult TimedOut = new(LoopbackOutcome.TimedOut);
    public static readonly LoopbackResult Cancelled = new(LoopbackOutcome.Cancelled);
    public static readonly LoopbackResult ListenerFailed = new(LoopbackOutcome.ListenerFailed);

    public override string ToString() => Error is null
        ? $"LoopbackResult({Outcome})"
        : $"LoopbackResult({Outcome}, {Error})";
}
