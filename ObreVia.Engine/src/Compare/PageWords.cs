using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using ObreVia.Engine.Pdfium;

namespace ObreVia.Engine.Compare;

/// <summary>
/// One token of the page body.
///
/// <para>A token is what a reader perceives as a word, not what a PDF text run
/// happens to be. The hyphen before a line wrap carries no meaning of its own,
/// so a word written across two lines reads as one token.</para>
/// </summary>
public sealed class Token
{
    /// <summary>The printed form: exactly the characters the rendered page shows here, no more.</summary>
    public required string Text { get; init; }

    /// <summary>
    /// The form the comparison sees: the printed form with compatibility
    /// forms resolved.
    /// </summary>
    public required string Key { get; init; }

    /// <summary>Page index, carried rather than reconstructed later.</summary>
    public required int Page { get; init; }

    /// <summary>Visual footprint, one box per line the token covers.</summary>
    public required PdfRect[] Rects { get; init; }

    /// <summary>
    /// Punctuation is its own token. It must never ride along with a word, so
    /// "(word" is never a changed token only because of its bracket.
    /// </summary>
    public bool IsPunctuation { get; init; }

    /// <summary>
    /// One character is one token when the script writes without separators.
    /// Otherwise a whole phrase would be a single run, and any change inside
    /// it would erase and restate it whole instead of replacing the one
    /// character that moved.
    /// </summary>
    public bool IsIdeograph { get; init; }

    public override string ToString() => Text;
}

/// <summary>
/// Reads a page's character stream into words.
///
/// <para>Pdfium hands back the page in text-run order with explicit space
/// characters. Words are the unit of alignment, and a changed word is what
/// gets erased.</para>
/// </summary>
public static class PageWords
{
    /// <summary>
    /// Pdfium positioned character: its reading form and its loose box. Named so
    /// that the run splitter and its helpers, which all pass glyphs around, can do
    /// so without repeating the generic type.
    /// </summary>
    private readonly record struct Glyph(string Value, PdfRect Box);

    /// <summary>
    /// A null from WithPage becomes an empty list, so callers never receive null.
    /// </summary>
    public static List<Token> Read(PdfDocument document, int page)
        => document.WithPage(page, loaded => Read(loaded.Text, page)) ?? [];

    internal static List<Token> Read(IntPtr text, int page)
    {
        var tokens = new List<Token>();
        if (text == 0)
        {
            return tokens;
        }

        int count = Native.FPDFText_CountChars(text);
        var run = new List<Glyph>();
        bool joining = false;

        // Flushing also clears any pending join, so a hyphen never joins across a token boundary.
        void Flush()
        {
            joining = false;
            if (run.Count == 0)
            {
                return;
            }

            // A token keeps no leading or trailing punctuation: each mark at
            // either edge becomes a token of its own, while marks inside the
            // word, such as an inner hyphen or apostrophe, stay with it.
            int first = 0;
            int last = run.Count;
            while (first < last && IsPunctuation(run[first].Value))
            {
                Emit(tokens, run, first, first + 1, page, punctuation: true);
                first++;
            }

            // Trailing marks are located before the word is emitted but emitted after it, so
            // "(word)." gives "(", "word", ")", ".". A run made only of marks is used up by the
            // first loop, leaving nothing for the other two steps.
            int tail = last;
            while (tail > first && IsPunctuation(run[tail - 1].Value))
            {
                tail--;
            }

            if (first < tail)
            {
                Emit(tokens, run, first, tail, page, punctuation: false);
            }

            for (int index = tail; index < last; index++)
            {
                Emit(tokens, run, index, index + 1, page, punctuation: true);
            }

            run.Clear();
        }

        for (int index = 0; index < count; index++)
        {
            uint unicode = Native.FPDFText_GetUnicode(text, index);

            // U+00AD, the soft hyphen, is matched by value as well as by Pdfium's own hyphen flag.
            if (Native.FPDFText_IsHyphen(text, index) != 0 || unicode == 0xAD)
            {
                // A wrap hyphen is dropped. Where it follows part of a word,
                // the space or line break after it does not end the word, so a
                // word wrapped across lines reads as one.
                joining = run.Count > 0;
                continue;
            }

            // Spaces are tested before ideographs, so U+3000, the ideographic space, ends a run
            // instead of becoming a token. The no-break space counts as white space too.
            if (IsSpace(unicode))
            {
                if (!joining)
                {
                    Flush();
                }
                continue;
            }

            // A join spans only the spaces straight after a wrap hyphen. The first printed
            // character after them clears it, so a later space ends the word as usual.
            joining = false;

            var box = Box(text, index);
            string value;
            if (unicode is >= 0xD800 and <= 0xDBFF && index + 1 < count)
            {
                uint low = Native.FPDFText_GetUnicode(text, index + 1);
                if (low is >= 0xDC00 and <= 0xDFFF)
                {
                    // A surrogate pair arrives as two characters; it becomes
                    // one glyph with one box.
                    value = new string(
                    [
                        (char)unicode,
                        (char)low,
                    ]);
                    box = Union(box, Box(text, index + 1));
                    // Replacing the code unit with the full code point lets IsIdeograph see
                    // supplementary characters such as the CJK extensions from U+20000; index++
                    // then skips the low half already taken.
                    unicode = (uint)char.ConvertToUtf32((char)unicode, (char)low);
                    index++;
                }
                else
                {
                    // A high surrogate with no low half after it stays a one-character string, and
                    // the next character is read on its own in the next round.
                    value = ((char)unicode).ToString();
                }
            }
            else
            {
                // Values above U+10FFFF are clamped because char.ConvertFromUtf32 throws on them.
                value = unicode <= 0xFFFF
                    ? ((char)unicode).ToString()
                    : char.ConvertFromUtf32((int)Math.Min(unicode, 0x10FFFF));
            }

            if (IsIdeograph(unicode))
            {
                // The pending run is flushed first to keep reading order. The ideograph skips
                // Flush's punctuation split and is always emitted as a non-punctuation token.
                Flush();
                run.Add(new Glyph(value, box));
                Emit(tokens, run, 0, 1, page, punctuation: false, ideograph: true);
                run.Clear();
                continue;
            }

            run.Add(new Glyph(value, box));
        }

        // The page need not end with a space; this emits the last run.
        Flush();
        return tokens;
    }

