using System.Globalization;

namespace Selvaro.Controls.ActivityFields;

/// <summary>Hands both bound values (the field and the tapped list item) to a command as one array.</summary>
public class MultiCommandParameterConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) => values.ToArray();

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>A duration kept in seconds shown as a TimeSpan, and back.</summary>
public class SecondsToTimeSpanConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        TimeSpan.FromSeconds(System.Convert.ToDouble(value ?? 0, CultureInfo.InvariantCulture));

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is TimeSpan span ? (int)span.TotalSeconds : 0;
}
