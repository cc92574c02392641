using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Engine.Reduce;
using ObreVia.Tests.Objects;
using Xunit;

namespace ObreVia.Tests.Reduce;

/// <summary>The copy the reduce window writes: where it was asked, and what it saved.</summary>
public class ReduceFileSizeWindowTests
{
    [Fact]
    public void CopyReplacesTheChosenFileAndBytesSavedIsWhatItGained()
    {
        var folder = Directory.CreateTempSubdirectory("reduce-window");
        try
        {
            var path = Path.Combine(folder.FullName, "copy.pdf");
            File.WriteAllText(path, "an older file by that name");

            // One 4×3 in page of 800×600 raw pixels with a caption: at 72 dpi it comes out far lighter.
            var pixels = new PixelBuffer(800, 600);
            var random = new Random(3);
            for (var i = 0; i < pixels.Data.Length; i += 4)
                (pixels.Data[i], pixels.Data[i + 1], pixels.Data[i + 2], pixels.Data[i + 3]) =
                    ((byte)(i / 4 % 800 / 4 + random.Next(20)), (byte)(i / 3200 / 3 + random.Next(20)), (byte)random.Next(60, 90), 255);
            byte[] original;
            using (var document = new PdfDocument())
            {
                document.InsertImagePage(0, new PdfSize(288, 216), null, pixels);
                document.Draw(0, [new PdfDocument.TextLine("Field at noon", new PdfPoint(20, 20), 12)]);
                original = document.Data();
            }

            var saved = ReduceFileSizeWindow.Write(original, null, ReductionLevel.Smallest, path, default);

            Assert.True(saved > original.Length / 2, $"{saved} of {original.Length}");
            Assert.Equal(original.Length - saved, new FileInfo(path).Length);
            using (var copy = new PdfDocument(File.ReadAllBytes(path)))
                Assert.Equal("Field at noon", copy.PageText(0));
            Assert.Single(folder.GetFiles());

            // A file the reducer cannot make smaller is copied as it is, and nothing is saved.
            var small = TestPdf.Classic();
            Assert.Equal(0, ReduceFileSizeWindow.Write(small, null, ReductionLevel.Balanced, path, default));
            Assert.Equal(small, File.ReadAllBytes(path));
        }
        finally
        {
            folder.Delete(true);
        }
    }
}
