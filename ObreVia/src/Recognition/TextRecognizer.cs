using System.Collections.Frozen;
using System.Diagnostics;
using ObreVia.Engine;
using ObreVia.Engine.Text;
using ObreVia.Foundation;
using ObreVia.Platform;
using SkiaSharp;

namespace ObreVia.Recognition;

/// <summary>Turns page pixels into recognised words by running the `tesseract` command-line tool.</summary>
/// <remarks>
/// <para>
/// One process per page, rather than linking libtesseract: nothing new is bundled, the recogniser can
/// be swapped by installing another binary, and a failure (a missing language pack, say) is an exit code
/// reported as text and not a loaded library that takes the app down.
/// </para>
/// <para>The UI language, the languages of the user's locale and English are recognised, each only when
/// its traineddata is installed, and at most three of them.</para>
/// </remarks>
public static class TextRecognizer
{
    /// <summary>Recognition scale relative to PDF units. 1 unit = 1/72 inch; 300 dpi is 4.17.</summary>
    public const double DotsPerInch = 300;

    /// <summary>
    /// Largest side of the image fed to the recogniser, in pixels.
    /// </summary>
    /// <remarks>
    /// <see cref="ScaleFor"/> picks the largest scale the page allows up to 300 dpi while keeping the
    /// longest side below this limit.
    /// </remarks>
    private const int MaxImageDimension = 10_000;

    /// <summary>
    /// The recogniser this run uses. Null when `tesseract` is not installed — which is not an error,
    /// because most documents are born-digital and never need it.
    /// </summary>
    /// <remarks>
    /// Located once: the installed languages do not change while the app is running.
    /// </remarks>
    public static OcrEngine? Engine() => Found.Value;

    /// <summary>
    /// Locates the recogniser and picks the languages to read with.
    /// </summary>
    /// <remarks>
    /// The binary is found through <see cref="Desktop.FindProgram"/>, like every other helper the app uses.
    /// </remarks>
    private static OcrEngine? Find()
    {
        // Without the binary on PATH there is no recogniser at all, and callers treat null as
        // "recognition unavailable", not as a failure.
        if (Desktop.FindProgram("tesseract") is not { } program)
        {
            return null;
        }
        // This runs once per process, because Find is only reached through the Lazy in Found, so
        // the list-langs call is never repeated.
        var installed = InstalledLanguages(program);
        if (installed.Count == 0)
        {
            // Binary present, language data not.
            return null;
        }
        // Order matters: the first three entries become the language string, so earlier additions
        // win when more than three qualify.
        var wanted = new List<string>();
        static void Add(System.Globalization.CultureInfo culture, ref LanguageChoice choice)
        {
            // Regional cultures (`en-US`, `nb-NO`) are not in the table; walking up the parents
            // reaches one that is.
            for (var c = culture; c is not null && c.Name.Length > 0; c = c.Parent)
            {
                // The table lookup ignores case, so "EN" and "en" both match; the walk stops at
                // the first culture found even if its language is not installed.
                if (TesseractNames.TryGetValue(c.Name, out var name))
                {
                    // A language is added only when its traineddata is installed and it is not
                    // already in the list, so locale variables that repeat the UI language add
                    // nothing.
                    if (choice.installed.Contains(name) && !choice.wanted.Contains(name))
                    {
                        choice.wanted.Add(name);
                    }
                    return;
                }
            }
        }
        // The list and set travel together by ref so the static local function can reach them
        // without capturing locals.
        LanguageChoice choice = new()
        {
            installed = installed,
            wanted = wanted
        };

        // The UI language first: it is almost always the document's.
        Add(AppLanguage.Current, ref choice);

        // Then every language of the locale the desktop says the user lives in.
        foreach (var variable in new[] { "LANGUAGE", "LC_ALL", "LC_MESSAGES", "LANG" })
        {
            // LANGUAGE may hold a colon-separated priority list, such as "de:en"; an unset
            // variable becomes an empty string and yields no parts.
            foreach (var part in (Environment.GetEnvironmentVariable(variable) ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries))
            {
                // Every part goes through the same parent walk, so "nb_NO.UTF-8" can still end at
                // "nb" if FromLocale yields that culture.
                Add(AppLanguage.FromLocale(part), ref choice);
            }
        }

        // English as well, and at most three languages in all: every language is a pass over the image.
        if (installed.Contains("eng") && !wanted.Contains("eng"))
        {
            // English goes last, so it is the entry dropped first once three languages are already
            // chosen.
            wanted.Add("eng");
        }
        if (wanted.Count == 0)
        {
            // Installed languages that the table does not map are never picked, so an install
            // without eng or any locale language gives no engine.
            return null;
        }
        // Tesseract takes several languages joined with '+', for example "deu+fra+eng"; the join
        // keeps the chosen order.
        return new OcrEngine(program, string.Join('+', wanted.Take(3)));
    }

