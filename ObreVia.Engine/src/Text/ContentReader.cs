using ObreVia.Engine.Objects;

namespace ObreVia.Engine.Text;

/// <summary>
/// Reads a content stream into its operations. Each operation spans from its first operand (or its
/// operator when it has none) to just after its operator; an inline image is one "BI" operation
/// whose only operand is its parameter dictionary and whose span covers BI … ID data EI. Comments
/// are skipped.
/// </summary>
public sealed class ContentReader
{
    private readonly byte[] _bytes;

    public ContentReader(byte[] bytes)
    {
        _bytes = bytes;
    }

    public IReadOnlyList<Operation> ReadOperations()
    {
        var operations = new List<Operation>();
        var operands = new List<Operand>();
        var parser = new PdfParser(_bytes);
        var start = -1;
        while (true)
        {
            parser.SkipWhitespace();
            if (parser.Position >= _bytes.Length) break;
            var at = parser.Position;
            PdfObject value;
            try
            {
                value = parser.Read();
            }
            catch (FormatException)
            {
                // A byte that starts no object (a stray ')' or '>') is passed over; an unclosed
                // array or dictionary ends the content.
                if (_bytes[at] is (byte)')' or (byte)'>' or (byte)']' or (byte)'}' or (byte)'{')
                {
                    parser.Position = at + 1;
                    continue;
                }
                break;
            }
            if (start < 0) start = at;
            if (value is not PdfKeyword keyword)
            {
                operands.Add(ToOperand(value));
                continue;
            }
            if (keyword.Value == "BI")
            {
                operands.Add(Operand.OfDictionary(InlineImage(parser)));
            }
            operations.Add(new Operation(keyword.Value, operands.ToArray(), start, parser.Position));
            operands.Clear();
            start = -1;
        }
        return operations;
    }

    /// <summary>
    /// Reads an inline image's parameters up to ID, then steps over its data to just after EI: the
    /// first "EI" with white space before it and white space, a delimiter or the end after it.
    /// </summary>
    private Dictionary<string, Operand> InlineImage(PdfParser parser)
    {
        var parameters = new Dictionary<string, Operand>();
        while (true)
        {
            parser.SkipWhitespace();
            if (parser.Position >= _bytes.Length) return parameters;
            var key = parser.Read();
            if (key is PdfKeyword { Value: "ID" }) break;
            if (key is PdfName name) parameters[name.Value] = ToOperand(parser.Read());
        }
        // One white-space byte separates ID from the data.
        var data = Math.Min(parser.Position + 1, _bytes.Length);
        var end = _bytes.Length;
        for (var at = data; at + 1 < _bytes.Length; at++)
        {
            if (_bytes[at] == (byte)'E' && _bytes[at + 1] == (byte)'I'
                && (at == data || PdfParser.IsWhitespace(_bytes[at - 1]))
                && (at + 2 == _bytes.Length || PdfParser.IsWhitespace(_bytes[at + 2]) || PdfParser.IsDelimiter(_bytes[at + 2])))
            {
                end = at + 2;
                break;
            }
        }
        parser.Position = end;
        return parameters;
    }

    private static Operand ToOperand(PdfObject value)
    {
        switch (value)
        {
            case PdfNumber number:
                return Operand.OfNumber(number.Value);
            case PdfName name:
                return Operand.OfName(name.Value);
            case PdfString text:
                return Operand.OfString(text.Bytes);
            case PdfBoolean boolean:
                return Operand.OfBoolean(boolean.Value);
            case PdfArray array:
                return Operand.OfArray(array.Items.Select(ToOperand).ToArray());
            case PdfDictionary dictionary:
            {
                var entries = new Dictionary<string, Operand>();
                foreach (var (key, item) in dictionary.Entries) entries[key] = ToOperand(item);
                return Operand.OfDictionary(entries);
            }
            default:
                // null, and what content cannot hold (references, keywords inside arrays).
                return Operand.Null;
        }
    }
}
