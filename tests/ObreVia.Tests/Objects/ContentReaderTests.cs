/*
 * Runs one hand-written content stream through ContentReader and checks the operation list it
 * returns. The checks cover operator names in order, each operation's byte span, and parsed
 * operands: numbers, names, a property dictionary, a TJ array, an escaped string, and an inline
 * image. The whole BI to EI inline image comes back as a single operation.
 */
using System.Text;
using ObreVia.Engine.Text;
using Xunit;

namespace ObreVia.Tests.Objects;

public class ContentReaderTests
{
    [Fact]
    public void ReadsOperationsWithOperandsSpansAndAnInlineImage()
    {
        var content = Encoding.Latin1.GetBytes(
            "q 1 0 0 1 10 20 cm % a comment\n/Span <</MCID 3 /Alt (x)>> BDC\n"
            + "BT /F1 12 Tf [(A) -120 <0042>] TJ (a\\)b) Tj ET\n"
            + "BI /W 3 /H 1 /BPC 8 /CS /G /D [1 0] ID EIX EI Q");

        var operations = new ContentReader(content).ReadOperations();
        // Start and End are byte offsets into content. The span covers the operands and the
        // operator, so the trailing comment on the cm line falls outside it.
        string Span(Operation operation) => Encoding.Latin1.GetString(content, operation.Start, operation.End - operation.Start);

        Assert.Equal(["q", "cm", "BDC", "BT", "Tf", "TJ", "Tj", "ET", "BI", "Q"], operations.Select(o => o.Name));
        Assert.Equal("q", Span(operations[0]));
        Assert.Equal("1 0 0 1 10 20 cm", Span(operations[1]));
        // The cm operands are "1 0 0 1 10 20" and Number(0) gives 20, so the index counts back
        // from the last operand.
        Assert.Equal(20, operations[1].Number(0));
        var properties = operations[2].OperandFromEnd(0)!.Value.Entries!;
        Assert.Equal(("Span", 3.0, "x"), (operations[2].Operands[0].Name, properties["MCID"].Number, Encoding.ASCII.GetString(properties["Alt"].Bytes!)));
        var items = operations[5].Operands[0].Items!;
        // The hex string <0042> decodes to "B", and the -120 kerning number has no Bytes.
        Assert.Equal(["A", null, "B"], items.Select(item => item.Bytes is { } bytes ? Encoding.ASCII.GetString(bytes) : null));
        Assert.Equal(-120, items[1].Number);
        Assert.Equal("a)b", Encoding.ASCII.GetString(operations[6].Operands[0].Bytes!));
        var image = operations[8];
        // The image data holds "EIX", which does not end the image because EI is followed by X;
        // the span stops at the standalone EI before Q.
        Assert.Equal("BI /W 3 /H 1 /BPC 8 /CS /G /D [1 0] ID EIX EI", Span(image));
        Assert.Equal(("G", 2), (image.Operands[0].Entries!["CS"].Name, image.Operands[0].Entries!["D"].Items!.Length));
        Assert.Equal("Q", Span(operations[9]));
    }
}
