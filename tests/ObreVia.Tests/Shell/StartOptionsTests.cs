/*
 * Checks how App separates files from switches and their values in command-line arguments, and how
 * AppLanguage maps a locale to an offered language.
 */
using ObreVia.Foundation;
using Xunit;

namespace ObreVia.Tests.Shell;

public class StartOptionsTests
{
    [Fact]
    public void FilesAreTheArgumentsThatAreNeitherSwitchesNorTheirValues()
    {
        // "--offscreen" takes no value, so "b.png" after it still counts as a file.
        string[] args = ["--show", "start", "a.pdf", "--LANGUAGE", "de", "file:///tmp/x%20y.pdf", "--offscreen", "b.png", "--snapshot"];

        // Relative names become full paths and the file URI becomes its unescaped local path.
        Assert.Equal([Path.GetFullPath("a.pdf"), "/tmp/x y.pdf", Path.GetFullPath("b.png")], App.FilesIn(args));
        // Switch names match regardless of case.
        Assert.Equal("start", App.Option(args, "--SHOW"));
        Assert.Equal("de", App.Option(args, "--language"));
        // A switch given last has no value.
        Assert.Null(App.Option(args, "--snapshot"));
        Assert.Null(App.Option(args, "--sample"));
    }

    [Fact]
    public void OnlyOfferedLanguagesAndTheirRegionalFormsAreTaken()
    {
        Assert.Equal("de-AT", AppLanguage.FromLocale("de_AT.UTF-8")?.Name);
        Assert.Equal("zh-Hant", AppLanguage.FromLocale("zh_TW")?.Name);
        // Well-formed but not offered: the next fallback is used instead of a made-up culture.
        Assert.Null(AppLanguage.FromLocale("system"));
        Assert.Null(AppLanguage.FromLocale("xx_XX.UTF-8"));
    }
}
