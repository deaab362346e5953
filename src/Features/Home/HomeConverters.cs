namespace ZalvoVo.Desktop.Features.Home;

using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

/// <summary>
/// Converters shared by the home views. <see cref="BoldWhen"/> sets bold text while its value is true.
/// </summary>
public static class HomeConverters
{
    /// <summary>
    /// For FontWeight bindings: false sets Normal explicitly rather than leaving the inherited
    /// weight.
    /// </summary>
    public static readonly IValueConverter BoldWhen =
        new FuncValueConverter<bool, FontWeight>(b => b ? FontWeight.Bold : FontWeight.Normal);
}
