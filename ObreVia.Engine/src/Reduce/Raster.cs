namespace ObreVia.Engine.Reduce;

/// <summary>
/// 8-bit samples, top row first, one sample per component, components interleaved.
/// </summary>
public sealed class RasterImage
{
    /// <summary>
    /// Only 1 or 3 components are accepted. The long product avoids int overflow, and a longer
    /// samples array is accepted.
    /// </summary>
    public RasterImage(int width, int height, int components, byte[] samples)
    {
        if(width <= 0 || height <= 0 || components is not (1 or 3) || samples.Length < (long)width * height * components)
            throw new ArgumentException("The samples do not fit the size.");

        Width = width;
        Height = height;
        Components = components;
        Samples = samples;
    }

    public int Width { get; }
    public int Height { get; }

    /// <summary>1 for gray, 3 for color.</summary>
    public int Components { get; }

    public byte[] Samples { get; }
    /// <summary>
    /// Rows are packed with no padding between them.
    /// </summary>
    public int Stride => Width * Components;
}

/// <summary>
/// Resampling of sample data, PNG prediction of rows and reading the frame size of JPEG data.
/// </summary>
internal static class Raster
{
    /// <summary>
    /// Box-filter downsampling: every output sample is the average of the source area it covers,
    /// weighted by the covered fraction of each source sample.
    /// </summary>
    public static RasterImage Resample(RasterImage source, int width, int height)
    {
        // Sizes are clamped to the source, so this never enlarges.
        width = Math.Clamp(width, 1, source.Width);
        height = Math.Clamp(height, 1, source.Height);
        var components = source.Components;

        byte[] horizontal;
        if(width == source.Width)
        {
            // The source array is reused, so with both sizes unchanged the result shares Samples
            // with the source.
            horizontal = source.Samples;
        }
        else
        {
            // The horizontal pass runs first, so the vertical pass works on rows that are already
            // narrowed.
            horizontal = new byte[width * source.Height * components];
            var spans = Spans(source.Width, width);
            var accumulator = new float[components];

            for(var row = 0; row < source.Height; row++)
            {
                var rowStart = row * source.Stride;
                var targetStart = row * width * components;
                for(var target = 0; target < width; target++)
                {
                    var (first, weights) = spans[target];
                    Array.Clear(accumulator);
                    for(var tap = 0; tap < weights.Length; tap++)
                    {
                        var sourceOffset = rowStart + (first + tap) * components;
                        for(var component = 0; component < components; component++)
                            accumulator[component] += source.Samples[sourceOffset + component] * weights[tap];
                    }
                    for(var component = 0; component < components; component++)
                        horizontal[targetStart + target * components + component] = Clamp(accumulator[component]);
                }
            }
        }

        if(height == source.Height)
            return new RasterImage(width, height, components, horizontal);

        var rowBytes = width * components;
        var vertical = new byte[rowBytes * height];
        var accumulators = new float[rowBytes];
        var verticalSpans = Spans(source.Height, height);

        for(var target = 0; target < height; target++)
        {
            var (first, weights) = verticalSpans[target];
            Array.Clear(accumulators);
            for(var tap = 0; tap < weights.Length; tap++)
            {
                var sourceRow = (first + tap) * rowBytes;
                var weight = weights[tap];
                for(var component = 0; component < rowBytes; component++)
                    accumulators[component] += horizontal[sourceRow + component] * weight;
            }
            for(var component = 0; component < rowBytes; component++)
                vertical[target * rowBytes + component] = Clamp(accumulators[component]);
        }

        return new RasterImage(width, height, components, vertical);
    }

    /// <summary>
    /// Splits one dimension of the source into the weighted contribution spans for each target
    /// sample: the first source sample covered and the weight of every covered source sample.
    /// </summary>
    private static (int First, float[] Weights)[] Spans(int from, int to)
    {
        // Worked example from 5 to 2: ratio 2.5. Target 0 covers 1, 1 and 0.5, giving weights 0.4,
        // 0.4 and 0.2. Target 1 covers 0.5, 1 and 1, giving 0.2, 0.4 and 0.4.
        var ratio = (double)from / to;
        var spans = new (int, float[])[to];

        for(var target = 0; target < to; target++)
        {
            double start = target * ratio;
            double end = Math.Min((target + 1) * ratio, from);
            // first stays below from, so the first tap always indexes a real sample.
            var first = Math.Min((int)Math.Floor(start), from - 1);
            // last is at least first + 1, so every span has one or more taps.
            var last = Math.Max(Math.Min((int)Math.Ceiling(end), from), first + 1);

            var weights = new float[last - first];
            double sum = 0;
            for(var source = first; source < last; source++)
            {
                var covered = Math.Max(Math.Min(end, source + 1) - Math.Max(start, source), 0);
                weights[source - first] = (float)covered;
                sum += covered;
            }

            // The weights are normalised to sum to one; a span without coverage weighs its samples evenly.
            for(var tap = 0; tap < weights.Length; tap++)
                weights[tap] = sum > 0 ? (float)(weights[tap] / sum) : 1f / weights.Length;

            spans[target] = (first, weights);
        }

        return spans;
    }

