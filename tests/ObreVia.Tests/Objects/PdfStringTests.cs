/*
 * Round-trips a Latin-letter string and a Greek one through PdfString.FromText, its Text, and
 * serialize-then-parse. It checks that only text outside PDFDocEncoding gets the UTF-16 byte order
 * mark.
 */
using ObreVia.Engine.Objects;
using Xunit;

namespace ObreVia.Tests.Objects;

public class PdfStringTests
{
    [Theory]
    [InlineData("Café – € ok", false)]
    [InlineData("Ωμέγα", true)]
    public void TextGoesToPdfDocEncodingWhenItCanElseUtf16(string text, bool utf16)
    {
        var value = PdfString.FromText(text);

        Assert.Equal(utf16, value.Bytes is [0xFE, 0xFF, ..]);
        Assert.Equal(text, value.Text);
        Assert.Equal(text, new PdfParser(PdfSerializer.Serialize(value)).Read() is PdfString read ? read.Text : null);
    }
}
