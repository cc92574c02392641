/*
 * Reads PDF objects from a byte buffer by recursive descent, moving one shared Position cursor
 * that callers may also set to seek. Read looks at the first non-whitespace byte to choose a name,
 * a literal or hex string, an array or a dictionary. Otherwise it reads a regular token as a
 * number, reference, boolean, null or keyword. Arrays and dictionaries recurse through ReadNested,
 * which counts depth in _depth so that very deep nesting throws instead of exhausting the stack. A
 * dictionary followed by the stream keyword becomes a stream, whose data length comes from /Length
 * (resolved through ResolveLength when it is a reference) or else from a search for endstream.
 */
using System.Globalization;
using System.Text;

namespace ObreVia.Engine.Objects;

/// <summary>
/// Parses PDF objects from a byte sequence.
/// </summary>
public sealed class PdfParser
{
    /// <summary>
    /// Nesting limit for array and dictionary elements; ReadNested throws once _depth reaches it,
    /// so a 257th level of nesting fails.
    /// </summary>
    private const int MaxDepth = 256;

    private readonly ReadOnlyMemory<byte> _data;
    /// <summary>
    /// Current nesting level, raised and lowered around each nested Read and shared by every call
    /// on this instance.
    /// </summary>
    private int _depth;

    public PdfParser(ReadOnlyMemory<byte> data, int position = 0)
    {
        _data = data;
        Position = position;
    }

    /// <summary>
    /// Byte offset of the next unread byte; every read method advances it, and the lookahead code
    /// saves and restores it.
    /// </summary>
    public int Position { get; set; }

    public int Length => _data.Length;

    /// <summary>Resolves a stream /Length that is itself a reference.</summary>
    public Func<PdfReference, PdfObject?>? ResolveLength { get; init; }

    private ReadOnlySpan<byte> Span => _data.Span;

