/*
 * Builds small PDFs in memory, runs them through FileSizeReducer.Reduce and reopens the output to
 * check what must change and what must stay. Pictures and PictureWidths serve the picture test,
 * which reduces one original at three levels and compares picture widths and file sizes.
 * Generation300 hand-writes a classic cross-reference file for the object-stream test, and the
 * encryption and cancellation tests use TestPdf's files.
 */
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Engine.Objects;
using ObreVia.Engine.Reduce;
using ObreVia.Tests.Objects;
using Xunit;

namespace ObreVia.Tests.Reduce;

/// <summary>Reducing files through FileSizeReducer with the app's picture codec, as the app calls it.</summary>
public class FileSizeReducerTests
{
    /// <summary>Samples that vary like a photograph: smooth shading with grain over it.</summary>
    private static RasterImage Photo(int width, int height)
    {
        // The fixed seed gives the same samples on every call. Each sample is 128, plus a wave of
        // amplitude 90, plus noise from −24 to 24, clamped to a byte. The x divisor is 30, 39 and
        // 48 for the three channels, so at x = 0 every channel is 128 plus noise.
        var random = new Random(7);
        var samples = new byte[width * height * 3];
        for (int y = 0, i = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                for (var c = 0; c < 3; c++, i++)
                    samples[i] = (byte)Math.Clamp(128 + 90 * Math.Sin(x / (30.0 + 9 * c)) * Math.Cos(y / 41.0) + random.Next(-24, 25), 0, 255);
        return new RasterImage(width, height, 3, samples);
    }

    /// <summary>Two 4×3 in pages with a caption each: a 1600×1200 JPEG (quality 95), then 800×600 raw pixels.</summary>
    private static byte[] Pictures()
    {
        using var document = new PdfDocument();
        // 288 by 216 points is 4 by 3 inches at 72 points per inch, and the expected pixel widths
        // are worked out from that width.
        document.InsertImagePage(0, new PdfSize(288, 216), SkiaPictureCodec.Shared.EncodeJpeg(Photo(1600, 1200), 95, true), null);
        var photo = Photo(800, 600);
        var pixels = new PixelBuffer(800, 600);
        // Pixel k reads samples 3k to 3k+2 and fills bytes 4k to 4k+3. The first and third
        // channels swap places and 255 goes last, so the raw picture is fully opaque.
        for (int i = 0, j = 0; j < photo.Samples.Length; i += 4, j += 3)
            (pixels.Data[i], pixels.Data[i + 1], pixels.Data[i + 2], pixels.Data[i + 3]) = (photo.Samples[j + 2], photo.Samples[j + 1], photo.Samples[j], 255);
        document.InsertImagePage(1, new PdfSize(288, 216), null, pixels);
        document.Draw(0, [new PdfDocument.TextLine("Harbour at dusk", new PdfPoint(20, 20), 12)]);
        document.Draw(1, [new PdfDocument.TextLine("Boats in the morning", new PdfPoint(20, 20), 12)]);
        return document.Data();
    }

    /// <summary>The Width of every picture the pages draw, page by page.</summary>
    private static int[] PictureWidths(byte[] data)
    {
        // Each page's inherited Resources lead to its XObject dictionary, and each entry is read
        // as a stream with a Width; here every page holds one picture.
        var file = PdfFile.Open(data, null);
        return file.Pages().SelectMany(page => ((PdfDictionary)file.Resolve(((PdfDictionary)file.Resolve(
                file.Inherited((PdfDictionary)file.Get(page)!, "Resources"))!)["XObject"])!).Entries)
            .Select(entry => ((PdfNumber)((PdfStream)file.Resolve(entry.Value)!).Dictionary["Width"]!).Int).ToArray();
    }

    [Fact]
    public void PicturesShrinkFurtherAtEachLevelAndTheCopyReadsTheSame()
    {
        var original = Pictures();
        var sizes = new List<long>();
        // Worked through for the check below: 4 in at 300 dpi is 1200 px, and 1600 is under 1.5 ×
        // 1200 = 1800, so it stays. At 72 dpi the target is 288, and both pictures exceed 1.5 ×
        // 288 = 432.
        foreach (var level in new[] { ReductionLevel.HighQuality, ReductionLevel.Balanced, ReductionLevel.Smallest })
        {
            // Every level starts from the same original, not from the previous level's output.
            // PicturesReduced is expected to be 2 even at HighQuality, where no width changes.
            var result = FileSizeReducer.Reduce(original, level, null, SkiaPictureCodec.Shared);
            Assert.Equal(2, result.PicturesReduced);
            using var copy = new PdfDocument(result.Data);
            Assert.Equal(2, copy.PageCount);
            Assert.Equal("Harbour at dusk", copy.PageText(0));
            Assert.Equal("Boats in the morning", copy.PageText(1));
            sizes.Add(result.ReducedSize);

            // 4 in wide: 300 dpi keeps both, 150 dpi takes the JPEG to 600 (800 is within 1.5 times), 72 dpi takes both to 288.
            Assert.Equal(level switch
            {
                ReductionLevel.HighQuality => [1600, 800],
                ReductionLevel.Balanced => [600, 800],
                _ => new[] { 288, 288 },
            }, PictureWidths(result.Data));
        }

        Assert.True(original.Length > sizes[0] && sizes[0] > sizes[1] && sizes[1] > sizes[2], string.Join(" > ", [original.Length, .. sizes]));
    }

    /// <summary>TestPdf's objects in a classic table, the page contents (object 4) under generation 300.</summary>
    private static byte[] Generation300()
    {
        // The page's Contents now points at object 4, generation 300, which matches that object's
        // header and its cross-reference entry written below.
        var objects = TestPdf.Objects();
        ((PdfDictionary)objects[3])["Contents"] = new PdfReference(4, 300);
        var output = new MemoryStream();
        PdfSerializer.Header(output, "1.4");
        var offsets = new List<long>();
        foreach (var (number, value) in objects)
        {
            offsets.Add(output.Position);
            PdfSerializer.Ascii(output, $"{number} {(number == 4 ? 300 : 0)} obj\n");
            PdfSerializer.Write(output, value);
            PdfSerializer.Ascii(output, "\nendobj\n");
        }
        var xref = output.Position;
        // Entry 0 heads the free list with generation 65535. Every entry is exactly 20 bytes: a
        // 10-digit offset, a 5-digit generation and a type, each followed by a space, then a
        // newline.
        PdfSerializer.Ascii(output, $"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        for (var i = 0; i < offsets.Count; i++)
            PdfSerializer.Ascii(output, $"{offsets[i]:D10} {(i == 3 ? 300 : 0):D5} n \n");
        PdfSerializer.Ascii(output, $"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R /Info 5 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return output.ToArray();
    }

    [Fact]
    public void WritesObjectStreamsThatReadBackWithEveryGeneration()
    {
        var file = PdfFile.Open(FileSizeReducer.Reduce(Generation300(), ReductionLevel.Balanced).Data, null);

        // Objects move into object streams, the catalog among them, while object 4 keeps
        // generation 300. By the PDF rules an object in an object stream has generation zero, so
        // object 4 has to stay an ordinary entry.
        Assert.Contains(file.Entries.Values, entry => entry.Kind == PdfFile.EntryKind.Compressed);
        Assert.Equal(PdfFile.EntryKind.Compressed, file.Entries[1].Kind);
        Assert.Equal("Title", TestPdf.Title(file));
        Assert.Equal("BT (Hello) Tj ET", TestPdf.Content(file));
        Assert.Equal(300, file.Entries[4].Generation);
        Assert.Equal(65535, file.Entries[0].Generation);
    }

    [Theory]
    [InlineData("RC4")]
    [InlineData("AES-256")]
    public void EncryptedFileStaysEncryptedAndOpensWithItsPassword(string cipher)
    {
        var id = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        var original = TestPdf.Classic(cipher == "RC4" ? StandardSecurity.CreateRc4("user", "owner", id) : StandardSecurity.CreateAes256("user", "owner"), id);

        var reduced = FileSizeReducer.Reduce(original, ReductionLevel.Balanced, "user").Data;

        // Opening without a password must fail with PasswordRequired, which shows the copy was not
        // written in the clear.
        Assert.Equal(PdfError.PasswordRequired, Assert.Throws<PdfException>(() => PdfFile.Open(reduced, null)).Error);
        var file = PdfFile.Open(reduced, "user");
        Assert.Equal("Title", TestPdf.Title(file));
        Assert.Equal("BT (Hello) Tj ET", TestPdf.Content(file));
        using var document = new PdfDocument(reduced, "user");
        Assert.Equal(1, document.PageCount);
    }

    [Fact]
    public void CancelStopsTheRun()
    {
        using var cancel = new CancellationTokenSource();
        cancel.Cancel();
        // The token is cancelled before the call, so Reduce must throw; ThrowsAny also accepts
        // derived exceptions.
        Assert.ThrowsAny<OperationCanceledException>(() => FileSizeReducer.Reduce(TestPdf.Classic(), ReductionLevel.Balanced, cancel: cancel.Token));
    }
}
