namespace ZalvoVo.Desktop.Features.Auth;

/// <summary>Which card the sign-in screen shows.</summary>
public enum AuthFlow { Entry, Setup, Forgot }

/// <summary>The forgot-password steps, in order (the rail compares them).</summary>
public enum ResetStep { Email, Code, NewPassword, Done }

/// <summary>The setup-code steps, in order (the rail compares them).</summary>
public enum SetupStep { Code, Password, Done }
