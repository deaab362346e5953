namespace ZalvoVo.Desktop.Features.Auth.SecondStep;

/// <summary>The result of submitting a second step.</summary>
public abstract record MfaOutcome
{
    public sealed record Passed : MfaOutcome;
    public sealed record Failed(string Message, bool WrongCode = false) : MfaOutcome;

    /// <summary>
    /// Records compare by value, so any Passed equals this shared instance.
    /// </summary>
    public static readonly MfaOutcome Ok = new Passed();
}
