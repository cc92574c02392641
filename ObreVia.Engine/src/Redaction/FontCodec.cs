using System;
using System.Collections.Generic;
using System.Linq;
using ObreVia.Engine.Objects;
using ObreVia.Engine.Text;

namespace ObreVia.Engine.Redaction;

/// <summary>
/// A character code and the number of bytes it takes.
/// </summary>
public readonly record struct CharCode(uint Value, int Length)
{
    /// <summary>Length participates: the same numeric value at a different length is a different character.</summary>
    public ulong Key => ((ulong)Length << 32) | Value;

    /// <summary>
    /// Big-endian, most significant byte first: Value 0x8140 with Length 2 gives 81 40, and Value
    /// 0x41 with Length 2 gives 00 41.
    /// </summary>
    public byte[] Bytes
    {
        get
        {
            var bytes = new byte[Length];
            for (var i = 0; i < Length; i++) bytes[i] = (byte)(Value >> (8 * (Length - 1 - i)));
            return bytes;
        }
    }
}

/// <summary>How a font's bytes split into character codes.</summary>
public sealed class FontCodec
{
    public bool Supported { get; private init; } = true;
    public bool Vertical { get; private init; }
    /// <summary>Type 0. Simple fonts use one byte per character.</summary>
    public bool IsComposite { get; private init; }

    private enum Scheme { OneByte, TwoBytes, Utf16, LeadBytes, Ranges }
    private Scheme _scheme;
    private (byte, byte)[] _leads = Array.Empty<(byte, byte)>();   // lead-byte ranges for a CJK encoding
    private readonly List<(byte[] Low, byte[] High)> _ranges = new();

    /// <summary>
    /// These instances are shared by every simple or unsupported font, so they are never modified
    /// after construction.
    /// </summary>
    public static readonly FontCodec Simple = new() { _scheme = Scheme.OneByte };
    public static readonly FontCodec Unsupported = new() { Supported = false };

    public static FontCodec For(PdfDictionary font, Func<PdfObject?, PdfObject?> resolve)
    {
        // A missing or non-name subtype becomes an empty string and falls through to Unsupported.
        var subtype = resolve(font["Subtype"]) is PdfName n ? n.Value : "";
        if (subtype is "Type1" or "MMType1" or "TrueType" or "Type3") return Simple;
        if (subtype != "Type0") return Unsupported;

        return resolve(font["Encoding"]) switch
        {
            PdfName name => Predefined(name.Value) ?? Unsupported,
            PdfStream stream => Embedded(stream, resolve),
            _ => Unsupported
        };
    }

    /// <remarks>
    /// A predefined CMap has no codespace range table of its own, so the scheme follows from the name.
    /// <c>-H</c> and <c>-V</c> differ only in writing direction; the byte layout is identical.
    /// </remarks>
    private static FontCodec? Predefined(string name)
    {
        // A bare "V" has no "-V" suffix, so it is tested on its own; horizontal needs no test
        // because it is the default.
        var vertical = name.EndsWith("-V", StringComparison.Ordinal) || name == "V";
        var stem = name.EndsWith("-H", StringComparison.Ordinal) || name.EndsWith("-V", StringComparison.Ordinal)
            ? name[..^2] : name;

        var scheme = Scheme.OneByte;
        var leads = Array.Empty<(byte, byte)>();

        if (stem is "Identity" or "H" or "V" || name is "H" or "V" || stem.EndsWith("UCS2", StringComparison.Ordinal))
            scheme = Scheme.TwoBytes;
        else if (stem.EndsWith("UTF16", StringComparison.Ordinal))
            scheme = Scheme.Utf16;
        else if (stem.EndsWith("RKSJ", StringComparison.Ordinal))
        { scheme = Scheme.LeadBytes; leads = [(0x81, 0x9F), (0xE0, 0xFC)]; }
        else if (stem is "EUC" or "GB-EUC" or "GBpc-EUC" or "GBT-EUC" or "KSC-EUC" or "GBTpc-EUC" or "KSCpc-EUC")
        { scheme = Scheme.LeadBytes; leads = [(0x8E, 0x8E), (0xA1, 0xFE)]; }
        else if (stem is "GBK-EUC" or "ETen-B5" or "CNS-EUC" or "GBKp-EUC" or "HKscs-B5" or "HKdla-B5" or "HKdlb-B5"
                     or "KSCms-UHC" or "ETenms-B5" or "HKgccs-B5" or "HKm314-B5" or "HKm471-B5" or "KSCms-UHC-HW" or "B5pc" or "B5")
        { scheme = Scheme.LeadBytes; leads = [(0x81, 0xFE)]; }
        else
            return null;

        return new FontCodec { _scheme = scheme, _leads = leads, Vertical = vertical, IsComposite = true };
    }

