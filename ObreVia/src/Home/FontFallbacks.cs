namespace ObreVia.Home;

/// <summary>
/// The families Chinese, Japanese and Korean text falls back to. The same characters are drawn
/// differently in each of the four scripts, so the family of the interface language comes first.
/// </summary>
public static class FontFallbacks
{
    private static readonly string[] Regions = ["SC", "TC", "JP", "KR"];

    /// <summary>Noto Sans CJK families (Debian fonts-noto-cjk), the one for <paramref name="cultureName"/> first.</summary>
    public static IEnumerable<string> Cjk(string cultureName)
    {
        string first = cultureName switch
        {
            _ when cultureName.StartsWith("ja", StringComparison.OrdinalIgnoreCase) => "JP",
            _ when cultureName.StartsWith("ko", StringComparison.OrdinalIgnoreCase) => "KR",
            _ when cultureName.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase)
                   || cultureName is "zh-TW" or "zh-HK" or "zh-MO" => "TC",
            _ => "SC",
        };
        return Regions.OrderBy(region => region != first).Select(region => "Noto Sans CJK " + region);
    }
}