    private static void Emit(List<Token> tokens, List<Glyph> run, int start, int end, int page, bool punctuation, bool ideograph = false)
    {
        var text = new StringBuilder();
        var rects = new List<PdfRect>();

        // Boxes without extent carry no position and are left out; the rest
        // are merged into one box per line.
        PdfRect line = PdfRect.Null;
        for (int index = start; index < end; index++)
        {
            text.Append(run[index].Value);
            var box = run[index].Box;
            // Only a box with neither width nor height is skipped, so a zero-width box with height
            // still counts. The character stays in Text either way, so a token can end up with no
            // rects.
            if (box.IsNull || box.Width <= 0 && box.Height <= 0)
            {
                continue;
            }

            // Each box is compared with the union of the line so far, not only with its neighbour;
            // a box on another line closes that rect and starts a new one.
            if (line.IsNull || SameLine(line, box))
            {
                line = line.Union(box);
            }
            else
            {
                rects.Add(line);
                line = box;
            }
        }

        if (!line.IsNull)
        {
            rects.Add(line);
        }

        string printed = text.ToString();
        string key;
        // NFKC folds compatibility forms, so a ligature "ﬁ" and the letters "fi", or a full-width
        // "Ａ" and "A", get the same Key while Text keeps what was printed. Normalize throws
        // ArgumentException on text that is not valid Unicode, such as a lone surrogate, and the
        // key then falls back to the printed form.
        try
        {
            key = printed.Normalize(NormalizationForm.FormKC);
        }
        catch (ArgumentException)
        {
            key = printed;
        }

        tokens.Add(new Token
        {
            Text = printed,
            Key = key,
            Page = page,
            Rects = rects.ToArray(),
            IsPunctuation = punctuation,
            IsIdeograph = ideograph,
        });
    }

    internal static bool SameLine(PdfRect line, PdfRect box)
    {
        double overlap = Math.Min(line.MaxY, box.MaxY) - Math.Max(line.MinY, box.MinY);

        // Two boxes share a line when they overlap vertically by at least half
        // the smaller height and the horizontal gap between them stays within
        // twice the larger height.
        double gap = Math.Max(box.MinX - line.MaxX, line.MinX - box.MaxX);

        return overlap >= Math.Min(line.Height, box.Height) * 0.5
            && gap < Math.Max(line.Height, box.Height) * 2;
    }

