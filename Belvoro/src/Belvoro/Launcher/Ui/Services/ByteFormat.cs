using System;

namespace Belvoro.Launcher.Ui.Services;

/// <summary>
/// French notation of a byte count, for the progress readout: a French decimal comma and French unit words.
/// </summary>
internal static class ByteFormat
{
    /// <summary>File sizes are decimal (1 000 bytes per unit), not binary.</summary>
    private static readonly string[] Units = ["o", "Ko", "Mo", "Go", "To"];

    public static string Describe(long bytes)
    {
        // A negative count is shown as a dash instead of a size.
        if (bytes < 0)
        {
            return "—";
        }

        double value = bytes;
        int unit = 0;
        // Division stops at "To", so larger counts show as thousands of To.
        while (value >= 1000 && unit < Units.Length - 1)
        {
            value /= 1000;
            unit++;
        }

        // Bytes and values of 100 or more are whole; below that one decimal is kept: 1 500 000
        // gives "1,5 Mo", 250 000 gives "250 Ko".
        string format = unit == 0 || value >= 100 ? "0" : "0.#";
        return value.ToString(format, System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + " " + Units[unit];
    }

    public static string DescribeRate(double bytesPerSecond)
    {
        // A rate of zero, a negative rate or NaN shows a dash; fractional bytes per second are
        // truncated before formatting.
        return bytesPerSecond <= 0 ? "—" : Describe((long)bytesPerSecond) + "/s";
    }

    /// <summary>Whole percent followed by a spaced percent sign; the ratio is clamped to [0, 1].</summary>
    public static string DescribePercent(double ratio)
    {
        // The value is rounded to a whole percent, so 0.996 shows "100 %".
        return $"{Math.Clamp(ratio, 0d, 1d) * 100d:0} %";
    }
}
