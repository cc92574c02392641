using System.Globalization;

namespace ObreVia.Document;

/// Decimal (1000-based) sizes for the UI; French cultures get the
/// "Ko/Mo/Go" units, all others "KB/MB/GB".
public static class FileSizeText
{
    /// Whole kilobytes, one decimal place for megabytes and two for
    /// gigabytes. The decimal separator is the culture's, and a
    /// non-breaking space goes before the unit.
    public static string Format(long bytes, CultureInfo? culture = null)
    {
        culture ??= CultureInfo.CurrentUICulture;
        // Matches on language only, so every French region gets the French units.
        var french = culture.TwoLetterISOLanguageName == "fr";
        var (value, unit, format) = bytes switch
        {
            >= 1_000_000_000 => (bytes / 1e9, french ? "Go" : "GB", "0.00"),
            >= 1_000_000 => (bytes / 1e6, french ? "Mo" : "MB", "0.0"),
            _ => (Math.Max(bytes, 1) / 1e3, french ? "Ko" : "KB", "0"),
        };
        if (bytes < 1000) format = "0.#"; // "0.5 KB", not rounded to a whole kilobyte
        return value.ToString(format, culture) + "\u00A0" + unit;
    }
}
