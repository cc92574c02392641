using System.Text.Json.Nodes;
using BelsaRel.SettingsSync;
using ObreVia.Engine;
using ObreVia.Foundation;
using ObreVia.Home;
using ObreVia.MarkupTools;
using Xunit;

namespace ObreVia.Tests.Settings;

/// <summary>Run alone: the tool styles live in the process's one <see cref="Preferences.Shared"/>, kept in a folder of its own.</summary>
[CollectionDefinition(nameof(SettingsSyncTests), DisableParallelization = true)]
public sealed class SettingsSyncCollection;

/// <summary>
/// Two "computers", each with its own preferences and settings folder, kept in step through one folder by the sync
/// engine with the settings the app gives it (<see cref="AppSettingsSync.Settings"/>).
/// </summary>
[Collection(nameof(SettingsSyncTests))]
public sealed class SettingsSyncTests : IDisposable
{
    static SettingsSyncTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
        Directory.CreateTempSubdirectory("obrevia-sync-config-").FullName);

    private readonly string _root = Directory.CreateTempSubdirectory("obrevia-sync-").FullName;
    private readonly List<SettingsSyncEngine> _engines = [];
    private string Folder => Path.Combine(_root, "shared");
    private JsonObject FolderFile => (JsonObject)JsonNode.Parse(File.ReadAllText(Path.Combine(Folder, "pdf-settings.json")))!;

    public SettingsSyncTests() => Directory.CreateDirectory(Folder);

    public void Dispose()
    {
        foreach (var engine in _engines) engine.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>A computer as the app starts it: its preferences, attached to an engine that keeps its state beside them.</summary>
    private (Preferences Preferences, SettingsSyncEngine Engine) Computer(string name)
    {
        string settings = Path.Combine(_root, name);
        var preferences = Preferences.Load(Path.Combine(settings, "preferences.json"));
        var engine = new SettingsSyncEngine(AppSettingsSync.AppId, "1.0.0", settings, AppSettingsSync.Settings(preferences), post: work => work());
        engine.Attach(preferences);
        engine.Start();
        _engines.Add(engine);
        return (preferences, engine);
    }

    [Fact]
    public void EachKindOfSettingGoesThroughTheFolderFileAndTheLanguageStaysWithItsComputer()
    {
        var (a, aSync) = Computer("a");
        a.Appearance = Appearance.Dark;
        a.OpenZoom = OpenZoom.ActualSize;
        a.ShowSidebar = false;
        a.Language = "de";
        ToolStyles.Update(Tool.Pen, _ => new ToolStyle(Palette.Blue, 4));
        aSync.Answer(Folder, FolderAnswer.UseFolderSettings); // an empty folder takes this computer's settings

        JsonNode shared = FolderFile["shared"]!;
        Assert.Equal(("dark", "actual_size", false), ((string?)shared["appearance"], (string?)shared["viewing.open_zoom"], (bool?)shared["viewing.show_sidebar"]));
        Assert.Equal("#3380FF", (string?)shared["markup.styles.pen"]!["color"]);

        ToolStyles.Update(Tool.Pen, _ => new ToolStyle(Palette.Red, 1));
        var (b, bSync) = Computer("b");
        Assert.True(bSync.FolderHasFile(Folder));
        bSync.Answer(Folder, FolderAnswer.UseFolderSettings);
        Assert.Equal((Appearance.Dark, OpenZoom.ActualSize, false), (b.Appearance, b.OpenZoom, b.ShowSidebar));
        Assert.Equal(new ToolStyle(Palette.Blue, 4), ToolStyles.Style(Tool.Pen)); // the palette colour itself comes back
        Assert.Null(b.Language); // another computer's language is not taken
        Assert.Equal(2, FolderFile["system"]!.AsObject().Count);

        // The same computer with its preferences lost (its sync state kept) gets its own language back; no language is "system".
        aSync.TurnOff();
        aSync.Dispose();
        File.Delete(Path.Combine(_root, "a", "preferences.json"));
        var (again, againSync) = Computer("a");
        againSync.Answer(Folder, FolderAnswer.UseFolderSettings);
        Assert.Equal("de", again.Language);
        Assert.Equal(["de", "system"], FolderFile["system"]!.AsObject().Select(s => (string?)s.Value!["general.language"]).Order());
    }

    [Fact]
    public void AFolderThatHoldsSettingsIsAskedAbout()
    {
        var (a, aSync) = Computer("a");
        a.Appearance = Appearance.Dark;
        aSync.Answer(Folder, FolderAnswer.UseFolderSettings);
        var (b, bSync) = Computer("b");
        b.Appearance = Appearance.Light;

        Assert.True(bSync.FolderHasFile(Folder));
        bSync.Answer(Folder, FolderAnswer.Neither); // cancelled: nothing changes
        Assert.Equal((false, Appearance.Light, "dark"), (bSync.Enabled, b.Appearance, (string?)FolderFile["shared"]!["appearance"]));

        bSync.Answer(Folder, FolderAnswer.UseThisComputersSettings);
        Assert.Equal((true, Appearance.Light, "light"), (bSync.Enabled, b.Appearance, (string?)FolderFile["shared"]!["appearance"]));
    }

    [Fact]
    public void AChangeOnOneComputerIsAppliedOnTheOtherUntilSyncIsTurnedOff()
    {
        var (a, aSync) = Computer("a");
        aSync.Answer(Folder, FolderAnswer.UseFolderSettings);
        var (b, bSync) = Computer("b");
        bSync.Answer(Folder, FolderAnswer.UseFolderSettings);
        int applied = 0;
        bSync.Applied += () => applied++;

        // A change made in the app reaches the folder by itself, well before the next poll.
        a.OpenZoom = OpenZoom.FitPage;
        SpinWait.SpinUntil(() => (string?)FolderFile["shared"]!["viewing.open_zoom"] == "fit_page", TimeSpan.FromSeconds(3));
        b.ShowSidebar = false;
        bSync.SyncNow();
        aSync.SyncNow();
        Assert.Equal((OpenZoom.FitPage, 1), (b.OpenZoom, applied));
        Assert.False(a.ShowSidebar);

        bSync.TurnOff();
        b.OpenZoom = OpenZoom.ActualSize;
        bSync.SyncNow();
        aSync.SyncNow();
        Assert.Equal((SyncStatusKind.Off, OpenZoom.FitPage), (bSync.Status.Kind, a.OpenZoom));
    }

    [Fact]
    public void AFolderThatCannotBeReadShowsAsSuch()
    {
        File.WriteAllText(Path.Combine(Folder, "pdf-settings.json"), "{ not settings");
        var (a, aSync) = Computer("a");
        aSync.Answer(Folder, FolderAnswer.UseFolderSettings);
        Assert.Equal(SettingsSyncTexts.Invalid, SettingsSyncGroup.StatusText(aSync.Status));
        Assert.Equal(Appearance.System, a.Appearance);
    }
}
