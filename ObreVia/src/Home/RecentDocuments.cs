using System.Text.Json;

using ObreVia.Document;
using ObreVia.Foundation;
using ObreVia.Platform;

namespace ObreVia.Home;

/// <summary>
/// The documents opened lately, newest first, for File ▸ Open Recent and the start page. Kept in
/// <c>recent.json</c> in the settings folder; each opening is also added to the desktop's shared
/// list (recently-used.xbel), where file choosers and file managers see it.
/// </summary>
public static class RecentDocuments
{
    /// <summary>The longest list kept.</summary>
    public const int Most = 20;

    private static List<string>? s_paths;

    private static string FilePath => Path.Combine(AppInfo.SettingsFolder, "recent.json");

    /// <summary>Raised when the list has changed.</summary>
    public static event Action? Changed;

    /// <summary>Full paths, newest first.</summary>
    public static IReadOnlyList<string> Paths => s_paths ??= Load();

    /// <summary>A document has been opened or saved under <paramref name="path"/>: it goes to the top.</summary>
    public static void Opened(string path, DocumentEditor editor)
    {
        string full = Path.GetFullPath(path);
        List<string> paths = [full, .. Paths.Where(other => other != full)];
        Store(paths.Take(Most).ToList());
        RecentlyUsed.Add(full);
    }

    /// <summary>Takes one document off the list.</summary>
    public static void Remove(string path) => Store(Paths.Where(other => other != path).ToList());

    /// <summary>Empties the list.</summary>
    public static void Clear() => Store([]);

    private static List<string> Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<List<string>>(File.ReadAllBytes(FilePath)) ?? [];
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Write(error);
        }
        return [];
    }

    private static void Store(List<string> paths)
    {
        s_paths = paths;
        try
        {
            AppInfo.WritePrivateFile(FilePath, JsonSerializer.SerializeToUtf8Bytes(paths));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log.Write(error);
        }
        Changed?.Invoke();
    }
}
