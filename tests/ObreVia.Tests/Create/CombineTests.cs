using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using ObreVia.Create;
using ObreVia.Foundation;
using SkiaSharp;
using Xunit;

namespace ObreVia.Tests.Create;

/// <summary>Run alone, so that the only document window opening meanwhile is the combined one.</summary>
[CollectionDefinition(nameof(CombineTests), DisableParallelization = true)]
public sealed class CombineCollection;

/// <summary>File ▸ Combine, as the window's command runs it once the files are picked.</summary>
[Collection(nameof(CombineTests))]
public sealed class CombineTests : IDisposable
{
    // Settings files go to a folder of their own, not the user's (Preferences.Shared is read at the trial's first start, PreferencesTests.StartTheTrial).
    static CombineTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
        Directory.CreateTempSubdirectory("obrevia-combine-config-").FullName);

    private readonly string _folder = Directory.CreateTempSubdirectory("obrevia-combine-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public async Task ABrokenFileIsToldOfAndTheRestAreCombined()
    {
        string[] paths =
        [
            Write("a.pdf", ObreVia.Tests.Document.DocumentEditorTests.Pages("Page A")),
            Write("broken.pdf", "%PDF-1.7\nnothing more"u8.ToArray()),
            Write("c.png", CreateTests.Picture(300, 200, SKEncodedImageFormat.Png)),
        ];

        // The session every headless test shares (see Document/DocumentWindowTests.cs).
        await HeadlessUnitTestSession.GetOrStartForAssembly(typeof(CombineTests).Assembly).Dispatch(() =>
        {
            var owner = new Window();
            owner.Show();
            var before = AppWindows.Documents.ToList();
            DocumentOpener.Combine(paths, owner);

            var warning = Assert.Single(owner.OwnedWindows);
            Assert.Contains(warning.GetLogicalDescendants().OfType<TextBlock>(), text => text.Text?.Contains("broken.pdf") == true);
            var combined = Assert.Single(AppWindows.Documents.Except(before));
            Assert.Equal(2, combined.Editor.PageCount);
            Assert.Equal("Page A", combined.Editor.Pdf.PageText(0).Trim());
            Assert.True(combined.Editor.Pdf.IsScanned(1));

            foreach (var window in owner.OwnedWindows.ToList()) window.Close();
            combined.CloseWithoutAsking(); // a new combination is unsaved: Close would ask
            owner.Close();
        }, CancellationToken.None);
    }
}
