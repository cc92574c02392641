/*
 * Tests Preferences, which saves each change to its JSON file at once and announces it, and
 * LicenseGate, which keeps the first start in a sealed record and allows use for 30 days from it.
 * Each test instance gets its own temporary folder, deleted in Dispose. A module initializer
 * starts the gate once, before any test runs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Foundation;
using ObreVia.MarkupTools;
using Xunit;

namespace ObreVia.Tests.Shell;

public sealed class PreferencesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so no test sees another test's files. The
    /// settings subfolder does not exist until a save creates it.
    /// </summary>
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
        // Setting an entry inside ToolStyles raises nothing by itself, so Changed is called by
        // name to save and announce it.
        preferences.Changed(nameof(Preferences.Data.ToolStyles));

        var read = Preferences.Load(File);
        Assert.Equal((Appearance.Dark, "de", false), (read.Appearance, read.Language, read.ShowSidebar));
        Assert.Equal(new ToolStyle(Palette.Red, 4), read.ToolStyles["Pen"]);
        Assert.True(read.ShowStartWindow); // untouched values keep their defaults
        Assert.Equal(["Appearance", "Language", "ShowSidebar", "ToolStyles"], announced);
    }

    /// <summary>Every test runs behind the gate as the app does: a true first start, in a home of its own, begins the trial.</summary>
    [ModuleInitializer]
    internal static void StartTheTrial()
    {
        // Each variable gets an empty folder of its own, so the gate finds no earlier start; the
        // change reaches only this process.
        foreach (string name in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME" })
            Environment.SetEnvironmentVariable(name, Directory.CreateTempSubdirectory("obrevia-first-start-").FullName);
        LicenseGate.Start();
    }

    [Fact]
    public void TheTrialRunsThirtyDaysFromAFirstStartKeptInThePrivateRecord()
    {
        string record = Path.Combine(_folder, "data", "trial-start");
        var started = new DateTimeOffset(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);
        // The first call returns the time it is given and records it. The record must not hold the
        // start's year as plain text.
        Assert.Equal(started, LicenseGate.Started(Preferences.Load(File), record, started));
        Assert.True(System.IO.File.Exists(File));
        Assert.DoesNotContain("2026", System.IO.File.ReadAllText(record));

        DateTimeOffset? kept = LicenseGate.Started(Preferences.Load(File), record, started.AddDays(40));
        Assert.Equal(started, kept);
        // Day 29 is allowed and day 30 is not: the window is 30 days counted from the start.
        Assert.True(LicenseGate.Allows(kept, started.AddDays(29)));
        Assert.False(LicenseGate.Allows(kept, started.AddDays(30)));
        // A clock set back before the recorded start does not reopen it.
        Assert.False(LicenseGate.Allows(kept, started.AddDays(-1)));

        // Nor does a record taken away or changed after the first start.
        byte[] sealedRecord = System.IO.File.ReadAllBytes(record);
        sealedRecord[^1] ^= 1;
        System.IO.File.WriteAllBytes(record, sealedRecord);
        Assert.Null(LicenseGate.Started(Preferences.Load(File), record, started));
        // The preferences from the first start are still present, yet a missing record gives null
        // rather than a new trial.
        System.IO.File.Delete(record);
        Assert.Null(LicenseGate.Started(Preferences.Load(File), record, started));
        Assert.False(LicenseGate.Allows(null, started));
    }
}
