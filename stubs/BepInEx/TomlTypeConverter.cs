// Stand-in for the loader's value converter: settings to and from the text of the .cfg file, in the invariant culture.
using System;
using System.Globalization;

namespace BepInEx.Configuration;

/// <summary>
/// Converts setting values of type bool, string, enum, int, long, float and double to .cfg text and
/// back in the invariant culture, and throws ArgumentException for any other type.
/// </summary>
public static class TomlTypeConverter
{
    public static string ConvertToString(object value, Type valueType)
    {
        if (valueType == typeof(bool))
        {
            return (bool)value ? "true" : "false";
        }

        if (valueType == typeof(string) || valueType.IsEnum)
        {
            return value?.ToString() ?? "";
        }

        if (value is IFormattable number && (valueType == typeof(int) || valueType == typeof(long)
            || valueType == typeof(float) || valueType == typeof(double)))
        {
            return number.ToString(null, CultureInfo.InvariantCulture);
        }

        throw new ArgumentException("No converter for settings of type " + valueType.Name);
    }

    // Throws FormatException (or ArgumentException for enums) when the text is not a value of the type.
    public static object ConvertToValue(string value, Type valueType)
    {
        CultureInfo c = CultureInfo.InvariantCulture;
        if (valueType == typeof(string))
        {
            return value;
        }

        if (valueType == typeof(bool))
        {
            return bool.Parse(value.Trim());
        }

        if (valueType == typeof(int))
        {
            return int.Parse(value, NumberStyles.Integer, c);
        }

        if (valueType == typeof(long))
        {
            return long.Parse(value, NumberStyles.Integer, c);
        }

        if (valueType == typeof(float))
        {
            return float.Parse(value, NumberStyles.Float, c);
        }

        if (valueType == typeof(double))
        {
            return double.Parse(value, NumberStyles.Float, c);
        }

        if (valueType.IsEnum)
        {
            return Enum.Parse(valueType, value.Trim(), true);
        }

        throw new ArgumentException("No converter for settings of type " + valueType.Name);
    }
}
