/*
 * Binding converter that returns true when the bound value's text equals the parameter's text, and
 * never writes back to the source.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace SELVIMEX.App.Converters;

/// <summary>Confronta una stringa associata a un elemento con un valore fisso.</summary>
public sealed class UgualeConverter : IValueConverter
{
    public static readonly UgualeConverter Instance = new();

    /// <summary>
    /// Both sides go through ToString and are compared ordinally, so the number 3 matches the
    /// parameter "3" but "a" does not match "A"; two nulls compare equal.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.Ordinal);

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => BindingOperations.DoNothing;
}
