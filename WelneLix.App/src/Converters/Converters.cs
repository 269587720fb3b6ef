/*
 * Formats byte counts as readable sizes, and provides WPF converters that apply this formatting to
 * bound byte and speed values. The converters are one-way: converting back throws.
 */
using System.Globalization;
using System.Windows.Data;

namespace WelneLix.App.Converters;

public static class Format
{
    public static string Bytes(long bytes)
    {
        if (bytes < 0) return "";
        string[] unit = ["B", "KB", "MB", "GB", "TB"];
        double v = bytes;
        int u = 0;
        // Divides by 1024 until the value drops below 1024 or reaches TB. For example, 1536 gives
        // v=1.5 and u=1, so the result is "1.5 KB". Sizes beyond TB stay in TB.
        while (v >= 1024 && u < unit.Length - 1) { v /= 1024; u++; }
        // Below 1024 the exact count is shown with digit grouping, such as "500 B". Negative input
        // was already turned into an empty string.
        return u == 0 ? $"{bytes:N0} B" : $"{v:0.##} {unit[u]}";
    }
}

public sealed class BytesConverter : IValueConverter
{
    public object Convert(object? value, Type t, object? p, CultureInfo c)
        => value switch { long l => Format.Bytes(l), int i => Format.Bytes(i), _ => "" };
    public object ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class SpeedConverter : IValueConverter
{
    public object Convert(object? value, Type t, object? p, CultureInfo c)
        => value is double d && d > 0 ? Format.Bytes((long)d) + "/s" : "";
    public object ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}
