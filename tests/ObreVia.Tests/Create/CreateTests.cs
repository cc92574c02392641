using System.Buffers.Binary;
using ObreVia.Create;
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Engine.Objects;
using ObreVia.Tests.Objects;
using SkiaSharp;
using Xunit;

namespace ObreVia.Tests.Create;

/// <summary>The rules new documents rest on: file order, picture pages, and importing a protected PDF.</summary>
public sealed class CreateTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("obrevia-create-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void FilesAreTakenInNaturalOrder()
    {
        string[] picked = ["/b/IMG_10.jpg", "/a/img_2.png", "/c/IMG_1.jpg", "Page 9.pdf", "Page 10.pdf", "IMG_02b.png"];
        Assert.Equal(["/c/IMG_1.jpg", "/a/img_2.png", "IMG_02b.png", "/b/IMG_10.jpg", "Page 9.pdf", "Page 10.pdf"],
            picked.Order(NaturalComparer.Instance));
    }

    /// <summary>A picture of <paramref name="width"/>×<paramref name="height"/>: red in the top-left quarter, blue elsewhere.</summary>
    internal static byte[] Picture(int width, int height, SKEncodedImageFormat format)
    {
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Opaque));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Blue);
            using var red = new SKPaint { Color = SKColors.Red };
            canvas.DrawRect(0, 0, width / 2f, height / 2f, red);
        }
        using var image = SKImage.FromBitmap(bitmap);
        return image.Encode(format, 95).ToArray();
    }

    /// <summary>The PNG with a pHYs chunk saying <paramref name="perMetre"/> pixels a metre, before its first IDAT.</summary>
    private static byte[] WithDensity(byte[] png, uint perMetre)
    {
        var chunk = new byte[21];
        BinaryPrimitives.WriteUInt32BigEndian(chunk, 9);
        "pHYs"u8.CopyTo(chunk.AsSpan(4));
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(8), perMetre);
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(12), perMetre);
        chunk[16] = 1;
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(17), Crc(chunk.AsSpan(4, 13)));
        var afterHeader = 8 + 25;
        return [.. png.AsSpan(0, afterHeader), .. chunk, .. png.AsSpan(afterHeader)];
    }

    private static uint Crc(ReadOnlySpan<byte> bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }

    /// <summary>The JPEG with an EXIF APP1 segment right after its SOI, holding only the orientation.</summary>
    private static byte[] WithOrientation(byte[] jpeg, ushort orientation)
    {
        byte[] app1 =
        [
            0xFF, 0xE1, 0x00, 0x22, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0,
            (byte)'M', (byte)'M', 0x00, 0x2A, 0x00, 0x00, 0x00, 0x08, // big-endian TIFF, first IFD at 8
            0x00, 0x01,                                               // one entry:
            0x01, 0x12, 0x00, 0x03, 0x00, 0x00, 0x00, 0x01,           // Orientation, SHORT, 1 value
            (byte)(orientation >> 8), (byte)orientation, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00,                                   // no next IFD
        ];
        return [.. jpeg.AsSpan(0, 2), .. app1, .. jpeg.AsSpan(2)];
    }

    private static (int R, int G, int B) At(SKBitmap bitmap, int x, int y)
    {
        var color = bitmap.GetPixel(x, y);
        return (color.Red, color.Green, color.Blue);
    }

    [Fact]
    public void PicturesGetPagesOfTheirSizeAndAreTurnedUpright()
    {
        // A PNG at 300 dpi: 600×300 pixels is 144×72 points, kept as pixels.
        var png = ImagePage.Load(WithDensity(Picture(600, 300, SKEncodedImageFormat.Png), 11811));
        Assert.Equal((144, 72), ((int)Math.Round(png.PageSize.Width), (int)Math.Round(png.PageSize.Height)));
        Assert.Null(png.Jpeg);
        Assert.Equal((600, 300), (png.Pixels!.Width, png.Pixels.Height));

        // An upright JPEG that states no density: one point a pixel, its own bytes on the page.
        var upright = Picture(200, 100, SKEncodedImageFormat.Jpeg);
        var plain = ImagePage.Load(upright);
        Assert.Equal(new PdfSize(200, 100), plain.PageSize);
        Assert.Same(upright, plain.Jpeg);

        // Orientation 6: the stored picture is to be turned a quarter clockwise, so the red quarter
        // (stored top left) belongs at the top right of a 100×200 page.
        var turned = ImagePage.Load(WithOrientation(upright, 6));
        Assert.Equal(new PdfSize(100, 200), turned.PageSize);
        using var page = SKBitmap.Decode(turned.Jpeg);
        Assert.Equal((100, 200), (page.Width, page.Height));
        foreach (var (x, y, red) in new[] { (75, 50, true), (25, 50, false), (25, 150, false), (75, 150, false) })
        {
            var (r, _, b) = At(page, x, y);
            Assert.True(red ? r > 200 && b < 60 : b > 200 && r < 60, $"({x},{y}) is {At(page, x, y)}");
        }

        // Every picture becomes one page of the document.
        using var document = new PdfDocument();
        foreach (var picture in new[] { png, plain, turned })
            document.InsertImagePage(document.PageCount, picture.PageSize, picture.Jpeg, picture.Pixels);
        Assert.Equal(3, document.PageCount);
        Assert.True(document.IsScanned(2));
    }

    [Theory]
    [InlineData(300, 150, 30, 300, 150)]  // under 50 dpi is not trusted: 72
    [InlineData(20, 10, 72, 36, 36)]      // no side below 36 points
    [InlineData(6000, 4000, 72, 0, 0)]    // larger than A3: the standard paper turned on its side
    public void PageSizeFollowsTheResolution(int width, int height, double dpi, double pageWidth, double pageHeight)
    {
        var size = ImagePage.PageSizeFor(width, height, dpi);
        if (pageWidth == 0)
        {
            var paper = PaperSize.Standard;
            var scale = Math.Min(paper.Height / width, paper.Width / height);
            (pageWidth, pageHeight) = (width * scale, height * scale);
        }
        Assert.Equal(pageWidth, size.Width, 3);
        Assert.Equal(pageHeight, size.Height, 3);
    }

    [Fact]
    public void AProtectedPdfIsAskedForUntilItsPasswordIsGiven()
    {
        var id = new byte[16];
        var path = Path.Combine(_folder, "locked.pdf");
        File.WriteAllBytes(path, TestPdf.Classic(StandardSecurity.CreateRc4("secret", "owner", id), id));

        var asked = new List<(string, bool)>();
        var answers = new Queue<string?>(["guess", "secret"]);
        using var source = ImportSource.Load(path, (name, wrong) => { asked.Add((name, wrong)); return answers.Dequeue(); });
        Assert.Equal([("locked.pdf", false), ("locked.pdf", true)], asked);
        using var document = new PdfDocument();
        Assert.Equal(1, source!.Insert(document, 0));
        Assert.Equal(1, document.PageCount);

        // Cancelling the prompt gives nothing to insert, and no error.
        Assert.Null(ImportSource.Load(path, (_, _) => null));

        // A file that is neither a PDF nor a picture throws, for the caller to report.
        var broken = Path.Combine(_folder, "broken.png");
        File.WriteAllBytes(broken, "not a picture"u8.ToArray());
        Assert.Equal(PdfError.Damaged, Assert.Throws<PdfException>(() => ImportSource.Load(broken, (_, _) => null)).Error);
    }
}
