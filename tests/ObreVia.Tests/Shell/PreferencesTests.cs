using System.ComponentModel;
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Foundation;
using ObreVia.MarkupTools;
using Xunit;

namespace ObreVia.Tests.Shell;

public sealed class PreferencesTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("obrevia-preferences-").FullName;
    private string File => Path.Combine(_folder, "settings", "preferences.json");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void ChangesAreSavedAtOnceAndReadBack()
    {
        var preferences = Preferences.Load(File);
        var announced = new List<string?>();
        preferences.PropertyChanged += (_, e) => announced.Add(e.PropertyName);

        preferences.Appearance = Appearance.Dark;
        preferences.Language = "de";
        preferences.ShowSidebar = false;
        preferences.ToolStyles["Pen"] = new ToolStyle(Palette.Red, 4);
        preferences.Changed(nameof(Preferences.Data.ToolStyles));

        var read = Preferences.Load(File);
        Assert.Equal((Appearance.Dark, "de", false), (read.Appearance, read.Language, read.ShowSidebar));
        Assert.Equal(new ToolStyle(Palette.Red, 4), read.ToolStyles["Pen"]);
        Assert.True(read.ShowStartWindow); // untouched values keep their defaults
        Assert.Equal(["Appearance", "Language", "ShowSidebar", "ToolStyles"], announced);
    }

    [Fact]
    public void ChangesAreAllowedDuringTheTrialAndRefusedAfterIt()
    {
        var started = new DateTimeOffset(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        System.IO.File.WriteAllText(File, $$"""{ "TrialStarted": "{{started:O}}" }""");
        var preferences = Preferences.Load(File);

        Assert.True(LicenseGate.Allows(preferences, started.AddDays(29)));
        Assert.False(LicenseGate.Allows(preferences, started.AddDays(30)));
        Assert.False(LicenseGate.Allows(preferences, started.AddYears(1)));
    }

    [Fact]
    public void TheTrialStartsWhenNoStartIsKept()
    {
        var now = DateTimeOffset.Now;
        Assert.True(LicenseGate.Allows(Preferences.Load(File), now));

        var read = Preferences.Load(File);
        Assert.Equal(now, read.TrialStarted);
        Assert.False(LicenseGate.Allows(read, now.AddDays(31)));
    }
}
