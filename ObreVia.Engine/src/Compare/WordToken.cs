/*
 * Breaks text into word tokens over code points, each holding its text, an NFKC key for comparison
 * and the code-point span it came from. The string overload turns text into code points for the
 * list overload, which walks the list once. It skips separators, gives each spaceless-script
 * character or punctuation mark its own token, and gathers letters, digits and marks across
 * joiners, soft hyphens and line-end hyphens.
 */
using System.Globalization;
using System.Text;

namespace ObreVia.Engine.Compare;

/// <summary>
/// Start is inclusive and End exclusive, both indices into the code-point list; End also spans soft
/// hyphens, hyphens and line breaks dropped from Text, so End minus Start can exceed the length of
/// Text.
/// </summary>
public readonly record struct WordToken(string Text, string Key, int Start, int End);

public static class WordSplitter
{
    public static List<WordToken> Split(string text)
    {
        List<int> characters = [];
        foreach (Rune rune in text.EnumerateRunes())
            characters.Add(rune.Value);

        return Split(characters, isHyphen: null);
    }

    /// <summary>
    /// isHyphen is asked, for an index, whether the hyphen there ends a line; when null, no hyphen
    /// is ever removed.
    /// </summary>
    public static List<WordToken> Split(IReadOnlyList<int> characters, Func<int, bool>? isHyphen)
    {
        List<WordToken> tokens = [];
        int count = characters.Count;
        int i = 0;
        StringBuilder text = new();

        while (i < count)
        {
            int code = characters[i];
            if (IsSeparator(code) || IsSoftHyphen(code)) { i++; continue; }

            int start = i;
            text.Clear();
            if (IsSingle(code) || !IsWordCharacter(code))
            {
                Append(text, code);
                i++;
                tokens.Add(Make(text, start, i));
                continue;
            }

            while (i < count)
            {
                code = characters[i];
                if (IsWordCharacter(code) && !IsSingle(code)) { Append(text, code); i++; continue; }

                if (IsSoftHyphen(code))
                {
                    // A soft hyphen and any line breaks after it are dropped when the word goes
                    // on, so co, soft hyphen, op gives coop; otherwise the token ends and the
                    // outer loop skips the soft hyphen.
                    int next = SkipLineBreaks(characters, i + 1);
                    if (next < count && IsWordCharacter(characters[next]) && !IsSingle(characters[next]))
                    { i = next; continue; }
                    break;
                }
                // The first character was already appended, so i is past start and characters[i -
                // 1] is in range.
                if (i + 1 < count && IsJoiner(code, characters[i - 1], characters[i + 1]))
                {
                    if (IsHyphenCharacter(code) && isHyphen is not null && isHyphen(i))
                    {
                        int next = SkipLineBreaks(characters, i + 1);
                        if (next > i + 1 && next < count && IsWordCharacter(characters[next]) && !IsSingle(characters[next]))
                        { i = next; continue; }
                    }
                    Append(text, code);
                    i++;
                    continue;
                }
                // For co, hyphen, line feed, operate with isHyphen(2) true, next is 4, and the
                // token is cooperate with Start 0 and End 11.
                if (IsHyphenCharacter(code) && isHyphen is not null && isHyphen(i))
                {
                    int next = SkipLineBreaks(characters, i + 1);
                    if (next > i + 1 && next < count && IsWordCharacter(characters[next]) && !IsSingle(characters[next]))
                    { i = next; continue; }
                }
                break;
            }

            tokens.Add(Make(text, start, i));
        }

        return tokens;
    }

    private static WordToken Make(StringBuilder text, int start, int end)
    {
        string original = text.ToString();
        string key;
        // NFKC turns the ligature U+FB01 into fi; if normalization throws, the key is the text
        // unchanged.
        try { key = original.Normalize(NormalizationForm.FormKC); }
        catch (ArgumentException) { key = original; }
        return new WordToken(original, key, start, end);
    }

    private static void Append(StringBuilder text, int c)
    {
        if (c is >= 0 and < 0xD800 or >= 0xE000 and <= 0x10FFFF)
        {
            text.Append(char.ConvertFromUtf32(c));
            return;
        }
        text.Append('\uFFFD');
    }

    private static int SkipLineBreaks(IReadOnlyList<int> characters, int i)
    {
        while (i < characters.Count && characters[i] is '\n' or '\r' or 0x2028 or 0x2029)
            i++;
        return i;
    }

    public static bool IsSeparator(int c)
    {
        // C0 and C1 control codes separate words, except code 2, which IsSoftHyphen counts as a
        // soft hyphen.
        if (c is < 32 or (>= 127 and <= 159))
            return c != 2;
        // Surrogates and values past U+10FFFF are caught here, before the Rune constructor sees
        // them.
        if (c is 0x200B or 0xFEFF or 0xFFFE or 0xFFFF)
            return true;
        if (c > 0x10FFFF || c is >= 0xD800 and <= 0xDFFF) return true;
        return Rune.IsWhiteSpace(new Rune(c));
    }

    private static bool IsSoftHyphen(int c) => c is 2 or 0x00AD;

    private static bool IsHyphenCharacter(int c) => c is '-' or 0x2010 or 0x2011;

    private static bool IsWordCharacter(int c)
    {
        if (c > 0x10FFFF || c is >= 0xD800 and <= 0xDFFF) return false;
        Rune rune = new(c);
        if (Rune.IsLetterOrDigit(rune)) return true;
        UnicodeCategory category = Rune.GetUnicodeCategory(rune);
        return category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;
    }

    /// <summary>
    /// Thai, Lao, Myanmar, Khmer, kana and CJK ideograph blocks, whose text has no spaces between
    /// words, so each character is its own token.
    /// </summary>
    public static bool IsSingle(int c)
        => c is >= 0x0E00 and <= 0x0E7F
            or >= 0x0E80 and <= 0x0EFF
            or >= 0x1000 and <= 0x109F
            or >= 0x1780 and <= 0x17FF
            or >= 0x3040 and <= 0x309F
            or >= 0x30A0 and <= 0x30FF
            or >= 0x31F0 and <= 0x31FF
            or >= 0x3400 and <= 0x4DBF
            or >= 0x4E00 and <= 0x9FFF
            or >= 0xF900 and <= 0xFAFF
            or >= 0xFF66 and <= 0xFF9F
            or >= 0x20000 and <= 0x3134F;

    private static bool IsJoiner(int c, int before, int after)
    {
        if (!IsWordCharacter(before) || !IsWordCharacter(after) || IsSingle(before) || IsSingle(after))
            return false;
        // Apostrophes and hyphens join letters or digits, as in don't; comma and period join only
        // digits, so 1,000 stays whole while a.b splits.
        if (c is '\'' or 0x2019 || IsHyphenCharacter(c))
            return true;
        return c is ',' or '.' && IsDigit(before) && IsDigit(after);
    }

    private static bool IsDigit(int c) => c <= 0x10FFFF && c is < 0xD800 or > 0xDFFF && Rune.IsDigit(new Rune(c));
}
