using System.Globalization;

namespace NeoTree.Core.Scanning;

/// <summary>Sizes and counts as the German interface shows them.</summary>
public static class Format
{
    static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");
    static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];

    /// <summary>
    /// Binary units with one decimal from KB on: 512 gives "512 B", 1536 gives "1,5 KB".
    /// </summary>
    public static string Size(long bytes)
    {
        if (Math.Abs(bytes) < 1024)
            return bytes.ToString(German) + " B";

        double value = bytes;
        var unit = 0;
        while (Math.Abs(value) >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        return value.ToString("0.0", German) + " " + Units[unit];
    }

    /// <summary>With thousands separators: 1234567 gives "1.234.567".</summary>
    public static string Count(long count) => count.ToString("N0", German);
}
