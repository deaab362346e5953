using System.Diagnostics;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Config;

namespace ZalvoVo.Desktop.Features.Auth.SecondStep;

/// <summary>Partly hides an address or number for display: <c>a••••@example.org</c>, <c>•••• 123</c>.</summary>
public static class Mask
{
    public static string? Email(string? email)
    {
        if (string.IsNullOrWhiteSpace(email) || email.IndexOf('@') is var at && at < 1) return null;
        return email[0] + new string('•', Math.Max(1, at - 1)) + email[at..];
    }

    public static string? Phone(string? phone)
    {
        var digits = new string((phone ?? "").Where(char.IsAsciiDigit).ToArray());
        return digits.Length < 4 ? null : "•••• " + digits[^3..];
    }
}

/// <summary>A TOTP secret in groups of four, easier to type.</summary>
public static class SecretFormat
{
    public static string Grouped(string secret) =>
        string.Join(' ', secret.Chunk(4).Select(c => new string(c)));
}

/// <summary>Opens <c>otpauth://</c> links in an authenticator app on this machine.</summary>
public static class AuthenticatorApp
{
    /// <summary>True when the desktop names a handler for otpauth links.</summary>
    public static async Task<bool> HasHandlerAsync()
    {
        if (!OperatingSystem.IsLinux()) return OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();
        try
        {
            var psi = new ProcessStartInfo("xdg-mime", "query default x-scheme-handler/otpauth")
            { RedirectStandardOutput = true, UseShellExecute = false };
            using var p = Process.Start(psi);
            if (p is null) return false;
            var output = await p.StandardOutput.ReadToEndAsync();
            await p.WaitForExitAsync();
            return p.ExitCode == 0 && output.Trim().Length > 0;
        }
        catch (Exception) { return false; }
    }

    public static bool TryOpen(string uri) => Core.Platform.Browser.TryOpen(uri);
}

/// <summary>
/// Compares this machine's clock with the backend's (its <c>Date</c> header): codes from an
/// authenticator fail when the clock is off by more than the code window.
/// </summary>
public static class ClockCheck
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>The difference in seconds when it is over 30, else null (also when unknown).</summary>
    public static async Task<int?> SkewSecondsIfWrongAsync()
    {
        try
        {
            using var res = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Get, BackendConfig.Url + "/auth/v1/health"));
            if (res.Headers.Date is not { } server) return null;
            var skew = (int)Math.Round(Math.Abs((DateTimeOffset.UtcNow - server).TotalSeconds));
            return skew > 30 ? skew : null;
        }
        catch (Exception ex)
        {
            Log.Warn("clock check failed: " + ex.GetType().Name);
            return null;
        }
    }
}
