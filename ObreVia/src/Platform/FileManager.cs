using Tmds.DBus.Protocol;

namespace ObreVia.Platform;

/// <summary>Reveals files and opens URLs via the file manager service, xdg-open and the XDG portal.</summary>
public static class FileManager
{
    /// <summary>Reveals an existing file or folder with the system file manager, selecting it when that's possible.</summary>
    public static async void ShowItem(string path)
    {
        try
        {
            // The empty string is the startup notification id, and "ass" is an array of URIs
            // followed by that string.
            await Bus.CallAsync("org.freedesktop.FileManager1", "/org/freedesktop/FileManager1",
                "org.freedesktop.FileManager1", "ShowItems", "ass",
                (ref MessageWriter w) =>
                {
                    w.WriteArray(new[] { new Uri(path).AbsoluteUri });
                    w.WriteString("");
                });
        }
        catch
        {
            // No file manager owns the FileManager1 name: open the containing folder instead.
            OpenFolder(Path.GetDirectoryName(path) ?? path);
        }
    }

    /// <summary>Opens a folder in the file manager.</summary>
    public static void OpenFolder(string folder)
    {
        Open(folder);
    }

    /// <summary>Opens a URL or file in the default handler.</summary>
    public static void Open(string pathOrUri)
    {
        // xdg-open when it's there because it follows the user's MIME preferences; the portal when it isn't.
        try
        {
            var start = new System.Diagnostics.ProcessStartInfo("xdg-open");
            start.ArgumentList.Add(pathOrUri);
            start.UseShellExecute = false;
            // Process.Start throws when xdg-open is not on PATH, which triggers the portal branch;
            // the child is not waited on.
            System.Diagnostics.Process.Start(start)?.Dispose();
        }
        catch
        {
            Portal.OpenUriAsync(pathOrUri.Contains("://") ? pathOrUri : new Uri(pathOrUri).AbsoluteUri);
        }
    }
}
