// Stand-in for the BelsaRel.SettingsSync library, which no registry serves: only what ObreVia calls.
namespace BelsaRel.SettingsSync;

/// <summary>The words of the sync group in a settings window. English only.</summary>
public static class SettingsSyncTexts
{
    public static string Group => "Settings sync";
    public static string Toggle => "Keep settings in step through a folder";
    public static string Explanation => "Choose a folder that another program shares between your computers. Each computer that uses the same folder takes the settings changed on the others; settings that belong to one computer stay with it.";
    public static string Folder => "Folder";
    public static string Choose => "Choose…";
    public static string SyncNow => "Sync now";
    public static string Waiting => "Waiting for the folder";
    public static string Invalid => "The folder cannot be read";
    public static string UseFolderSettings => "Use the folder's settings";
    public static string UseThisComputersSettings => "Use this computer's settings";
    /// <summary>{0} is the app's name.</summary>
    public static string AlreadyInFolder => "This folder already holds {0} settings. Which settings should be kept?";

    /// <summary>"Synced just now", "Last synced at 14:02", or with the date when not today.</summary>
    public static string LastSyncedAt(DateTimeOffset last, DateTimeOffset now)
        => now - last < TimeSpan.FromMinutes(1) ? "Synced just now"
            : last.LocalDateTime.Date == now.LocalDateTime.Date ? $"Last synced at {last.LocalDateTime:t}"
            : $"Last synced on {last.LocalDateTime:d} at {last.LocalDateTime:t}";
}

/// <summary>Folder paths as the sync group shows and suggests them.</summary>
public static class SettingsSyncFolders
{
    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>A path under the home folder starts with "~".</summary>
    public static string Display(string path)
        => Home.Length > 1 && path.StartsWith(Home + "/", StringComparison.Ordinal) ? "~" + path[Home.Length..] : path;

    /// <summary>The first shared-folder program's folder found in the home folder, else the home folder.</summary>
    public static string Suggested()
        => new[] { "Nextcloud", "ownCloud", "Dropbox", "OneDrive", "Sync" }.Select(n => Path.Combine(Home, n))
            .FirstOrDefault(Directory.Exists) ?? Home;
}
