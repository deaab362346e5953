using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Settings;
using ZalvoVo.Desktop.Setup.Engine;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Setup.Steps.Personalise;

public abstract class PersonaliseStepBase : ViewModelBase, ISetupStep, ISetupStepPresentation
{
    public abstract string TitleKey { get; }

    public bool ShowsOwnHeader => true;

    public virtual bool CanContinue => true;

    public virtual bool IsSkippable => true;

    public virtual bool ShouldShow() => true;

    public virtual Task OnEnterAsync() => Task.CompletedTask;

    public abstract Task<bool> OnLeavingAsync();

    public virtual void ApplyDesignData()
    {
    }

    protected static bool DesignMode => PageViewModel.DesignMode;

    /// One save covers the whole step: these pages edit a handful of flags on
    /// the live settings object, and the step writes them out once when it is
    /// left rather than on every toggle.
    protected static void SaveSettings()
    {
        // This guard keeps any caller from writing settings in design mode.
        if (!DesignMode)
            Core.Svc.Settings.Save();
    }

    /// A cloud timestamp in the saved time zone, or the machine's own clock
    /// when none is set, formatted with the saved date and clock settings.
    internal static string FormatWhen(DateTimeOffset utc)
    {
        // Starting from the machine's zone means an empty or unknown stored id still yields a
        // local time.
        var local = utc.ToLocalTime();
        var zoneId = Core.Svc.Settings.TimeZoneId;
        if (!string.IsNullOrEmpty(zoneId))
        {
            try
            {
                // FindSystemTimeZoneById throws when the id is unknown or its data is invalid, and
                // the catch keeps the earlier value.
                local = TimeZoneInfo.ConvertTime(utc, TimeZoneInfo.FindSystemTimeZoneById(zoneId));
            }
            catch (Exception)
            {
                // A stored id that no longer names a zone leaves the machine's time.
            }
        }

        var date = SafeFormat(local, Core.Svc.Settings.DateFormat, "dd/MM/yyyy");
        // The time ignores DateFormat: a 24-hour clock gives 14:05, otherwise 2:05 PM in an
        // English culture.
        var time = local.ToString(Core.Svc.Settings.Use24HourClock ? "HH:mm" : "h:mm tt", System.Globalization.CultureInfo.CurrentCulture);
        return Loc.T("setup-personalise.when", date, time);
    }

    /// A format pattern that cannot be parsed must not take the page with it;
    /// the honest fallback is the standard house pattern rather than an empty
    /// line where a date should be.
    private static string SafeFormat(DateTimeOffset value, string format, string fallback)
    {
        // "Auto" means the current culture's own short date pattern rather than
        // the word "Auto", which is no format string at all.
        if (string.Equals(format, "Auto", StringComparison.OrdinalIgnoreCase))
            format = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
        try
        {
            return value.ToString(string.IsNullOrWhiteSpace(format) ? fallback : format, System.Globalization.CultureInfo.CurrentCulture);
        }
        catch (FormatException)
        {
            // The fallback uses the invariant culture, so its slashes stay slashes whatever the
            // current culture's date separator is.
            return value.ToString(fallback, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
