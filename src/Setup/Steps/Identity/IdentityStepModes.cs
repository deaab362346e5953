namespace ZalvoVo.Desktop.Setup.Steps.Identity;

/// <summary>What the sign-in step shows: the restore running, the form, the signed-in account, or
/// the offline card.</summary>
public enum SignInStepMode { Checking, SignedOut, SignedIn, Offline }

/// <summary>What the confirm-setting step shows.</summary>
public enum ConfirmSettingMode { Loading, Ready, Incomplete, Offline, SignedOut }
