/*
 * Lets XAML texts follow language changes. One shared source raises PropertyChanged for Version
 * each time L.Changed fires. Each {T Key} markup builds a binding to that property, so every
 * notification re-runs a converter that passes the fixed key to L.T.
 */
using System.ComponentModel;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using SELVIMEX.Core.I18n;

namespace SELVIMEX.App.Localization;

public sealed class TranslationSource : INotifyPropertyChanged
{
    private TranslationSource()
    {
        // The handler is attached once, in the private constructor of the single static instance,
        // and is never removed.
        L.Changed += () =>
        {
            Version++;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Version"));
        };
    }
    public int Version { get; private set; }
    public static TranslationSource Instance { get; } = new();
    public event PropertyChangedEventHandler? PropertyChanged;
}

internal sealed class TranslateConverter : IValueConverter
{
    public static readonly TranslateConverter Instance = new();

    /// <summary>
    /// The bound Version value is ignored and only the key in the parameter is used; a missing or
    /// non-string parameter becomes an empty string.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => L.T(parameter as string ?? "");

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => BindingOperations.DoNothing;
}

public sealed class TExtension : MarkupExtension
{
    public string Key { get; set; } = "";

    public TExtension() { }

    public TExtension(string key)
    {
        Key = key;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // Each use gets its own one-way binding to the shared source, with Key as converter
        // parameter.
        return new Binding("Version")
        {
            Source = TranslationSource.Instance,
            Mode = BindingMode.OneWay,
            Converter = TranslateConverter.Instance,
            ConverterParameter = Key,
        };
    }
}
