/*
 * Holds one annotation as a kind, a color, geometry (text-line rects and ink strokes) and text,
 * and turns it to and from JSON. Serialization goes through the private Stored shape, which
 * flattens colors into StoredColor; the custom converters write points and rects as nested number
 * arrays. Mapped gives a copy with its geometry moved from one box to another. Bounds gives the
 * area the geometry covers, widened for stroke width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObreVia.Engine;

/// <summary>
/// An annotation of the app's own, stored as JSON.
/// </summary>
public sealed record Markup
{
    /// <summary>
    /// Order matters: IsTextMarkup treats every kind up to Strikeout as text markup, and the string
    /// converter stores each kind by its camel-cased name, so renaming a member changes stored
    /// JSON.
    /// </summary>
    public enum Kind
    {
        Highlight, Underline, Strikeout, Ink, Rectangle, Oval, Line, Arrow, Text, Note, Signature, Redact,
    }

    public Markup(Kind type, Rgba color)
    {
        Type = type;
        Color = color;
    }

    public Kind Type { get; init; }

    public Rgba Color { get; init; }

    public double LineWidth { get; init; } = 2;

    /// <summary>Quads for highlight / underline / strikeout, one rect per text line.</summary>
    public List<PdfRect> Rects { get; init; } = new();

    /// <summary>Freehand ink: one point list per stroke.</summary>
    public List<List<PdfPoint>> Strokes { get; init; } = new();

    public string Text { get; init; } = "";

    public double FontSize { get; init; } = 14;

    public Rgba? Fill { get; init; }

    public PdfRect Bounds
    {
        get
        {
            // The union starts from PdfRect.Null, so a markup with no rects and no strokes reaches
            // the IsNull check and yields PdfRect.Empty.
            var union = Rects.Aggregate(PdfRect.Null, (union, rect) => union.Union(rect));
            foreach (var stroke in Strokes) union = union.Union(PdfRect.Bounds(stroke));
            if (union.IsNull) return PdfRect.Empty;
            // A negative inset grows the box on every side so that thick lines and arrowheads fall
            // inside it; an Arrow with LineWidth 2 grows by 2*3+2 = 8 on each side, Ink or Line by
            // 2/2+1 = 2.
            var inset = Type switch
            {
                Kind.Ink or Kind.Line => LineWidth / 2 + 1,
                Kind.Arrow => LineWidth * 3 + 2,
                _ => 0,
            };
            return union.Inset(-inset, -inset);
        }
    }

    /// <summary>Highlight, underline, and strikeout.</summary>
    public bool IsTextMarkup => Type <= Kind.Strikeout;

    /// <summary>
    /// This markup, with every stored coordinate run from one box to another.
    /// </summary>
    public Markup Mapped(PdfRect from, PdfRect to)
    {
        // A box with zero or negative width or height cannot give a scale, so the markup comes
        // back unchanged.
        if (from.Width <= 0 || from.Height <= 0) return this;
        // Example: from spans 0..100 and to spans 0..200 with the same MinX, so sx is 2 and a
        // point at X 50 maps to X 100.
        var sx = to.Width / from.Width;
        var sy = to.Height / from.Height;

        PdfPoint Map(PdfPoint p) => new(to.MinX + (p.X - from.MinX) * sx, to.MinY + (p.Y - from.MinY) * sy);
        // Only two corners are mapped, and Bounds is then taken over them, so the result has
        // ordered min and max even if a scale is negative.
        PdfRect MapRect(PdfRect r) => PdfRect.Bounds([Map(new(r.MinX, r.MinY)), Map(new(r.MaxX, r.MaxY))]);

        // Only Rects and Strokes are rebuilt; LineWidth, FontSize and Text carry over unscaled.
        return this with
        {
            Rects = Rects.Select(MapRect).ToList(),
            Strokes = Strokes.Select(stroke => stroke.Select(Map).ToList()).ToList(),
        };
    }

    public string Json => JsonSerializer.Serialize(new Stored(this), Options);

    public static Markup? FromJson(string json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        // Input that is not valid JSON gives null instead of throwing.
        try { return JsonSerializer.Deserialize<Stored>(json, Options)?.ToMarkup(); }
        catch (JsonException) { return null; }
    }

    // ---------- storage ----------

    sealed record StoredColor(
        double Red, double Green, double Blue, double Alpha = 1)
    {
        /// <summary>
        /// The Alpha default of 1 means a stored color without alpha reads back with alpha 1.
        /// </summary>
        public Rgba ToRgba() => new(Red, Green, Blue, Alpha);

        public static StoredColor From(Rgba c) => new(c.Red, c.Green, c.Blue, c.Alpha);
    }

    sealed class Stored
    {
        public Kind Kind { get; set; }
        public StoredColor Color { get; set; } = new(0, 0, 0);
        public double LineWidth { get; set; } = 2;
        public List<PdfRect> Rects { get; set; } = new();
        public List<List<PdfPoint>> Strokes { get; set; } = new();
        public string Text { get; set; } = "";
        public double FontSize { get; set; } = 14;
        public StoredColor? Fill { get; set; }

        public Stored() { }

        public Stored(Markup markup)
        {
            Kind = markup.Type;
            Color = StoredColor.From(markup.Color);
            LineWidth = markup.LineWidth;
            // The lists are handed over, not copied; Stored only lives for one serialization.
            Rects = markup.Rects;
            Strokes = markup.Strokes;
            Text = markup.Text;
            FontSize = markup.FontSize;
            Fill = markup.Fill is { } f ? StoredColor.From(f) : null;
        }

        /// <summary>
        /// A JSON null for a list or for the text would leave the property null, so the ??
        /// fallbacks put back empty values.
        /// </summary>
        public Markup ToMarkup() => new(Kind, Color.ToRgba())
        {
            LineWidth = LineWidth,
            Rects = Rects ?? new(),
            Strokes = Strokes ?? new(),
            Text = Text ?? "",
            FontSize = FontSize,
            Fill = Fill?.ToRgba(),
        };
    }

    sealed class PointConverter : JsonConverter<PdfPoint>
    {
        public override PdfPoint Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var pair = JsonSerializer.Deserialize<double[]>(ref reader) ?? [];
            // A point is written as [x, y]; an array with fewer than two numbers reads as
            // PdfPoint.Zero, and extra numbers are ignored.
            return pair.Length < 2 ? PdfPoint.Zero : new(pair[0], pair[1]);
        }

        public override void Write(Utf8JsonWriter writer, PdfPoint value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            writer.WriteNumberValue(value.X);
            writer.WriteNumberValue(value.Y);
            writer.WriteEndArray();
        }
    }

    sealed class RectConverter : JsonConverter<PdfRect>
    {
        public override PdfRect Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var corners = JsonSerializer.Deserialize<double[][]>(ref reader) ?? [];
            // Fewer than two inner arrays, or an inner array with fewer than two numbers, reads as
            // PdfRect.Empty.
            return corners.Length < 2 || corners[0].Length < 2 || corners[1].Length < 2
                ? PdfRect.Empty
                : new(corners[0][0], corners[0][1], corners[1][0], corners[1][1]);
        }

        public override void Write(Utf8JsonWriter writer, PdfRect value, JsonSerializerOptions options)
        {
            // The rect is written as [[X, Y], [Width, Height]].
            writer.WriteStartArray();
            writer.WriteStartArray();
            writer.WriteNumberValue(value.X);
            writer.WriteNumberValue(value.Y);
            writer.WriteEndArray();
            writer.WriteStartArray();
            writer.WriteNumberValue(value.Width);
            writer.WriteNumberValue(value.Height);
            writer.WriteEndArray();
            writer.WriteEndArray();
        }
    }

    /// <summary>
    /// Properties go out camel-cased, and a null Fill is left out of the output.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase),
            new PointConverter(),
            new RectConverter(),
        },
    };
}
