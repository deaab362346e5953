/*
 * Checks a password and its confirmation against the sign-up rules, exposing each rule as an
 * observable flag plus a combined AllMet that every Update call recomputes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Auth
{
    public sealed partial class PasswordChecklistViewModel : ViewModelBase
    {
        [ObservableProperty] private bool _hasLength;
        [ObservableProperty] private bool _hasUpper;
        [ObservableProperty] private bool _hasDigit;
        [ObservableProperty] private bool _hasSymbol;
        [ObservableProperty] private bool _matches;
        [ObservableProperty] private bool _isActive;

        /// <summary>
        /// AllMet has no backing field and raises no change notification itself, so Update raises
        /// it explicitly after setting every flag.
        /// </summary>
        public bool AllMet => HasLength && HasUpper && HasDigit && HasSymbol && Matches;

        public void Update(string password, string confirm)
        {
            HasLength  = AuthRules.PwLength(password);
            HasUpper   = AuthRules.PwUpper(password);
            HasDigit   = AuthRules.PwDigit(password);
            HasSymbol  = AuthRules.PwSymbol(password);
            // Two empty fields never count as matching, and both arguments must be non-null
            // because Length is read directly.
            Matches    = password.Length > 0 && password == confirm;
            // IsActive becomes true as soon as either field contains text.
            IsActive   = password.Length > 0 || confirm.Length > 0;
            OnPropertyChanged(nameof(AllMet));
        }
    }
}
