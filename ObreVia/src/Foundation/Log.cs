namespace ObreVia.Foundation;

/// <summary>
/// Errors worth keeping, appended to <c>ObreVia.log</c> in the cache folder. With
/// <c>BELSAREL_TRACE</c> set they are also echoed to the standard error stream.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(AppInfo.CacheFolder, "ObreVia.log");

    public static void Write(Exception error)
    {
        string entry = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {error}{Environment.NewLine}";
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("BELSAREL_TRACE")))
            Console.Error.Write(entry);
        try
        {
            lock (Gate)
            {
                AppInfo.PrivateFolder(AppInfo.CacheFolder);
                File.AppendAllText(FilePath, entry);
            }
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            // Logging must never become the error: a log that cannot be written is left out.
        }
    }
}