    private static FontCodec Embedded(PdfStream stream, Func<PdfObject?, PdfObject?> resolve)
    {
        byte[] data;
        try { data = StreamFilters.Decode(stream, resolve); }
        catch (Exception) { return Unsupported; }

        var ranges = new List<(byte[] Low, byte[] High)>();
        var vertical = resolve(stream.Dictionary["WMode"]) is PdfNumber { Int: 1 };
        FontCodec? baseline = null;

        // A cmap may name another cmap as its starting point, and may carry no ranges of its own.
        if (resolve(stream.Dictionary["UseCMap"]) is PdfName named) baseline = Predefined(named.Value);

        foreach (var operation in new ContentStream(data).Operations)
        {
            switch (operation.Name)
            {
                case "endcodespacerange":
                {
                    // Operands come in low/high pairs; an odd trailing operand is ignored.
                    for (var i = 0; i + 1 < operation.Operands.Length; i += 2)
                    {
                        var low = operation.Operands[i].Bytes; var high = operation.Operands[i + 1].Bytes;
                        // Both ends must have the same byte count, and a code must fit the four
                        // bytes of a uint; other entries are skipped rather than rejecting the
                        // cmap.
                        if (low is null || high is null || low.Length != high.Length || low.Length is < 1 or > 4) continue;
                        ranges.Add((low, high));
                    }
                    break;
                }

                case "usecmap":
                    // A later usecmap replaces the dictionary's UseCMap; a name Predefined does
                    // not know clears the baseline.
                    if (operation.OperandFromEnd(0)?.Name is { } baseName) baseline = Predefined(baseName);
                    break;

                case "def":
                    // /WMode def overrides whatever the stream dictionary said.
                    if (operation.Operands.Length >= 2 && operation.Operands[^2].Name == "WMode"
                        && operation.Operands[^1].Number is { } mode)
                        vertical = mode == 1;
                    break;
            }
        }

        // The baseline is used only when the stream declares no ranges of its own.
        if (ranges.Count == 0)
        {
            if (baseline is null) return Unsupported;
            return new FontCodec { _scheme = baseline._scheme, _leads = baseline._leads, Vertical = vertical, IsComposite = true };
        }

        var codec = new FontCodec { _scheme = Scheme.Ranges, Vertical = vertical, IsComposite = true };
        codec._ranges.AddRange(ranges);
        return codec;
    }

    /// <returns>Each code with the offset where it starts.</returns>
    public List<(int Offset, CharCode Code)> Split(byte[] bytes)
    {
        // Each code consumes at least one byte, so the byte count is an upper bound on the number
        // of codes.
        var result = new List<(int, CharCode)>(bytes.Length);
        var at = 0;
        while (at < bytes.Length)
        {
            var width = Length(bytes, at);

            // Clamp to the string. A truncated string must not walk past its end.
            width = Math.Clamp(width, 1, bytes.Length - at);

            uint value = 0;
            for (var i = 0; i < width; i++) value = (value << 8) | bytes[at + i];

            // A code cut short by the end of the string keeps its full length, padded with zero bytes.
            var full = Length(bytes, at);
            // Example: a lone trailing 0x81 under a lead-byte scheme needs 2 bytes but has 1, so
            // it becomes Value 0x8100, Length 2, and the loop advances by 1.
            if (full > width) value <<= 8 * (full - width);

            result.Add((at, new CharCode(value, Math.Max(full, width))));
            at += width;
        }
        return result;
    }

    private int Length(byte[] bytes, int at)
    {
        // Split only calls with at < bytes.Length, so this read stays in bounds for every scheme.
        var b = bytes[at];
        switch (_scheme)
        {
            case Scheme.OneByte: return 1;
            case Scheme.TwoBytes: return 2;

            case Scheme.Utf16:
                // A high surrogate pulls its low one in; everything else takes one unit.
                return b is >= 0xD8 and <= 0xDB ? 4 : 2;

            case Scheme.LeadBytes:
                foreach (var (low, high) in _leads)
                    if (b >= low && b <= high) return 2;
                return 1;

            default:
                // Shortest matching range first.
                for (var length = 1; length <= 4; length++)
                {
                    // Lengths that would run past the string are not tried, so a short tail
                    // reaches the fallback below.
                    if (at + length > bytes.Length) break;
                    // A code matches when each byte lies between the low and high bytes at the
                    // same position, checked position by position rather than as one numeric
                    // interval.
                    foreach (var (low, high) in _ranges)
                    {
                        if (low.Length != length) continue;
                        var inside = true;
                        for (var i = 0; i < length && inside; i++)
                            inside = bytes[at + i] >= low[i] && bytes[at + i] <= high[i];
                        if (inside) return length;
                    }
                }
                // No range matched: take the shortest length the table has.
                return _ranges.Count == 0 ? 1 : _ranges.Min(r => r.Low.Length);
        }
    }
}
