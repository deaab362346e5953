using System;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Core.Platform.Desktop
{
    /// <summary>
    /// What the crash window says and does, west of any Avalonia.
    ///
    /// <para>
    /// Kept apart from <see cref="CrashNoticeWindow"/> for one reason only: this part
    /// can be tested. The window cannot - it needs an Avalonia platform, and there is
    /// no way to create one from a unit test. So everything that is <i>decided</i>
    /// lives here on the ordinary strings, and the window is just a screen of it.
    /// </para>
    ///
    /// <para>
    /// The copy deserves the check too: it promises that logs are collected <i>locally</i>.
    /// Nothing here transmits anything.
    /// </para>
    /// </summary>
    public sealed partial class CrashNoticeViewModel : ObservableObject
    {
        /// <summary>
        /// Init-only and never null: a bare new(), as the window's designer data gets, still binds
        /// to empty text.
        /// </summary>
        public string Title { get; init; } = "";
        public string Body { get; init; } = "";
        public string Reference { get; init; } = "";

        /// <summary>
        /// Raised with <c>true</c> for Close, <c>false</c> for Carry on.
        /// Who acts on it is the window, which is the only part that knows how to close.
        /// </summary>
        public event Action<bool>? CloseRequested;

        /// <summary>
        /// The clipboard, behind a delegate.
        /// </summary>
        public Func<string, Task>? CopyToClipboard { get; set; }

        /// <summary>
        /// Only the exception's type name goes into the reference, beside the time. The message and
        /// stack never reach the screen or the clipboard.
        /// </summary>
        public static CrashNoticeViewModel ForException(Exception ex, bool repeated) => new()
        {
            Title = Loc.T("desktop-integration.crash.title"),
            Body = Loc.T(repeated
                    ? "desktop-integration.crash.body.repeated"
                    : "desktop-integration.crash.body"),
            Reference = Loc.T("desktop-integration.crash.reference",
                    Now(), ex.GetType().Name),

            // A repeated crash means the window taking the input is probably the
            // thing that is crashing. Offering to carry on then is offering the user
            // the same crash again.
            CanCarryOn = !repeated,
        };

        /// <summary>
        /// There is no exception at hand here, so the reference line says where the logs are.
        /// Carrying on is offered because the crash belonged to an earlier process.
        /// </summary>
        public static CrashNoticeViewModel ForPreviousRun() => new()
        {
            Title = Loc.T("desktop-integration.crash.previous.title"),
            Body = Loc.T("desktop-integration.crash.previous.body"),
            Reference = Loc.T("desktop-integration.crash.logs.where"),
            CanCarryOn = true,
        };

        /// <summary>For the designer, which is never handed the exception it is going to show.</summary>
        public static CrashNoticeViewModel Design() => new()
        {
            Title = Loc.T("desktop-integration.crash.title"),
            Body = Loc.T("desktop-integration.crash.body"),
            Reference = Loc.T("desktop-integration.crash.reference",
                "30/09/2026 15:42", "InvalidOperationException"),
            CanCarryOn = true,
        };

        /// <summary>
        /// Never throws. The crash notice is the last thing standing between the user
        /// and losing their work - a <see cref="CultureInfo"/> question must not be
        /// the reason it fails to open.
        /// </summary>
        private static string Now()
        {
            try
            {
                return Formats.DateAndTime(DateTimeOffset.Now);
            }
            catch
            {
                // The fallback uses the current culture's short date and time pattern, so the
                // reference still carries a time.
                return DateTimeOffset.Now.ToString("g", CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Raises false. With no subscriber nothing happens, since only the window can close.
        /// </summary>
        [RelayCommand]
        private void CarryOn() => CloseRequested?.Invoke(false);

        [RelayCommand]
        private void CloseApp() => CloseRequested?.Invoke(true);

        [RelayCommand]
        private void OpenLogs() => Browser.Reveal(AppPaths.LogDir);

        [RelayCommand]
        private async Task CopyReference()
        {
            // Until the window has handed over its delegate, copying does nothing and Copied stays
            // false.
            if (CopyToClipboard == null)
            {
                return;
            }

            try
            {
                await CopyToClipboard(Reference);
                // Set only after the await completes, so a failed copy never shows as copied.
                Copied = true;
            }
            catch (Exception ex)
            {
                // Copying is a convenience, not a step anyone needs to take - there is
                // always the on-screen text and the log directory.
                Log.Warn($"clipboard unavailable: {ex.GetType().Name}");
            }
        }

        /// <summary>
        /// The generated Copied property raises change notification, so the view can react once the
        /// copy has gone through.
        /// </summary>
        [ObservableProperty]
        private bool _copied;

        /// <summary>
        /// No recovery for a crash inside the window that would present one. The only
        /// way out is closing.
        /// </summary>
        public bool CanCarryOn { get; init; } = true;
    }
}
