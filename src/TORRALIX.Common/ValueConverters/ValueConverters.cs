using System.Globalization;

namespace Application.TORRALIX.Common.ValueConverters;

public interface IValueConverter
{
    /// <summary>
    /// The value of <paramref name="text"/>, or null when the text holds none.
    /// </summary>
    object? Convert(string text);
}

public sealed class StringToUintValueConverter : IValueConverter
{
    public object? Convert(string text) => uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : null;
}

public sealed class StringToDoubleValueConverter : IValueConverter
{
    public object? Convert(string text) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
}
