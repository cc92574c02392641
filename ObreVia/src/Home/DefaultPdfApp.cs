using System.Collections.Generic;
using System.Diagnostics;
using ObreVia.Foundation;
using ObreVia.Platform;
using System.IO;
using System.Linq;

namespace ObreVia.Home;

public static class DefaultPdfApp
{
    /// <summary>The desktop file name the app is registered under.</summary>
    public const string DesktopFile = "com.belsarel.ObreVia.desktop";

    /// <summary>
    /// Compares by exact ordinal string equality, so a handler listed under any other desktop-file
    /// name counts as not default.
    /// </summary>
    public static bool IsDefault => DefaultFor("application/pdf") == DesktopFile;

    /// <summary>The XDG default for a MIME type, or null when nothing's been pinned. We read
    /// `mimeapps.list` directly rather than asking `xdg-mime`.</summary>
    public static string? DefaultFor(string mimeType)
    {
        foreach (var path in MimeAppsFiles())
        {
            try
            {
                if (!File.Exists(path)) continue;
                var handler = DefaultIn(File.ReadAllLines(path), mimeType);
                // The first file naming any handler decides, even when a later file names this
                // app.
                if (handler != null) return handler;
            }
            catch (IOException) { }
        }

        return null;
    }

    /// <param name="lines">one mimeapps.list file</param>
    /// <returns>the first application registered for the type, with its `.desktop` suffix</returns>
    internal static string? DefaultIn(IEnumerable<string> lines, string mimeType)
    {
        var inDefaults = false;
        foreach (var full in lines)
        {
            var line = full.Trim();

            // Only `[Default Applications]` is read; every other section is skipped.
            if (line.StartsWith('['))
            {
                // A section header resets the flag, so entries after a later non-default section
                // are ignored.
                inDefaults = line == "[Default Applications]";
                continue;
            }

            // Matching on the type plus "=" keeps "application/pdf" from matching a longer type
            // that merely starts with it.
            if (!inDefaults || !line.StartsWith(mimeType + "=", System.StringComparison.Ordinal)) continue;

            // Given "application/pdf=a.desktop;;b.desktop;", this yields "a.desktop"; an empty
            // value yields null.
            var apps = line[(mimeType.Length + 1)..].Split(';', System.StringSplitOptions.RemoveEmptyEntries
                                                               | System.StringSplitOptions.TrimEntries);
            return apps.FirstOrDefault();
        }

        return null;
    }

    /// <summary>The mimeapps.list files in the order `xdg-settings` resolves the default: the user's
    /// per-desktop file, the user's generic one, then the same two again per `XDG_CONFIG_DIRS`
    /// entry in precedence order. The current desktop's file is specific; the other's is general.</summary>
    static IEnumerable<string> MimeAppsFiles()
    {
        var home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        var configHome = System.Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } xdg ? xdg
                       : Path.Combine(home, ".config");
        // An unset or empty variable falls back to "/etc/xdg"; empty segments from "::" are
        // dropped.
        var configDirs = (System.Environment.GetEnvironmentVariable("XDG_CONFIG_DIRS") is { Length: > 0 } dirs ? dirs : "/etc/xdg")
                            .Split(':', System.StringSplitOptions.RemoveEmptyEntries);
        var desktops = (System.Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP") ?? "")
                          .Split(':', System.StringSplitOptions.RemoveEmptyEntries);

        foreach (var folder in new[] { configHome }.Concat(configDirs))
        {
            // With no current desktop set, only the generic file is tried in each folder.
            foreach (var desktop in desktops)
                yield return Path.Combine(folder, desktop.ToLowerInvariant() + "-mimeapps.list");
            yield return Path.Combine(folder, "mimeapps.list");
        }
    }

    /// <summary>Whether this desktop has a settings panel for the default applications.</summary>
    public static bool CanOpenFileAssociations => FileAssociationsCommand is not null;

    /// <summary>The command that shows a system's default-application settings, or null when there
    /// isn't one to reach</summary>
    static (string path, string arg)? FileAssociationsCommand
    {
        get
        {
            // Both commands open the same panel; the first program found wins.
            if (Desktop.FindProgram("kcmshell6") is { } kcm) return (kcm, "kcm_filetypes");
            if (Desktop.FindProgram("systemsettings") is { } sys) return (sys, "kcm_filetypes");
            return null;
        }
    }

    /// <summary>Open the file-associations panel.</summary>
    public static void OpenFileAssociations()
    {
        var command = FileAssociationsCommand;
        // Does nothing when neither program is found.
        if (command is not var (path, arg)) return;

        try
        {
            var info = new ProcessStartInfo(path);
            info.ArgumentList.Add(arg);
            info.UseShellExecute = false;
            // Only the handle is released; the settings process keeps running.
            Process.Start(info)?.Dispose();
        }
        catch (System.Exception ex) { Log.Write(ex); }
    }
}
