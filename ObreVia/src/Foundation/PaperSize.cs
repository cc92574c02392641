using System.Globalization;

namespace ObreVia.Document;

/// <summary>The paper new pages get: Letter where the locale's territory uses it (US, CA, MX, PH), A4 elsewhere.</summary>
public static class PaperSize
{
    private static readonly string[] LetterRegions = ["US", "CA", "MX", "PH"];

    public static PdfSize Standard { get; } = LetterRegions.Contains(Region()) ? PdfSize.Letter : PdfSize.A4;

    /// <summary>The territory of the paper locale (LC_ALL, else LC_PAPER, else LANG), e.g. "US" of "en_US.UTF-8"; else the process's region.</summary>
    private static string Region()
    {
        foreach (string name in new[] { "LC_ALL", "LC_PAPER", "LANG" })
        {
            string locale = Environment.GetEnvironmentVariable(name) ?? "";
            if (locale.Length == 0) continue;
            string tag = locale.Split('.', '@')[0];
            int underscore = tag.IndexOf('_');
            return underscore >= 0 ? tag[(underscore + 1)..].ToUpperInvariant() : "";
        }
        try { return RegionInfo.CurrentRegion.TwoLetterISORegionName; }
        catch (ArgumentException) { return ""; }
    }
}
