namespace ZalvoVo.Desktop.Features.Children.List;

/// <summary>The list's status filter; Active is the default.</summary>
public enum StatusFilter { Active, Inactive, All }

/// <summary>The avatar colour of a row.</summary>
public enum RowTone { Teal, Ok, Warn, Neutral }

/// <summary>The status column's ink: the ok colour for an active child, the faint one otherwise.</summary>
public sealed class ActiveStatusBrushConverter : Avalonia.Data.Converters.IValueConverter
{
    public static ActiveStatusBrushConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        Avalonia.Application.Current?.TryGetResource(value is true ? "OkBrush" : "FaintBrush", null, out var brush) == true
            ? brush : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}
