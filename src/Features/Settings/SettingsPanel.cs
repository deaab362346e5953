using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace ZalvoVo.Desktop.Features.Settings;

/// <summary>
/// One row of a settings panel: the setting's name with a description above it, and its control
/// — a switch, a choice row, a button — to the right.
/// </summary>
public class SettingRow : ContentControl
{
    /// <summary>
    /// These are styled properties so the row's template and styles can bind to them and values set
    /// from XAML take effect.
    /// </summary>
    public static readonly StyledProperty<string?> TitleProperty =
    AvaloniaProperty.Register<SettingRow, string?>(nameof(Title));
    /// <summary>
    /// The wrapper must only call GetValue and SetValue. Bindings set the property directly, so any
    /// logic placed here would be skipped.
    /// </summary>
    public string? Title { get { return this.GetValue(TitleProperty); } set { this.SetValue(TitleProperty, value); } }
    public static readonly StyledProperty<string?> DescriptionProperty =
        AvaloniaProperty.Register<SettingRow, string?>(nameof(Description));
    public string? Description { get { return this.GetValue(DescriptionProperty); } set { this.SetValue(DescriptionProperty, value); } }
    /// <summary>
    /// The value's current name, shown as small text at the row's trailing edge — so a setting
    /// can read as a field it is worth opening rather than a button that is easy to miss.
    /// </summary>
    public static readonly StyledProperty<string?> DetailProperty =
        AvaloniaProperty.Register<SettingRow, string?>(nameof(Detail));
    public string? Detail { get { return this.GetValue(DetailProperty); } set { this.SetValue(DetailProperty, value); } }
}

/// <summary>Converters the settings rows share.</summary>
public static class SettingsConverters
{
    /// <summary>
    /// Whether a setting's stored key is the one a choice represents — how a two-sided setting
    /// such as reduced motion is read as the on or off choice of an OS-style choice row.
    /// </summary>
    public static readonly IValueConverter IsKey =
        new FuncValueConverter<string?, object?, bool>((v, p) => string.Equals(v, p as string, StringComparison.Ordinal));

    /// <summary>The 14 px base size scaled by the factor — the same base the app sets globally.</summary>
    public static readonly IValueConverter PreviewFontSize =
        new FuncValueConverter<double, double>(scale => Math.Round(14 * (scale <= 0 ? 1 : scale), 1));
}
