using ObreVia.Platform;

namespace ObreVia.Document;

/// <summary>Opens a web or mail link in the user's default application.</summary>
public static class LinkOpener
{
    public static void Open(Uri link) => FileManager.Open(link.AbsoluteUri);
}