    /// <summary>Tesseract language codes (ISO 639-3) for the languages this app speaks.</summary>
    private static readonly Dictionary<string, string> TesseractNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["en"] = "eng", ["de"] = "deu", ["fr"] = "fra", ["es"] = "spa", ["it"] = "ita",
        ["pt"] = "por", ["ja"] = "jpn", ["ko"] = "kor", ["zh-Hans"] = "chi_sim", ["zh-Hant"] = "chi_tra",
        ["zh-CN"] = "chi_sim", ["zh-TW"] = "chi_tra", ["zh"] = "chi_sim",
        ["nl"] = "nld", ["sv"] = "swe", ["da"] = "dan", ["nb"] = "nor", ["no"] = "nor", ["fi"] = "fin",
        ["pl"] = "pol", ["cs"] = "ces", ["sk"] = "slk", ["hu"] = "hun", ["ro"] = "ron", ["el"] = "ell",
        ["ru"] = "rus", ["uk"] = "ukr", ["bg"] = "bul", ["tr"] = "tur", ["he"] = "heb", ["ar"] = "ara",
        ["hr"] = "hrv", ["sl"] = "slv", ["sr"] = "srp", ["ca"] = "cat", ["et"] = "est", ["lv"] = "lav",
        ["lt"] = "lit"
    };

    /// <summary>
    /// Lazy makes Find run at most once and is thread-safe by default, so concurrent first calls
    /// share one result, null included.
    /// </summary>
    private static readonly Lazy<OcrEngine?> Found = new(Find);

    /// <summary>
    /// Which trained languages the program offers.
    /// </summary>
    /// <remarks>
    /// `--list-langs` prints the installed languages to stdout, one per line after a heading line.
    /// </remarks>
    public static HashSet<string> InstalledLanguages(string program)
    {
        var result = new HashSet<string>();
        try
        {
            var start = new ProcessStartInfo(program, "--list-langs")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            using var process = Process.Start(start);
            if (process is null)
            {
                return result;
            }
            var output = process.StandardOutput.ReadToEnd();
            // Stdout is read to the end before waiting; waiting first could stall if the output
            // filled the pipe buffer. The wait is capped at ten seconds.
            process.WaitForExit(10_000);
            // The first line is a heading, so it is skipped.
            foreach (var line in output.Split('\n').Skip(1))
            {
                var code = line.Trim();
                // Lines containing spaces are dropped as extra non-code output. "osd" is
                // orientation and script detection data, not a language to read with.
                if (code.Length > 0 && !code.Contains(' ') && code != "osd")
                {
                    result.Add(code);
                }
            }
        }
        catch
        {
        }
        // Any failure to start or read gives an empty set, which Find treats as "no languages".
        return result;
    }

    /// <summary>How much to scale a page's pixels so recognition works at 300 dpi, capped by pixels.</summary>
    public static double ScaleFor(PdfSize size)
    {
        // 300 / 72 ≈ 4.17 pixels per point. A 595×842 A4 page gives about 2481×3508 px, well under
        // the cap.
        var atDpi = DotsPerInch / 72.0; // points -> px at 300 dpi
        var longest = Math.Max(size.Width, size.Height);
        // The -1 keeps the longest side strictly below 10,000 px. For a 5,000-point side the scale
        // is 9,999 / 5,000 ≈ 2.0. Max(longest, 1) avoids dividing by zero on an empty page.
        return Math.Min(atDpi, (MaxImageDimension - 1.0) / Math.Max(longest, 1));
    }

    /// <summary>Recognises the words on one rendered page. Coordinates are PDF points, origin bottom-left.</summary>
    public static async Task<List<RecognizedWord>> Words(
        OcrEngine engine, PixelBuffer pixels, double scale, PageGeometry geometry,
        CancellationToken cancel = default)
    {
        var png = Png(pixels);

        var start = new ProcessStartInfo(engine.Program)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var argument in new[] { "stdin", "stdout", "-l", engine.Languages,
                                         // The resolution the pixels were rendered at.
                                         "--dpi", ((int)Math.Round(scale * 72)).ToString(System.Globalization.CultureInfo.InvariantCulture),
                                         "--psm","3", "tsv" })
        {
            start.ArgumentList.Add(argument);
        }
        // Leaves the other cores to the rest of the app whose UI is waiting on the result.
        start.Environment["OMP_THREAD_LIMIT"] = "2";

        using var process = Process.Start(start) ?? throw new InvalidOperationException("tesseract did not start.");
        // Both output streams start draining before stdin is written, so neither pipe can fill and
        // block the child while the image is still being sent.
        var output = process.StandardOutput.ReadToEndAsync(cancel);
        var error = process.StandardError.ReadToEndAsync(cancel);
        await process.StandardInput.BaseStream.WriteAsync(png, cancel);
        // Closing stdin signals end of image; without it the tool keeps waiting for input.
        process.StandardInput.Close();
        try
        {
            await process.WaitForExitAsync(cancel);
        }
        catch (OperationCanceledException)
        {
            // Cancellation alone only stops the wait, so the child is killed to avoid leaving it
            // running. A kill that fails because the process already exited is ignored.
            try { process.Kill(); }
            catch { }
            throw;
        }
        var text = await output;
        if (process.ExitCode != 0)
        {
            // A non-zero exit, such as a missing language pack, becomes an exception whose message
            // is the tool's stderr text.
            throw new InvalidOperationException((await error).Trim());
        }
        return Parse(text, scale, geometry);
    }

    /// <summary>
    /// TSV is one word per row with its box, which is what makes placing a word behind the image
    /// straightforward.
    /// </summary>
    /// <remarks>Level 5 is the word row, levels 1–4 are page, block, paragraph and line.</remarks>
    internal static List<RecognizedWord> Parse(string tsv, double scale, PageGeometry geometry)
    {
        var result = new List<RecognizedWord>();
        foreach (var line in tsv.Split('\n'))
        {
            var fields = line.TrimEnd('\r').Split('\t');
            // Twelve columns are required because the text is the twelfth field; header and
            // non-word rows are skipped.
            if (fields.Length < 12 || fields[0] != "5")
            {
                continue;
            }
            // Boxes are in image pixels with a top-left origin: left, top, width, height.
            if (!int.TryParse(fields[6], out var left) || !int.TryParse(fields[7], out var top)
                || !int.TryParse(fields[8], out var width) || !int.TryParse(fields[9], out var height))
            {
                continue;
            }
            var text = fields[11];
            // Rows with a negative confidence carry no word.
            if (double.TryParse(fields[10], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var confidence) && confidence < 0)
            {
                continue;
            }
            // Because the image origin is at the top, the bottom edge is top + height. The three
            // corners passed are bottom-left, bottom-right and top-left.
            if (Word(text, new(left, top + height), new(left + width, top + height), new(left, top), scale, geometry) is { } word)
            {
                result.Add(word);
            }
        }
        return result;
    }

    /// <summary>
    /// One recognised word, from the corners of its image box.
    /// </summary>
    public static RecognizedWord? Word(
        string text, PdfPoint bottomLeft, PdfPoint bottomRight, PdfPoint topLeft, double scale, PageGeometry geometry)
    {
        // Dividing by the render scale turns pixels back into points; at 4.17, 417 px becomes 100
        // pt.
        PdfPoint Display(PdfPoint p) => new(p.X / scale, p.Y / scale);
        var left = Display(bottomLeft);
        var right = Display(bottomRight);
        var top = Display(topLeft);
        var height = left.DistanceTo(top);
        // Boxes no taller than one point and blank text are dropped, so they place no invisible
        // text.
        if (height <= 1 || text.Trim().Length == 0)
        {
            return null;
        }
        // Height is taken before ToPage, in unrotated display space, so it stays the glyph height
        // whatever the page rotation.
        return new RecognizedWord(text, geometry.ToPage(left), geometry.ToPage(right), height);
    }

    private static unsafe byte[] Png(PixelBuffer pixels)
    {
        // The buffer is pinned so the raw pointer stays valid while Skia reads it. The PNG is
        // fully encoded and copied out before the block ends.
        fixed (byte* data = pixels.Data)
        {
            using var image = SKImage.FromPixels(new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul), (nint)data, pixels.Stride);
            // The quality setting does not matter here, because PNG is lossless.
            using var encoded = image.Encode(SKEncodedImageFormat.Png, quality: 60);
            return encoded.ToArray();
        }
    }

    /// <summary>
    /// Where the recogniser is and which languages to read with. Returned by <see cref="Engine"/>.
    /// </summary>
    /// <remarks>
    /// Both halves move together: the language codes mean nothing without the program that reads them.
    /// </remarks>
    public sealed record OcrEngine(string Program, string Languages);

    /// <summary>The installed languages and the ones chosen from them so far.</summary>
    private struct LanguageChoice
    {
        public HashSet<string> installed;
        public List<string> wanted;
    }
}
