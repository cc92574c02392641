/*
 * Tokenizes PDF object syntax from a byte buffer, using a single mutable Position cursor that
 * every reader advances past what it consumed. Read skips whitespace and comments, then dispatches
 * on the next byte to names, literal strings, arrays, dictionaries and hex strings. Any other byte
 * starts a regular token, which becomes a number, reference, boolean, null or keyword. Arrays and
 * dictionaries recurse through Read, and each dictionary is then checked for a following stream
 * body. A stream body is sized from its Length entry, resolved through ResolveLength when that
 * entry is indirect, and otherwise found by scanning for endstream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

/// <summary>
/// Defines the <see langword="namespace" /> used by the PDF engine objects.
/// </summary>
namespace ObreVia.Engine.Objects;

/// <summary>
/// Recursive reader for PDF token structures.
/// </summary>
public sealed class PdfParser
{
    private readonly ReadOnlyMemory<byte> _data;

    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    /// <param name="data">The binary data being processed.</param>
    /// <param name="position">The byte offset or position to use.</param>
    public PdfParser(ReadOnlyMemory<byte> data, int position = 0)
    {
        _data = data;
        Position = position;
    }

    /// <summary>
    /// Gets or sets the value.
    /// </summary>
    public int Position { get; set; }
    /// <summary>
    /// Gets the length of the object value.
    /// </summary>
    public int Length => _data.Length;
    /// <summary>
    /// Gets or sets the value.
    /// </summary>
    public Func<PdfReference, PdfObject?>? ResolveLength { get; init; }

    private ReadOnlySpan<byte> Span => _data.Span;

    /// <summary>
    /// Executes the is whitespace operation.
    /// </summary>
    /// <param name="b">The b value to use.</param>
    public static bool IsWhitespace(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;
    /// <summary>
    /// Executes the is delimiter operation.
    /// </summary>
    /// <param name="b">The b value to use.</param>
    public static bool IsDelimiter(byte b) => b is (byte)'%' or (byte)'(' or (byte)')' or (byte)'/' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}';
    /// <summary>
    /// Tokens such as numbers, keywords and name bodies are maximal runs of bytes that are neither
    /// whitespace nor delimiters.
    /// </summary>
    private static bool IsRegular(byte b) => !IsWhitespace(b) && !IsDelimiter(b);
    /// <summary>
    /// Performs the skip whitespace operation.
    /// </summary>
    public void SkipWhitespace()
    {
        var span = Span;
        while (Position < span.Length)
        {
            var b = span[Position];
            if (IsWhitespace(b))
            {
                Position++;
                continue;
            }

            // A % comment is skipped up to, but not including, its CR or LF; the outer loop then
            // consumes that line ending as whitespace.
            if (b != (byte)'%') break;
            while (Position < span.Length && span[Position] is not (byte)'\n' and not (byte)'\r') Position++;
        }
    }

    /// <summary>
    /// Performs the peek keyword operation.
    /// </summary>
    public string? PeekKeyword()
    {
        // The saved position is restored, so peeking never consumes input; the result is null at
        // end of data or when a delimiter comes next.
        var save = Position;
        SkipWhitespace();
        var keyword = ReadRegular();
        Position = save;
        return keyword;
    }

    private string? ReadRegular()
    {
        var span = Span;
        var start = Position;
        while (Position < span.Length && IsRegular(span[Position])) Position++;
        // Returns null without moving when the cursor is at a delimiter, whitespace or end of
        // data.
        if (Position <= start) return null;
        // Latin-1 maps each byte to exactly one char, so token text keeps every byte value.
        return Encoding.Latin1.GetString(span.Slice(start, Position - start));
    }

    /// <summary>
    /// Performs the read object header operation.
    /// </summary>
    /// <param name="number">The number value to use.</param>
    /// <param name="generation">The generation value to use.</param>
    public bool ReadObjectHeader(out int number, out int generation)
    {
        number = generation = 0;
        SkipWhitespace();
        var first = ReadRegular();
        // NumberStyles.None rejects signs and spaces, so a header such as "-1 0 obj" fails; on
        // failure the cursor stays after whatever tokens were read.
        if (first is null || !int.TryParse(first, NumberStyles.None, CultureInfo.InvariantCulture, out number)) return false;
        SkipWhitespace();
        var second = ReadRegular();
        if (second is null || !int.TryParse(second, NumberStyles.None, CultureInfo.InvariantCulture, out generation)) return false;
        SkipWhitespace();
        // For example, "12 0 obj" sets number 12 and generation 0 and returns true, leaving the
        // cursor just after obj.
        return ReadRegular() == "obj";
    }

    /// <summary>
    /// Performs the read operation.
    /// </summary>
    public PdfObject Read()
    {
        // Deeply nested input such as thousands of '[' produces a FormatException here rather than
        // overflowing the stack during recursion.
        if (!RuntimeHelpers.TryEnsureSufficientExecutionStack()) throw new FormatException($"Objects are nested too deeply at {Position}.");
        SkipWhitespace();
        var span = Span;
        if (Position >= span.Length) throw new FormatException("Unexpected end of data.");
        var b = span[Position];
        switch (b)
        {
            case (byte)'/':
                return ReadName();
            case (byte)'(':
                return ReadLiteralString();
            case (byte)'[':
                Position++;
                var array = new PdfArray();
                while (true)
                {
                    SkipWhitespace();
                    if (Position >= span.Length) throw new FormatException("Unterminated array.");
                    if (span[Position] == (byte)']')
                    {
                        Position++;
                        return array;
                    }

                    array.Items.Add(Read());
                }
            case (byte)'<':
                // Two '<' bytes open a dictionary; a single '<' opens a hex string.
                if (Position + 1 < span.Length && span[Position + 1] == (byte)'<')
                {
                    Position += 2;
                    var dictionary = new PdfDictionary();
                    while (true)
                    {
                        SkipWhitespace();
                        // Two bytes must remain so the ">>" terminator can be tested.
                        if (Position + 1 >= span.Length) throw new FormatException("Unterminated dictionary.");
                        if (span[Position] == (byte)'>' && span[Position + 1] == (byte)'>')
                        {
                            Position += 2;
                            break;
                        }

                        var key = Read() as PdfName ?? throw new FormatException("A dictionary key is not a name.");
                        var value = Read();
                        // Null values are dropped, so the key stays absent. A repeated key keeps
                        // its first slot but takes the later value, through the indexer setter.
                        if (value is not PdfNull) dictionary[key.Value] = value;
                    }

                    // Every dictionary passes through here; when no stream keyword follows, it is
                    // returned unchanged.
                    return ReadStreamAfter(dictionary);
                }

                return ReadHexString();
        }

        var token = ReadRegular() ?? throw new FormatException($"Unexpected byte {b} at {Position}.");
        // Tokens that start with a digit, sign or dot are numeric; anything else falls through to
        // the keyword switch.
        if (token[0] is (>= '0' and <= '9') or '+' or '-' or '.')
        {
            // A whole integer may be the first part of an indirect reference, so the next two
            // tokens are inspected; for example, "12 0 R" yields reference 12 0.
            if (!token.Contains('.') && long.TryParse(token, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var integer))
            {
                var save = Position;
                SkipWhitespace();
                // Negative integers are never treated as object numbers.
                if (integer >= 0)
                {
                    var generation = ReadRegular();
                    if (generation is not null && int.TryParse(generation, NumberStyles.None, CultureInfo.InvariantCulture, out var generationNumber))
                    {
                        SkipWhitespace();
                        if (ReadRegular() == "R") return new PdfReference((int)integer, generationNumber);
                    }
                }

                // Rewinds when no R follows, so in "[1 2 3]" the 2 is not swallowed and the next
                // Read returns it.
                Position = save;
                return new PdfNumber(integer);
            }

            // Tokens with a dot, or integers too large for long, are parsed as reals.
            return new PdfNumber(ParseReal(token));
        }
        return token switch
        {
            "true" => new PdfBoolean(true),
            "false" => new PdfBoolean(false),
            "null" => PdfNull.Instance,
            _ => new PdfKeyword(token)
        };
    }

    private static double ParseReal(string token)
    {
        if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return value;
        // Fallback for malformed reals. It keeps one leading sign, the first dot and all digits.
        // For example, "--5.2.1" becomes "-5.21", while "5-3" becomes "53".
        var builder = new StringBuilder();
        var sign = false;
        var point = false;
        foreach (var ch in token)
        {
            if (ch is '+' or '-')
            {
                if (builder.Length == 0 && !sign)
                {
                    builder.Append(ch);
                    sign = true;
                }
            }
            else if (ch == '.')
            {
                if (!point)
                {
                    builder.Append(ch);
                    point = true;
                }
            }
            else if (char.IsAsciiDigit(ch)) builder.Append(ch);
        }

        // When nothing parseable remains, as for a lone "-", the value is 0.
        return double.TryParse(builder.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0;
    }

    private PdfName ReadName()
    {
        var span = Span;
        // Skips the leading '/', which is not part of the name value.
        Position++;
        var bytes = new List<byte>();
        while (Position < span.Length && IsRegular(span[Position]))
        {
            var b = span[Position++];
            // A #xx escape decodes to one byte, so "/A#20B" yields "A B"; a '#' without two
            // following hex digits is kept literally.
            if (b == (byte)'#' && Position + 1 < span.Length)
            {
                var hi = Hex(span[Position]);
                var lo = Hex(span[Position + 1]);
                if (hi >= 0 && lo >= 0)
                {
                    bytes.Add((byte)((hi << 4) | lo));
                    Position += 2;
                    continue;
                }
            }

            bytes.Add(b);
        }

        return new PdfName(Encoding.Latin1.GetString([.. bytes]));
    }

    /// <summary>
    /// Performs the hex operation.
    /// </summary>
    /// <param name="b">The b value to use.</param>
    public static int Hex(byte b) => b is >= (byte)'0' and <= (byte)'9' ? b - '0' : b is >= (byte)'A' and <= (byte)'F' ? b - 'A' + 10 : b is >= (byte)'a' and <= (byte)'f' ? b - 'a' + 10 : -1;

    private PdfString ReadHexString()
    {
        var span = Span;
        Position++;
        var bytes = new List<byte>();
        // high holds a pending first nibble, or -1 when none is waiting.
        var high = -1;
        while (Position < span.Length && span[Position] != (byte)'>')
        {
            var value = Hex(span[Position++]);
            // Whitespace and any other non-hex bytes inside the brackets are ignored.
            if (value < 0) continue;
            if (high < 0) high = value;
            else
            {
                bytes.Add((byte)((high << 4) | value));
                high = -1;
            }
        }

        Position++;
        // An odd digit count pads the last nibble with zero, so "<ABC>" yields the bytes AB and
        // C0.
        if (high >= 0) bytes.Add((byte)(high << 4));
        // The hex flag lets PdfSerializer write the string back in hex form.
        return new PdfString([.. bytes], true);
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1502:Avoid excessive complexity", Justification = "PDF literal strings support divergent delimiter, escape, octal and line-ending rules in one parser.")]
    private PdfString ReadLiteralString()
    {
        var span = Span;
        Position++;
        var bytes = new List<byte>();
        // depth counts unescaped parentheses, so balanced inner pairs such as "(a(b)c)" stay in
        // the content.
        var depth = 1;
        while (Position < span.Length)
        {
            var b = span[Position++];
            // A backslash that is the final byte of the data is not treated as an escape.
            if (b == (byte)'\\' && Position < span.Length)
            {
                var escaped = span[Position++];
                switch (escaped)
                {
                    case (byte)'n': bytes.Add(10); break;
                    case (byte)'r': bytes.Add(13); break;
                    case (byte)'t': bytes.Add(9); break;
                    case (byte)'b': bytes.Add(8); break;
                    case (byte)'f': bytes.Add(12); break;
                    // A backslash before a line ending is a line continuation and adds no byte;
                    // for CR LF, both bytes are consumed.
                    case (byte)'\n': break;
                    case (byte)'\r':
                        if (Position < span.Length && span[Position] == (byte)'\n') Position++;
                        break;
                    // An octal escape takes at most three digits. "\101" gives 65, and "\0053"
                    // gives byte 5 followed by the literal '3'.
                    case >= (byte)'0' and <= (byte)'7':
                        var octal = escaped - '0';
                        var count = 0;
                        while (++count < 3 && Position < span.Length && span[Position] is >= (byte)'0' and <= (byte)'7') octal = (octal * 8) + (span[Position++] - '0');
                        bytes.Add((byte)octal);
                        break;
                    // Any other escaped byte, including ( ) and \, is stored as itself.
                    default: bytes.Add(escaped); break;
                }
                continue;
            }

            if (b == (byte)'(') depth++;
            // The parenthesis that closes the outer level is consumed but not stored; an
            // unterminated string runs to the end of the data.
            if (b == (byte)')' && --depth == 0) break;
            bytes.Add(b);
        }

        return new PdfString([.. bytes]);
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1502:Avoid excessive complexity", Justification = "Stream parsing validates declared length, fallback endstream markers and optional EOL bytes together.")]
    private PdfObject ReadStreamAfter(PdfDictionary dictionary)
    {
        // Position is saved so that, when no stream keyword follows, the tokens after the
        // dictionary stay unread.
        var save = Position;
        SkipWhitespace();
        var span = Span;
        if (Position + 6 > span.Length || !span.Slice(Position, 6).SequenceEqual("stream"u8))
        {
            Position = save;
            return dictionary;
        }

        Position += 6;
        // The EOL after the stream keyword may be CR LF, LF or a lone CR; only these bytes are
        // skipped before the data starts.
        if (Position < span.Length && span[Position] == (byte)'\r') Position++;
        if (Position < span.Length && span[Position] == (byte)'\n') Position++;
        var start = Position;
        var length = -1;
        var lengthValue = dictionary["Length"];
        // An indirect Length is looked up through the callback; without one, or when it does not
        // give a number, length stays -1.
        if (lengthValue is PdfReference reference) lengthValue = ResolveLength?.Invoke(reference);
        if (lengthValue is PdfNumber number) length = number.Int;
        // The declared length is used only if it fits in the buffer and is followed, after
        // optional whitespace, by endstream.
        if (length < 0 || length > span.Length - start || !EndsStream(start + length))
        {
            // Fallback: data runs to the first endstream, or to the end of the buffer, minus a
            // trailing LF and CR. For example, start 100 with "\r\nendstream" at 108 gives length
            // 8.
            var endstream = IndexOf(span, "endstream"u8, start);
            if (endstream < 0) endstream = span.Length;
            var end = endstream;
            if (end > start && span[end - 1] == (byte)'\n') end--;
            if (end > start && span[end - 1] == (byte)'\r') end--;
            length = end - start;
        }

        var data = span.Slice(start, length).ToArray();
        // The cursor moves past the data and past endstream when present; anything after it, such
        // as endobj, is left for the caller.
        Position = start + length;
        SkipWhitespace();
        if (Position + 9 <= span.Length && span.Slice(Position, 9).SequenceEqual("endstream"u8)) Position += 9;
        return new PdfStream(dictionary, data);
    }

    private bool EndsStream(int position)
    {
        var span = Span;
        while (position < span.Length && IsWhitespace(span[position])) position++;
        // Any amount of whitespace may sit between the data and endstream.
        return position + 9 <= span.Length && span.Slice(position, 9).SequenceEqual("endstream"u8);
    }

    /// <summary>
    /// Executes the index of operation.
    /// </summary>
    /// <param name="data">The binary data being processed.</param>
    /// <param name="value">The value to write, calculate or compare.</param>
    /// <param name="from">The from value to use.</param>
    public static int IndexOf(ReadOnlySpan<byte> data, ReadOnlySpan<byte> value, int from)
    {
        // A start at or beyond the end returns -1; otherwise the match index is converted back
        // into an offset in the full buffer.
        if (from >= data.Length) return -1;
        var index = data[from..].IndexOf(value);
        return index >= 0 ? from + index : -1;
    }

    /// <summary>
    /// Executes the last index of operation.
    /// </summary>
    /// <param name="data">The binary data being processed.</param>
    /// <param name="value">The value to write, calculate or compare.</param>
    /// <param name="before">The before value to use.</param>
    public static int LastIndexOf(ReadOnlySpan<byte> data, ReadOnlySpan<byte> value, int before) => data[..Math.Min(before, data.Length)].LastIndexOf(value);
}
