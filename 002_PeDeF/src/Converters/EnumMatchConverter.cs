using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace PeDeF.Converters;

/// <summary>
/// RadioButton helper: binds TRUE when the bound enum's name equals the
/// converter parameter; ConvertBack sets the enum to that parameter when true.
/// </summary>
public sealed class EnumMatchConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is Enum e && parameter is string p && string.Equals(e.ToString(), p, StringComparison.Ordinal);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Unwraps nullable enums so nullable properties can be set too.
        var t = Nullable.GetUnderlyingType(targetType) ?? targetType;
        if (value is true && parameter is string p && t.IsEnum && Enum.TryParse(t, p, out var parsed))
        {
            return parsed;
        }
        // An unchecked button leaves the value alone, so it can't overwrite the value set by the
        // newly checked one.
        return BindingOperations.DoNothing;
    }
}
