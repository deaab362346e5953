using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Core.Security;

/// <summary>One auto-lock choice — a delay in minutes plus its friendly,
/// already-localised label.</summary>
public sealed record AutoLockOption(int Minutes, string Label);