    private static unsafe PdfRect Box(IntPtr text, int index)
    {
        FS_RECTF box;
        if (Native.FPDFText_GetLooseCharBox(text, index, &box) == 0)
        {
            return PdfRect.Null;
        }

        return PdfRect.FromEdges(box.Left, box.Bottom, box.Right, box.Top);
    }

    private static PdfRect Union(PdfRect a, PdfRect b) => a.IsNull ? b : a.Union(b);

    /// <summary>
    /// Whether a character ends a word: control characters, zero-width and
    /// byte-order marks, noncharacters, and white space.
    /// </summary>
    internal static bool IsSpace(uint unicode)
        => unicode is < 32 or 127 or 0x200B or 0xFEFF or 0xFFFE or 0xFFFF
        || unicode <= 0xFFFF && char.IsWhiteSpace((char)unicode);

    /// <summary>
    /// Punctuation and symbols, which stand as tokens of their own rather
    /// than as part of a word.
    /// </summary>
    internal static bool IsPunctuation(string value)
    {
        if (value.Length == 0)
        {
            return false;
        }

        // Only the first code point decides, read as a whole pair when it is a surrogate. Symbols
        // count too, so "$" or "+" splits off a word just as a bracket does.
        var category = CharUnicodeInfo.GetUnicodeCategory(value, 0);

        return category is
            UnicodeCategory.ConnectorPunctuation
            or UnicodeCategory.DashPunctuation
            or UnicodeCategory.OpenPunctuation
            or UnicodeCategory.ClosePunctuation
            or UnicodeCategory.InitialQuotePunctuation
            or UnicodeCategory.FinalQuotePunctuation
            or UnicodeCategory.OtherPunctuation
            or UnicodeCategory.MathSymbol
            or UnicodeCategory.CurrencySymbol
            or UnicodeCategory.ModifierSymbol
            or UnicodeCategory.OtherSymbol;
    }

    /// <summary>
    /// Scripts that are written letter by letter with no separator inside a
    /// word, which therefore do not produce spaces to split on.
    /// </summary>
    internal static bool IsIdeograph(uint unicode)
        => unicode is
            >= 0x0E00 and <= 0x0EFF      // thai, lao
            or >= 0x1000 and <= 0x109F   // myanmar
            or >= 0x1780 and <= 0x17FF   // khmer
            or >= 0x2E80 and <= 0x9FFF   // CJK radicals, kana, CJK
            or >= 0xF900 and <= 0xFAFF   // CJK compatibility
            or >= 0xFF66 and <= 0xFF9F   // halfwidth kana
            or >= 0x20000 and <= 0x3FFFF; // CJK extensions

    /// <summary>
    /// Text as shown, joining tokens. Punctuation attaches to the word it
    /// follows so redlines are rendered in place rather than as loose marks.
    /// </summary>
    public static string Join(IEnumerable<Token> tokens, int maxLength = 400)
    {
        var text = new StringBuilder();
        Token? previous = null;

        foreach (var token in tokens)
        {
            if (previous is not null && NeedsSpace(previous, token))
            {
                text.Append(' ');
            }

            text.Append(token.Text);
            previous = token;

            // The cut comes after appending and counts the spaces, so it can fall inside a token,
            // and the ellipsis makes the result one longer than maxLength: 400 gives 401
            // characters.
            if (text.Length > maxLength)
            {
                text.Length = maxLength;
                text.Append('…');
                break;
            }
        }

        return text.ToString();
    }

    private static bool NeedsSpace(Token previous, Token next)
    {
        // Scripts without separators are joined with nothing between, matching how they were split
        // one character per token.
        if (previous.IsIdeograph || next.IsIdeograph)
        {
            return false;
        }

        // Closing marks and trailing punctuation attach to the word before them, opening marks to
        // the word after; any other mark, such as a dash, gets a space on each side.
        if (next.IsPunctuation && next.Text is "," or "." or ";" or ":" or "!" or "?" or ")" or "]" or "}" or "»" or "”" or "’" or "%")
        {
            return false;
        }

        if (previous.IsPunctuation && previous.Text is "(" or "[" or "{" or "«" or "“" or "„" or "‘")
        {
            return false;
        }

        return true;
    }
}
