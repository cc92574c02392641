/*
 * Finds sensitive spans in text and returns them as SensitiveMatch records whose ranges index the
 * input. Find runs one regex per kind in Priority order through Candidates. For most kinds,
 * Candidates narrows each raw hit with a checksum or shape test (IsIban, IsCardNumber, IsIPv6,
 * IsPhoneNumber), and Find then keeps only spans that overlap nothing already taken. FindWords is
 * a separate path for user keywords: it folds white space, and optionally digits, before a
 * culture-aware search, then maps each hit back to its real position. The regexes are static and
 * shared, and no method keeps state between calls.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace ObreVia.Engine.Redaction;

/// <summary>
/// Start is inclusive and End exclusive, both UTF-16 indexes into the scanned string, and Text is
/// that slice of it in every match built here.
/// </summary>
public sealed record SensitiveMatch(
    SensitiveKind Kind,
    int Start,
    int End,
    string Text);

/// <summary>
/// Locates sensitive spans. The scan order is the priority rule: an e-mail outranks a
/// URL, an IBAN outranks a card, a card outranks an IP and an IP outranks a phone
/// number, so no span is ever split or double counted.
/// </summary>
public static class SensitiveText
{
    public static readonly SensitiveKind[] Priority =
    [
        SensitiveKind.Email, SensitiveKind.Url, SensitiveKind.Iban,
        SensitiveKind.Card, SensitiveKind.Ip, SensitiveKind.Phone,
    ];

    public static IReadOnlyList<SensitiveMatch> Find(
        string line, IReadOnlySet<SensitiveKind>? kinds = null)
    {
        // Accepted spans across all kinds. The overlap test treats ranges as half-open, so a
        // candidate sharing one character with a taken span is dropped, while touching spans such
        // as 0..5 and 5..9 both stay.
        var taken = new List<(int Start, int End)>();
        var results = new List<SensitiveMatch>();

        foreach (var kind in Priority)
        {
            // Null means every kind. Words is never in Priority, so Find never reports keywords.
            if (kinds is not null && !kinds.Contains(kind))
            {
                continue;
            }

            foreach (var found in Candidates(kind, line))
            {
                if (taken.Any(t => t.Start < found.End && found.Start < t.End))
                {
                    continue;
                }

                taken.Add((found.Start, found.End));
                results.Add(found);
            }
        }

        // Results arrive grouped by kind; sorting by start restores reading order.
        return [.. results.OrderBy(m => m.Start)];
    }

    /// <summary>
    /// Locates the literal keywords the user asked to hide. The search ignores accents, and
    /// case unless <paramref name="matchCase"/>; <paramref name="wholeWords"/> keeps only
    /// matches that neither start nor end inside a word, and with <paramref name="anyDigit"/>
    /// each digit of the term matches any digit. The match is reported back as typed so the
    /// size and the overlap checks work on the real characters.
    /// </summary>
    public static IReadOnlyList<SensitiveMatch> FindWords(string words, string text,
        bool matchCase = false, bool wholeWords = false, bool anyDigit = false)
    {
        // Runs of white space in the search words become one space and the ends are trimmed, so
        // blank input returns no matches.
        var term = string.Join(' ', words.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (term.Length == 0)
        {
            return Array.Empty<SensitiveMatch>();
        }

        // Every digit on both sides becomes 0, one character for one, so positions do not move.
        char Digit(char c) => anyDigit && char.IsDigit(c) ? '0' : c;
        term = string.Concat(term.Select(Digit));
        // Accents are ignored in both modes; only case sensitivity depends on matchCase.
        var options = matchCase ? CompareOptions.IgnoreNonSpace : CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;

        // A match may cross a line break, so fold every run of white space to one space
        // and map each folded character back to its real position. Use the invariant
        // culture so the pick does not depend on where the app runs.
        var folded = new StringBuilder(text.Length);
        // positions[i] is the index in text of folded character i; a run of white space maps to
        // its first character.
        var positions = new List<int>(text.Length);
        var blank = false;

        for (var at = 0; at < text.Length; at++)
        {
            if (char.IsWhiteSpace(text[at]))
            {
                if (!blank)
                {
                    folded.Append(' ');
                    positions.Add(at);
                }

                blank = true;
            }
            else
            {
                folded.Append(Digit(text[at]));
                positions.Add(at);
                blank = false;
            }
        }

        var haystack = folded.ToString();
        var compare = CultureInfo.InvariantCulture.CompareInfo;
        var matches = new List<SensitiveMatch>();
        var from = 0;

        while (from <= haystack.Length)
        {
            // index is relative to from, and length is the matched length in the folded text,
            // which can differ from term.Length when ignoring accents pairs a base letter with a
            // letter plus combining mark.
            var index = compare.IndexOf(haystack.AsSpan(from), term.AsSpan(), options, out var length);
            if (index < 0 || length == 0)
            {
                break;
            }

            var begin = positions[from + index];
            // The real index of the last matched character plus one gives an exclusive end.
            // Searching "ab cd" in "ab\r\ncd": the folded text is "ab cd" with positions
            // 0,1,2,4,5, so the match is 0..6 and covers the real line break.
            var end = positions[from + index + length - 1] + 1;

            // A letter or digit on both sides of either end means the match is part of a longer
            // word: "cat" in "concatenate". The search goes on one character further.
            bool Joined(int before) => before >= 0 && before + 1 < text.Length
                && char.IsLetterOrDigit(text[before]) && char.IsLetterOrDigit(text[before + 1]);
            // Joined(begin - 1) tests the characters either side of the start, and Joined(end - 1)
            // those either side of the end. At either edge of text it is false, so a match
            // touching the start or end of the text still counts as whole.
            if (wholeWords && (Joined(begin - 1) || Joined(end - 1)))
            {
                from += index + 1;
                continue;
            }

            matches.Add(new SensitiveMatch(SensitiveKind.Words, begin, end, text[begin..end]));
            // Accepted matches never overlap, because the search resumes just past each one.
            from += index + length;
        }

        return matches;
    }

    /// <summary>
    /// The lookbehind stops a match from starting mid-way through a local part, and the lookahead
    /// stops it from ending inside a domain label; the last label must be two or more letters.
    /// </summary>
    public const string EmailPattern =
        @"(?<![A-Za-z0-9._%+-])[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}(?![A-Za-z0-9-])";

    /// <summary>
    /// Case-insensitive; a match starts at a word boundary and runs until white space, an angle
    /// bracket or a straight or curly quote.
    /// </summary>
    public const string UrlPattern = @"(?i)\b(?:https?://|www\.)[^\s<>""'\u201C\u201D\u2018\u2019]+";

    // Left boundary keeps us from starting inside "1.2.3.4.5" or inside an octet
    // ("999.1.1.1" must not yield "99.1.1.1"); right boundary keeps us from stopping
    // inside a longer run.
    public const string Ipv4Pattern =
        @"(?<![0-9.])(?:(?:25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9]?[0-9])\.){3}(?:25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9]?[0-9])(?![0-9]|\.[0-9])";

    /// <summary>
    /// Deliberately loose: any run of hex digits, dots and colons with at least one colon. IsIPv6
    /// decides what is really an address.
    /// </summary>
    public const string Ipv6Pattern =
        @"(?<![\w:.])[0-9A-Fa-f.]*:[0-9A-Fa-f:.]*(?![\w:])";

    /// <summary>
    /// Uppercase only: two letters, two digits, then 11 to 30 letters or digits, each optionally
    /// after one space, giving 15 to 34 characters without spaces.
    /// </summary>
    public const string IbanPattern =
        @"(?<![A-Z0-9])[A-Z]{2}[0-9]{2}(?: ?[A-Z0-9]){11,30}(?![A-Z0-9])";

    /// <summary>
    /// Thirteen to nineteen digits, each of which may follow one space or hyphen.
    /// </summary>
    public const string CardPattern =
        @"(?<![0-9])[0-9](?:[ -]?[0-9]){12,18}(?![0-9])";

    /// <summary>
    /// A digit, 5 to 22 digits or separators, and a closing digit, optionally after a plus or an
    /// opening bracket. Neither a word character nor a plus may come before it, and no digit may
    /// come after it.
    /// </summary>
    public const string PhonePattern =
        @"(?<![\w+])(?:\+|\(|\b)[0-9][0-9 ().\-/]{5,22}[0-9](?![0-9])";

    private static readonly Regex Email = new(EmailPattern, RegexOptions.CultureInvariant);
    private static readonly Regex Url = new(UrlPattern, RegexOptions.CultureInvariant);
    private static readonly Regex Ipv4 = new(Ipv4Pattern, RegexOptions.CultureInvariant);
    private static readonly Regex Ipv6 = new(Ipv6Pattern, RegexOptions.CultureInvariant);
    private static readonly Regex Iban = new(IbanPattern, RegexOptions.CultureInvariant);
    private static readonly Regex Card = new(CardPattern, RegexOptions.CultureInvariant);
    private static readonly Regex Phone = new(PhonePattern, RegexOptions.CultureInvariant);

    /// <summary>
    /// Lazily yields the checked candidates of one kind. Make captures kind and line, so each
    /// match's Text is cut from the scanned line.
    /// </summary>
    private static IEnumerable<SensitiveMatch> Candidates(SensitiveKind kind, string line)
    {
        switch (kind)
        {
            case SensitiveKind.Email:
                foreach (Match m in Email.Matches(line))
                {
                    yield return Make(m.Index, m.Index + m.Length);
                }

                break;

            case SensitiveKind.Url:
                foreach (Match m in Url.Matches(line))
                {
                    var value = m.Value;

                    // A sentence keeps its final stop, so peel trailing punctuation back.
                    while (value.Length > 0 && ".,;:!?)]}>".Contains(value[^1])
                        && !(value[^1] == ')' && value.Contains('(')))
                    {
                        value = value[..^1];
                    }

                    if (CharacterCount(value) <= (value.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? 6 : 9))
                    {
                        continue;
                    }

                    yield return Make(m.Index, m.Index + value.Length);
                }

                break;

            case SensitiveKind.Ip:
                // Materialised so the IPv6 loop can test overlap against every IPv4 hit.
                var ipv4Matches = Ipv4.Matches(line).Select(MakeMatch).ToList();
                foreach (var m in ipv4Matches)
                {
                    yield return m;
                }

                // IPv6 runs after IPv4 because an IPv4-mapped address embeds one.
                foreach (Match m in Ipv6.Matches(line))
                {
                    // A trailing sentence stop is trimmed, and the end is taken from the trimmed
                    // length.
                    var text = m.Value.TrimEnd('.');
                    if (!IsIPv6(text))
                    {
                        continue;
                    }

                    var ipv6Match = Make(m.Index, m.Index + text.Length);
                    if (ipv4Matches.Any(four => four.Start < ipv6Match.End && ipv6Match.Start < four.End))
                    {
                        continue;
                    }

                    yield return ipv6Match;
                }

                break;

            case SensitiveKind.Iban:
                foreach (Match m in Iban.Matches(line))
                {
                    var value = m.Value;
                    // The regex can swallow characters after the IBAN, so one character at a time
                    // is cut from the end until a prefix passes the checksum. The longest valid
                    // prefix wins, and fewer than 15 non-space characters ends the search.
                    while (value.Count(c => c != ' ') >= 15)
                    {
                        if (IsIban(value))
                        {
                            // Cutting can leave a space at the end, which must not be part of the
                            // span.
                            var trimmed = value.EndsWith(' ') ? value[..^1] : value;
                            yield return Make(m.Index, m.Index + trimmed.Length);
                            break;
                        }

                        value = value[..^1];
                    }
                }

                break;

            case SensitiveKind.Card:
                foreach (Match m in Card.Matches(line))
                {
                    if (IsCardNumber(m.Value))
                    {
                        yield return Make(m.Index, m.Index + m.Length);
                    }
                }

                break;

            case SensitiveKind.Phone:
                foreach (Match m in Phone.Matches(line))
                {
                    var value = m.Value;
                    var index = m.Index;

                    // An opening bracket without its closing one cannot start a number.
                    if (value.StartsWith('(') && !value.Contains(')'))
                    {
                        value = value[1..];
                        index += 1;
                    }

                    // Length, date, bracket and separator rules are all checked in IsPhoneNumber.
                    if (!IsPhoneNumber(value))
                    {
                        continue;
                    }

                    yield return Make(index, index + value.Length);
                }

                break;
        }

        SensitiveMatch MakeMatch(Match m) => Make(m.Index, m.Index + m.Length);
        SensitiveMatch Make(int start, int end) =>
            new(kind, start, end, line[start..end]);
    }

    // ------------------------------------------------------------------ checks

    public static bool IsIPv6(string text)
    {
        // Requiring two colons rejects times like "12:30"; "::" alone is rejected as it holds no
        // digit.
        if (text.Count(c => c == ':') < 2 || !text.Any(Uri.IsHexDigit) || text == "::")
        {
            return false;
        }

        return IPAddress.TryParse(text, out var address) && address.AddressFamily == AddressFamily.InterNetworkV6;
    }

    public static bool IsIban(string text)
    {
        // Upper-casing here lets callers pass lower-case text, although the regex only finds upper
        // case.
        var normalized = new string(text.ToUpperInvariant().Where(c => c != ' ').ToArray());
        if (normalized.Length is < 15 or > 34 || !normalized.All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9'))
        {
            return false;
        }

        if (!char.IsAsciiLetter(normalized[0]) || !char.IsAsciiLetter(normalized[1])
            || !char.IsAsciiDigit(normalized[2]) || !char.IsAsciiDigit(normalized[3]))
        {
            return false;
        }

        // ISO 7064 mod 97: rearrange, letters to 10-35, remainder must be 1.
        var rearranged = normalized[4..] + normalized[..4];
        // A digit appends one decimal digit and a letter two. The remainder stays below 97, so the
        // largest step is 96 * 100 + 35 = 9635 and no overflow occurs.
        var remainder = 0;
        foreach (var c in rearranged)
        {
            var value = char.IsAsciiDigit(c) ? c - '0' : c - 'A' + 10;
            remainder = value < 10 ? remainder * 10 + value : remainder * 100 + value;
            remainder %= 97;
        }

        return remainder == 1;
    }

    public static bool IsCardNumber(string text)
    {
        // Only one kind of separator may appear, so "4111 1111-..." with both a space and a hyphen
        // is refused.
        if (text.Where(c => !char.IsAsciiDigit(c)).Distinct().Count() > 1)
        {
            return false;
        }

        var digits = text.Where(char.IsAsciiDigit).Select(c => c - '0').ToList();
        // The first digit must be 2 to 6, and the digits must pass Luhn.
        return digits.Count is >= 13 and <= 19 && digits[0] is >= 2 and <= 6 && Luhn(digits);
    }

    /// <summary>
    /// Walks from the rightmost digit and doubles every second one, folding a doubled 16 to 7. For
    /// 79927398713 the sum is 70, so it passes.
    /// </summary>
    public static bool Luhn(IReadOnlyList<int> digits)
    {
        var sum = 0;
        for (var index = 0; index < digits.Count; index++)
        {
            var value = digits[digits.Count - 1 - index];
            if (index % 2 == 1)
            {
                var doubled = value * 2;
                sum += doubled > 9 ? doubled - 9 : doubled;
            }
            else
            {
                sum += value;
            }
        }

        return sum % 10 == 0;
    }

    /// <summary>
    /// Rejects any two separators in a row, such as "1--2" or "1 . 2".
    /// </summary>
    private static readonly Regex DoubleSeparator = new("[ .\\-/][ .\\-/]|[.\\-/][ ]|[ ][.\\-/]", RegexOptions.CultureInvariant);
    /// <summary>
    /// A ten-digit number with an area code starting 2 to 9 and a separator required before the
    /// last four digits; "2125551234" with no separators fails.
    /// </summary>
    private static readonly Regex NorthAmerican = new(@"^\(?[2-9][0-9]{2}\)?[ .\-]?[0-9]{3}[ .\-][0-9]{4}$", RegexOptions.CultureInvariant);

    public static bool IsPhoneNumber(string text)
    {
        var digits = text.Count(char.IsAsciiDigit);
        // Dates such as "2023-05-12" share the phone shape and are excluded first.
        if (digits is < 7 or > 15 || ContainsDate(text))
        {
            return false;
        }

        var opens = text.Count(c => c == '(');
        // At most one bracket pair, checked by count only.
        if (opens > 1 || text.Count(c => c == ')') != opens)
        {
            return false;
        }

        if (DoubleSeparator.IsMatch(text))
        {
            return false;
        }

        // An explicit international prefix is enough once the length and separator rules pass.
        if (text.StartsWith('+'))
        {
            return true;
        }

        // "00" followed by a non-zero digit is read as an international prefix and needs at least
        // nine digits.
        if (text.StartsWith("00", StringComparison.Ordinal) && text.Length > 2
            && text[2] is >= '1' and <= '9')
        {
            return digits >= 9;
        }

        // A national number starting with a bracket or a zero counts only if it has some separator
        // and at least nine digits.
        if (text.Any(" .-/()".Contains) && (text.StartsWith('(') || text.StartsWith('0')))
        {
            return digits >= 9;
        }

        return NorthAmerican.IsMatch(text);
    }

    /// <summary>
    /// Both regexes require the same separator twice. A year-first date needs a year from 1900 to
    /// 2099 followed by month then day.
    /// </summary>
    public static bool ContainsDate(string text)
    {
        bool IsDay(int v) => v is >= 1 and <= 31;
        bool IsMonth(int v) => v is >= 1 and <= 12;

        foreach (Match m in YearFirst.Matches(text))
        {
            var year = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            var a = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            var b = int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture);

            if (year is >= 1900 and <= 2099 && IsMonth(a) && IsDay(b))
            {
                return true;
            }
        }

        foreach (Match m in YearLast.Matches(text))
        {
            var a = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            var b = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            var separator = m.Groups[2].Value;

            // With slashes either day/month or month/day is accepted, so "12/25/99" is a date.
            // With dashes or dots only day then month is, so "12-25-99" is not.
            if (separator == "/")
            {
                if ((IsDay(a) && IsMonth(b)) || (IsMonth(a) && IsDay(b)))
                {
                    return true;
                }
            }
            else if (IsDay(a) && IsMonth(b))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A surrogate pair or a letter with a combining mark counts as one.
    /// </summary>
    public static int CharacterCount(string text) => new StringInfo(text).LengthInTextElements;

    private static readonly Regex YearFirst = new(@"(?<![0-9])([0-9]{4})([-./])([0-9]{1,2})\2([0-9]{1,2})(?![0-9])", RegexOptions.CultureInvariant);
    /// <summary>
    /// The year may have two or four digits and is not range-checked.
    /// </summary>
    private static readonly Regex YearLast = new(@"(?<![0-9])([0-9]{1,2})([-./])([0-9]{1,2})\2([0-9]{4}|[0-9]{2})(?![0-9])", RegexOptions.CultureInvariant);
}