    /// <summary>
    /// The six PDF whitespace bytes: NUL, tab, line feed, form feed, carriage return and space.
    /// </summary>
    public static bool IsWhitespace(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;

    public static bool IsDelimiter(byte b) => b is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>'
        or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';

    private static bool IsRegular(byte b) => !IsWhitespace(b) && !IsDelimiter(b);

    /// <summary>
    /// Skips whitespace and % comments; a comment runs up to the next CR or LF, which the next turn
    /// of the loop then consumes as whitespace.
    /// </summary>
    public void SkipWhitespace()
    {
        var data = Span;
        while (Position < data.Length)
        {
            var b = data[Position];
            if (IsWhitespace(b))
            {
                Position++;
            }
            else if (b == (byte)'%')
            {
                while (Position < data.Length && data[Position] is not (byte)'\n' and not (byte)'\r')
                {
                    Position++;
                }
            }
            else
            {
                break;
            }
        }
    }

    /// <summary>
    /// The next regular token, without committing to parsing it. Used to tell
    /// an object header from an ordinary number.
    /// </summary>
    public string? PeekKeyword()
    {
        var saved = Position;
        SkipWhitespace();
        var token = ReadRegular();
        // Restoring Position means nothing is consumed; the result is null when the next byte is a
        // delimiter or the data has ended.
        Position = saved;
        return token;
    }

    /// <summary>
    /// Reads a run of regular bytes as Latin-1 text, one char per byte, and returns null without
    /// moving when the current byte is not regular.
    /// </summary>
    private string? ReadRegular()
    {
        var data = Span;
        var start = Position;
        while (Position < data.Length && IsRegular(data[Position]))
        {
            Position++;
        }
        return Position == start ? null : Encoding.Latin1.GetString(data.Slice(start, Position - start));
    }

    /// <summary>Reads "12 0 obj", leaving the parser at the object value.</summary>
    public bool ReadObjectHeader(out int number, out int generation)
    {
        // On failure Position is left wherever reading stopped, not restored, so a caller that
        // retries must save it first.
        number = generation = 0;
        SkipWhitespace();
        var numberToken = ReadRegular();
        // NumberStyles.None rejects signs and surrounding whitespace, so "-1 0 obj" or "+1 0 obj"
        // fails.
        if (numberToken is null || !int.TryParse(numberToken, NumberStyles.None, CultureInfo.InvariantCulture, out number))
        {
            return false;
        }
        SkipWhitespace();
        var generationToken = ReadRegular();
        if (generationToken is null || !int.TryParse(generationToken, NumberStyles.None, CultureInfo.InvariantCulture, out generation))
        {
            return false;
        }
        SkipWhitespace();
        // Succeeds only if the third token is exactly obj, so "12 0 R" returns false.
        return ReadRegular() == "obj";
    }

    /// <summary>Reads one object. Throws if the data is malformed.</summary>
    public PdfObject Read()
    {
        SkipWhitespace();
        var data = Span;
        if (Position >= data.Length)
        {
            throw new FormatException("Unexpected end of data.");
        }

        var b = data[Position];
        switch ((char)b)
        {
            case '/':
                return ReadName();
            case '(':
                return ReadLiteralString();
            case '[':
            {
                Position++;
                var array = new PdfArray(null);
                while (true)
                {
                    SkipWhitespace();
                    if (Position >= data.Length)
                    {
                        throw new FormatException("Unterminated array.");
                    }
                    if (data[Position] == (byte)']')
                    {
                        Position++;
                        break;
                    }
                    // Each element goes through ReadNested so the depth limit applies to it.
                    array.Items.Add(ReadNested());
                }
                return array;
            }
            // This guarded case must stay before the plain '<' case: two angle brackets open a
            // dictionary, while one opens a hex string.
            case '<' when Position + 1 < data.Length && data[Position + 1] == (byte)'<':
            {
                Position += 2;
                var dictionary = new PdfDictionary();
                while (true)
                {
                    SkipWhitespace();
                    // Two bytes are needed to test for the closing >>, so a single trailing byte
                    // also counts as unterminated.
                    if (Position + 1 >= data.Length)
                    {
                        throw new FormatException("Unterminated dictionary.");
                    }
                    if (data[Position] == (byte)'>' && data[Position + 1] == (byte)'>')
                    {
                        Position += 2;
                        break;
                    }
                    if (ReadNested() is not PdfName key)
                    {
                        throw new FormatException("A dictionary key is not a name.");
                    }
                    var value = ReadNested();
                    // Entries whose value is null are dropped, so the dictionary never holds a
                    // PdfNull; a repeated key keeps the last value in the first key's position.
                    if (value is not PdfNull)
                    {
                        dictionary[key.Value] = value;
                    }
                }
                // ReadStreamAfter returns the dictionary itself when no stream keyword follows it.
                return ReadStreamAfter(dictionary);
            }
            case '<':
                return ReadHexString();
            default:
                break;
        }

        // Reaching here on a delimiter such as ')' or '>' yields no token and throws.
        var token = ReadRegular() ?? throw new FormatException($"Unexpected byte {b} at {Position}.");
        if ((token[0] is >= '0' and <= '9') || token[0] is '+' or '-' or '.')
        {
            // Could be a number, or the start of "5 0 R".
            if (!token.Contains('.') && long.TryParse(token, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var integer))
            {
                // Saved so that the number alone can be returned when the next two tokens are not
                // a generation followed by R.
                var save = Position;
                SkipWhitespace();
                // Negative integers are never object numbers, so only non-negative ones try the
                // reference form.
                if (integer >= 0)
                {
                    var genToken = ReadRegular();
                    if (genToken is not null && int.TryParse(genToken, NumberStyles.None, CultureInfo.InvariantCulture, out var generation))
                    {
                        SkipWhitespace();
                        if (ReadRegular() == "R")
                        {
                            return new PdfReference((int)integer, generation);
                        }
                    }
                }
                // For example, in "[1 2 3]" reading 1 sees 2 and then 3 rather than R, so it
                // rewinds and 2 and 3 are read later as their own numbers.
                Position = save;
                return new PdfNumber(integer);
            }
            // Tokens with a point, integers too large for long, and tokens with stray signs go
            // through ParseReal, e.g. "1.5" or "--2".
            return new PdfNumber(ParseReal(token));
        }

        // Any token that is not true, false or null, such as a content operator, becomes a
        // keyword.
        return token switch
        {
            "true" => new PdfBoolean(true),
            "false" => new PdfBoolean(false),
            "null" => PdfNull.Instance,
            _ => new PdfKeyword(token),
        };
    }

    /// <summary>Reads an element of an array or dictionary, one level deeper.</summary>
    private PdfObject ReadNested()
    {
        if (_depth >= MaxDepth)
        {
            throw new FormatException("Objects are nested too deeply.");
        }
        _depth++;
        try
        {
            return Read();
        }
        finally
        {
            // Decrementing in finally keeps _depth correct after a FormatException, so the same
            // parser can read again.
            _depth--;
        }
    }

    /// <summary>
    /// Parses a real number. A malformed token falls back to its digits, one
    /// leading sign and one point; anything still unreadable becomes 0.
    /// </summary>
    private static double ParseReal(string token)
    {
        // NumberStyles.Float also accepts exponents, so "1e3" parses as 1000 here.
        if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            return value;
        }
        var sb = new StringBuilder();
        var sign = false;
        var dot = false;
        // The fallback keeps digits, a sign only as the very first kept character, and the first
        // point: "1.2.3" becomes "1.23", "--2" becomes "-2" and "5-3" becomes "53".
        foreach (var c in token)
        {
            if (c is '+' or '-')
            {
                if (sb.Length == 0 && !sign)
                {
                    sb.Append(c);
                    sign = true;
                }
            }
            else if (c == '.')
            {
                if (!dot)
                {
                    sb.Append(c);
                    dot = true;
                }
            }
            else if (char.IsAsciiDigit(c))
            {
                sb.Append(c);
            }
        }
        // A token with no digits, such as a lone "+", still fails and yields 0.
        return double.TryParse(sb.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0;
    }

    private PdfName ReadName()
    {
        var data = Span;
        Position++; // '/'
        var bytes = new List<byte>();
        while (Position < data.Length && IsRegular(data[Position]))
        {
            var b = data[Position++];
            // A # followed by two hex digits decodes to one byte, so "/A#20B" reads as "A B"; a #
            // without two hex digits after it is kept as is.
            if (b == (byte)'#' && Position + 1 < data.Length)
            {
                var hi = Hex(data[Position]);
                var lo = Hex(data[Position + 1]);
                if (hi >= 0 && lo >= 0)
                {
                    bytes.Add((byte)((hi << 4) | lo));
                    Position += 2;
                    continue;
                }
            }
            bytes.Add(b);
        }
        // Latin-1 maps each byte to one char, so a name round-trips byte for byte through the
        // Latin-1 encoding in WriteName.
        return new PdfName(Encoding.Latin1.GetString(bytes.ToArray()));
    }

    public static int Hex(byte b) => b switch
    {
        >= (byte)'0' and <= (byte)'9' => b - '0',
        >= (byte)'A' and <= (byte)'F' => b - 'A' + 10,
        >= (byte)'a' and <= (byte)'f' => b - 'a' + 10,
        _ => -1,
    };

    private PdfString ReadHexString()
    {
        var data = Span;
        Position++; // '<'
        var bytes = new List<byte>();
        var pending = -1;
        while (Position < data.Length && data[Position] != (byte)'>')
        {
            // Non-hex bytes, including whitespace between digits, are skipped.
            var h = Hex(data[Position++]);
            if (h < 0)
            {
                continue;
            }
            if (pending < 0)
            {
                pending = h;
            }
            else
            {
                bytes.Add((byte)((pending << 4) | h));
                pending = -1;
            }
        }
        Position++; // '>'
        // An odd digit count pads the last digit with zero: "<ABC>" gives 0xAB, 0xC0.
        if (pending >= 0)
        {
            bytes.Add((byte)(pending << 4));
        }
        return new PdfString(bytes.ToArray(), hex: true);
    }

    /// <summary>
    /// Literal strings with balanced unescaped parentheses.
    /// </summary>
    private PdfString ReadLiteralString()
    {
        var data = Span;
        Position++; // '('
        var bytes = new List<byte>();
        // Unescaped ( raises depth, and the string ends at the ) that brings it back to zero, so
        // "(a(b)c)" yields a(b)c.
        var depth = 1;
        while (Position < data.Length)
        {
            var b = data[Position++];
            if (b == (byte)'\\' && Position < data.Length)
            {
                var escaped = data[Position++];
                switch ((char)escaped)
                {
                    case 'n': bytes.Add((byte)'\n'); break;
                    case 'r': bytes.Add((byte)'\r'); break;
                    case 't': bytes.Add((byte)'\t'); break;
                    case 'b': bytes.Add(8); break;
                    case 'f': bytes.Add(12); break;
                    // A backslash before an end of line is a line continuation: the backslash
                    // together with a following CR, LF or CRLF adds nothing.
                    case '\r':
                        if (Position < data.Length && data[Position] == (byte)'\n')
                        {
                            Position++;
                        }
                        break;
                    case '\n':
                        break;
                    // Up to three octal digits are read, e.g. "\101" gives 65.
                    case >= '0' and <= '7':
                    {
                        var value = escaped - '0';
                        for (var i = 0; i < 2 && Position < data.Length && data[Position] is >= (byte)'0' and <= (byte)'7'; i++)
                        {
                            value = value * 8 + (data[Position++] - '0');
                        }
                        bytes.Add((byte)value);
                        break;
                    }
                    default:
                        // Any other escaped byte stands for itself, so \( \) and \\ give the bare
                        // characters.
                        bytes.Add(escaped);
                        break;
                }
                continue;
            }
            if (b == (byte)'(')
            {
                depth++;
            }
            if (b == (byte)')' && --depth == 0)
            {
                break;
            }
            bytes.Add(b);
        }
        // If the data ends before the closing parenthesis, the bytes read so far are returned
        // without an error.
        return new PdfString(bytes.ToArray());
    }

    private PdfObject ReadStreamAfter(PdfDictionary dictionary)
    {
        var save = Position;
        SkipWhitespace();
        var data = Span;
        if (Position + 6 > data.Length || !data.Slice(Position, 6).SequenceEqual("stream"u8))
        {
            // Without a stream keyword, the cursor rewinds over the skipped whitespace and the
            // plain dictionary is returned.
            Position = save;
            return dictionary;
        }
        Position += 6;
        // Consumes the end of line after the keyword: CRLF, LF or a lone CR.
        if (Position < data.Length && data[Position] == (byte)'\r')
        {
            Position++;
        }
        if (Position < data.Length && data[Position] == (byte)'\n')
        {
            Position++;
        }

        var start = Position;
        var length = -1;
        // Without a resolver, or when the resolved value is not a number, the length stays -1; a
        // /Length of any other type also leaves -1.
        if (dictionary["Length"] is PdfReference reference)
        {
            length = (ResolveLength?.Invoke(reference) as PdfNumber)?.Int ?? -1;
        }
        else if (dictionary["Length"] is PdfNumber number)
        {
            length = number.Int;
        }

        // The declared length is trusted only if it fits in the data and is followed, after
        // whitespace, by endstream; otherwise the data runs up to the next endstream, or up to the
        // end of the buffer.
        if (length < 0 || length > data.Length - start || !EndsStream(start + length))
        {
            var end = IndexOf(data, "endstream"u8, start);
            if (end < 0)
            {
                end = data.Length;
            }
            var actual = end;
            // One LF and then one CR right before endstream are taken as the end-of-line marker
            // rather than data: "abc\r\nendstream" gives length 3.
            if (actual > start && data[actual - 1] == (byte)'\n')
            {
                actual--;
            }
            if (actual > start && data[actual - 1] == (byte)'\r')
            {
                actual--;
            }
            length = actual - start;
        }

        var stream = data.Slice(start, length).ToArray();
        Position = start + length;
        // Leaves Position after endstream when it is present, so the next read continues past the
        // stream.
        SkipWhitespace();
        if (Position + 9 <= data.Length && data.Slice(Position, 9).SequenceEqual("endstream"u8))
        {
            Position += 9;
        }
        return new PdfStream(dictionary, stream);
    }

    /// <summary>
    /// Only whitespace is skipped before endstream here; comments are not.
    /// </summary>
    private bool EndsStream(int position)
    {
        var data = Span;
        while (position < data.Length && IsWhitespace(data[position]))
        {
            position++;
        }
        return position + 9 <= data.Length && data.Slice(position, 9).SequenceEqual("endstream"u8);
    }

    /// <summary>
    /// Returns an absolute index into data rather than one relative to from, or -1 when the value
    /// is not found or from is past the end.
    /// </summary>
    public static int IndexOf(ReadOnlySpan<byte> data, ReadOnlySpan<byte> value, int from)
    {
        if (from >= data.Length)
        {
            return -1;
        }
        var index = data.Slice(from).IndexOf(value);
        return index < 0 ? -1 : from + index;
    }

    /// <summary>
    /// Only the bytes before the before offset, clamped to the data length, are searched; the
    /// result is already absolute because the slice starts at 0.
    /// </summary>
    public static int LastIndexOf(ReadOnlySpan<byte> data, ReadOnlySpan<byte> value, int before)
        => data.Slice(0, Math.Min(before, data.Length)).LastIndexOf(value);
}