    /// <summary>
    /// Rounds half up and clamps into 0 to 255.
    /// </summary>
    private static byte Clamp(float value) => (byte)Math.Clamp((int)(value + 0.5f), 0, 255);

    /// <summary>
    /// PNG-predicted rows: every row is preceded by the PNG filter type that was applied to it, the
    /// one that gives the smallest sum of absolute values.
    /// </summary>
    public static byte[] PngPredicted(RasterImage image)
    {
        var stride = image.Stride;
        var components = image.Components;
        // One filter-type byte is added in front of each row.
        var output = new byte[(stride + 1) * image.Height];
        // This starts as zeros, so the first row predicts "above" as 0, as PNG does.
        var previousRow = new byte[stride];
        var filtered = new byte[stride];
        var best = new byte[stride];

        for(var row = 0; row < image.Height; row++)
        {
            var current = image.Samples.AsSpan(row * stride, stride);
            var chosen = 0;
            var bestCost = long.MaxValue;

            // All five PNG filter types 0 to 4 are tried, and each row keeps the one with the
            // smallest sum of absolute values.
            for(var predictor = 0; predictor <= 4; predictor++)
            {
                long cost = 0;
                for(var component = 0; component < stride; component++)
                {
                    // Neighbours are one pixel (components bytes) to the left; the first pixel has
                    // 0 there.
                    var left = component < components ? (byte)0 : current[component - components];
                    var above = previousRow[component];
                    var aboveLeft = component < components ? (byte)0 : previousRow[component - components];

                    int prediction = predictor switch
                    {
                        1 => left,
                        2 => above,
                        3 => (left + above) / 2,
                        4 => Paeth(left, above, aboveLeft),
                        _ => 0
                    };
                    // The difference wraps modulo 256, as PNG defines it.
                    var value = (byte)(current[component] - prediction);
                    filtered[component] = value;
                    // The byte is read as a signed magnitude, so 255 costs 1, not 255.
                    cost += value < 128 ? value : 256 - value;
                }

                // Strict less-than keeps the lowest filter type on a tie.
                if(cost < bestCost)
                {
                    bestCost = cost;
                    chosen = predictor;
                    Array.Copy(filtered, best, stride);
                }
            }

            output[row * (stride + 1)] = (byte)chosen;
            Array.Copy(best, 0, output, row * (stride + 1) + 1, stride);
            // Prediction uses the unfiltered previous row.
            current.CopyTo(previousRow);
        }

        return output;
    }

    /// <summary>The Paeth predictor of PNG.</summary>
    private static int Paeth(int a, int b, int c)
    {
        var estimate = a + b - c;
        var deltaA = Math.Abs(estimate - a);
        var deltaB = Math.Abs(estimate - b);
        var deltaC = Math.Abs(estimate - c);
        // Ties prefer a, then b, then c, as the PNG Paeth predictor requires.
        return deltaA <= deltaB && deltaA <= deltaC ? a : deltaB <= deltaC ? b : c;
    }

    /// <summary>
    /// Width, height and component count of the frame a <c>DCTDecode</c> stream carries, or
    /// <c>null</c> when the data is malformed.
    /// </summary>
    public static (int Width, int Height, int Components)? JpegFrame(byte[] data)
    {
        // Data must start with SOI (FF D8).
        if(data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
            return null;

        var at = 2;
        while(at + 4 <= data.Length)
        {
            if(data[at] != 0xFF)
            {
                // Bytes outside a marker are skipped one at a time.
                at++;
                continue;
            }

            var marker = data[at + 1];
            if(marker == 0xFF)
            {
                // FF FF is fill; the scan moves on to the next FF.
                at++;
                continue;
            }

            // RST markers and TEM stand alone without a length.
            if(marker is >= 0xD0 and <= 0xD7 or 0x01)
            {
                at += 2;
                continue;
            }

            // EOI or start of scan before any frame header: decoded content of unknown size.
            if(marker is 0xD9 or 0xDA)
                return null;

            // The big-endian segment length counts its own two bytes but not the marker, hence at
            // += 2 + length.
            var length = (data[at + 2] << 8) | data[at + 3];
            if(length < 2)
                return null;

            // A start-of-frame marker, not DHT (C4), JPG (C8) or DAC (CC).
            if(marker is (>= 0xC0 and <= 0xC3) or (>= 0xC5 and <= 0xC7) or (>= 0xC9 and <= 0xCB) or (>= 0xCD and <= 0xCF))
            {
                // Precision must be 8 bits. The frame holds height at +5, width at +7 and the
                // component count at +9.
                if(at + 10 > data.Length || data[at + 4] != 8)
                    return null;
                var height = (data[at + 5] << 8) | data[at + 6];
                var width = (data[at + 7] << 8) | data[at + 8];
                var components = data[at + 9];
                // A zero height or width (a size left to a later DNL segment) gives null.
                return width > 0 && height > 0 ? (width, height, components) : null;
            }

            at += 2 + length;
        }

        return null;
    }
}
