/*
 * Binding converters that turn bound values into booleans or a colour for XAML. Only the inverse
 * converter works both ways; the others throw NotSupportedException from ConvertBack, so they suit
 * one-way bindings only.
 */
using System.Globalization;
using Selvaro.Model.API;

namespace Selvaro.Utilities;

/// <summary>True becomes false and false becomes true.</summary>
public class InverseBoolValueConverter : IValueConverter
{
    /// <summary>
    /// Only an exact true gives false, so null or any non-bool value gives true.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
}

/// <summary>Visible while the bound text has at least one character.</summary>
public class LengthToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// The test runs on ToString, so 0 gives "0" and counts as visible, while null or "" counts as
    /// hidden.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => !string.IsNullOrEmpty(value?.ToString());

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>True only when every bound value is true.</summary>
public class TrueAndFalseConverter : IMultiValueConverter
{
    /// <summary>
    /// An empty array gives true, because All holds on no items; null or any non-bool value gives
    /// false.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) => values.All(v => v is true);

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>The colour of an evaluation status name (EvaluationStatusValue) from the app's Eval* colours.</summary>
public class EvaluationColourConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The text must parse as an EvaluationStatusValue, or the key is empty. The switch's
        // default arm sends every parsed value not listed above to EvalRed.
        string key = Enum.TryParse(value?.ToString(), out EvaluationStatusValue status) ? status switch
        {
            EvaluationStatusValue.complete => "EvalGreen",
            EvaluationStatusValue.pending => "EvalBlue",
            EvaluationStatusValue.changed or EvaluationStatusValue.incomplete => "EvalOrange",
            EvaluationStatusValue.notEvaluated or EvaluationStatusValue.all => string.Empty,
            _ => "EvalRed",
        } : string.Empty;
        // An empty key, or a key missing from App.Colours, gives Transparent.
        return key.Length > 0 && App.Colours.TryGetValue(key, out var colour) ? colour : Colors.Transparent;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
