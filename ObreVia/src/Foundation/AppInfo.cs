using System;
using System.IO;
using System.Reflection;

namespace ObreVia.Foundation;

/// <summary>
/// The application's name, identifier, version and copyright, and the per-user folders
/// it keeps its data in.
///
/// <see cref="Version"/> and <see cref="Copyright"/> are read from the assembly.
/// </summary>
public static class AppInfo
{
    /// <summary>Display name; also the name of the application's data folders.</summary>
    public const string Name = "ObreVia";
    public const string Id = "com.belsarel.ObreVia";

    /// <summary>
    /// The short name the application's windows are shown by, kept here rather than as a literal
    /// so there is one constant to change.
    /// </summary>
    public const string WindowName = "PDF";

    private static readonly Assembly App = typeof(AppInfo).Assembly;

    public static string Copyright { get; } = App.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

    /// <summary>The version to show: major and minor, the build when set, and the revision in brackets when set.</summary>
    public static string Version
    {
        get
        {
            var version = App.GetName().Version ?? new Version(1, 0, 0, 0);
            string number = version.Build > 0 ? $"{version.Major}.{version.Minor}.{version.Build}" : $"{version.Major}.{version.Minor}";
            return version.Revision > 0 ? $"{number} ({version.Revision})" : number;
        }
    }

    /// <summary>
    /// Where the settings are kept: the OS's per-user configuration location,
    /// <see cref="Environment.SpecialFolder.ApplicationData"/>, in a folder named after the application.
    /// </summary>
    public static string SettingsFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), Name);

    /// <summary>Application data, local to this machine.</summary>
    public static string DataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), Name);

    /// <summary>
    /// A cache that is safe to discard and rebuild: under <c>XDG_CACHE_HOME</c> when it is set,
    /// otherwise under <c>~/.cache</c>.
    /// </summary>
    public static string CacheFolder
    {
        get
        {
            // An empty XDG_CACHE_HOME counts as unset.
            string xdg = Environment.GetEnvironmentVariable("XDG_CACHE_HOME") ?? "";
            string root = xdg.Length > 0
                ? xdg
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache");
            return Path.Combine(root, Name);
        }
    }

    /// <summary>The running executable, or where it is expected beside the application's files.</summary>
    public static string ExecutablePath => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "ObreVia");

    /// <summary>
    /// Create a folder, mark it private to the owner and return it.
    /// </summary>
    public static string PrivateFolder(string path)
    {
        // This does nothing if the folder exists. The mode below is still applied, so an existing
        // folder is also narrowed. Parent folders keep their modes.
        Directory.CreateDirectory(path);
        if (!OperatingSystem.IsWindows())
        {
            try
            {
                // Mode 0700. The execute bit is what lets the owner enter the folder.
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            catch
            {
                // Not every file system carries the bits, in which the request changes nothing.
            }
        }
        return path;
    }

    /// <summary>
    /// Write a file the application alone should read, such as settings or a cache: write to
    /// a sibling file and swap it in, so a crash mid-write or a storage running full replaces
    /// nothing.
    /// </summary>
    public static void WritePrivateFile(string path, byte[] data)
    {
        // The path must include a folder part. A bare file name yields an empty folder name, and
        // creating that fails.
        PrivateFolder(Path.GetDirectoryName(path)!);

        // A fixed sibling name in the same folder keeps the final move a rename on one volume. Two
        // writes to the same path must not overlap, because they would share this file.
        string temporary = path + ".tmp";
        // UnixCreateMode only applies when the file is created. A leftover temporary file keeps
        // its old mode, which is why the mode is set again after writing.
        using (var stream = OperatingSystem.IsWindows()
            ? new FileStream(temporary, FileMode.Create, FileAccess.Write)
            : new FileStream(temporary, new FileStreamOptions
            {
                Mode = FileMode.Create,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            }))
        {
            stream.Write(data);
        }
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        // Any existing file at the path is replaced only after the new content has been fully
        // written.
        File.Move(temporary, path, overwrite: true);
    }
}
