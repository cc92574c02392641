/*
 * Records an opened file in the shared XBEL recently-used list at the XDG data path. The list is
 * read, the file's bookmark is found by comparing decoded file URIs with the full path, or it is
 * created. Its timestamps, MIME type and this application's entry are then updated, and the whole
 * document is written back through a temporary file. A lock serialises writers within the process
 * only. I/O, permission and XML errors are logged by the public entry point instead of being
 * thrown.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using ObreVia.Foundation;

namespace ObreVia.Platform;

/// <summary>
/// Registers an open document in the shared recently-used list.
///
/// Atomic replace, so readers never see it half-written; concurrent writes
/// from other processes that land in the same instant can still lose one.
/// </summary>
public static class RecentlyUsed
{
    /// <summary>The application entry written into each bookmark.</summary>
    public const string ApplicationName = "ObreVia";
    /// <summary>
    /// The exec string written into the application entry; "%u" is left as it stands in the text.
    /// </summary>
    public const string ApplicationExec = "ObreVia %u";

    /// <summary>Where GTK reads and writes it, freedesktop-recent-files-spec.</summary>
    public static string DefaultPath
    {
        get
        {
            var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // An empty XDG_DATA_HOME counts as unset, so the fallback is
            // ~/.local/share/recently-used.xbel.
            return Path.Combine(data is { Length: > 0 } ? data
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share"),
                "recently-used.xbel");
        }
    }

    internal static string? PathForTests { get; set; }

    public static void Add(string file, string mimeType = "application/pdf")
    {
        string path = PathForTests ?? DefaultPath;
        // An empty path skips the update entirely.
        if (path.Length == 0) return;
        try { Add(path, file, mimeType, DateTime.UtcNow); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or XmlException)
        {
            Log.Write(error);
        }
    }

    public static void Add(string xbelPath, string file, string mimeType, DateTime now)
    {
        // Gate serialises read-modify-write within this process; other processes are not locked
        // out.
        lock (Gate)
        {
            var document = Load(xbelPath);
            var root = document.Root!;
            // The namespace prefixes are declared again if an existing file lacks them, so the
            // prefixed elements serialise as bookmark: and mime:.
            if (root.Attribute(XNamespace.Xmlns + "bookmark") is null)
                root.SetAttributeValue(XNamespace.Xmlns + "bookmark", Bookmark.NamespaceName);
            if (root.Attribute(XNamespace.Xmlns + "mime") is null)
                root.SetAttributeValue(XNamespace.Xmlns + "mime", Mime.NamespaceName);

            string href = FileUri(file), stamp = Timestamp(now);
            string full = Path.GetFullPath(file);

            // Matching decodes each href and compares it ordinally with the full path, so a
            // differently escaped URI for the same file still matches; hrefs that are not local
            // file URIs never match.
            var bookmark = root
                .Elements("bookmark")
                .FirstOrDefault(element => SameFile((string?)element.Attribute("href"), full));
            if (bookmark is null)
            {
                bookmark = new XElement("bookmark",
                    new XAttribute("href", href),
                    new XAttribute("added", stamp));
                root.Add(bookmark);
            }

            // Both modified and visited are set on every call, while added is written only when
            // the bookmark is created.
            bookmark.SetAttributeValue("modified", stamp);
            bookmark.SetAttributeValue("visited", stamp);

            var info = Child(bookmark, "info");
            var metadata = info.Elements("metadata")
                .FirstOrDefault(m => (string?)m.Attribute("owner") == "http://freedesktop.org");
            if (metadata is null)
            {
                metadata = new XElement("metadata", new XAttribute("owner", "http://freedesktop.org"));
                info.Add(metadata);
            }
            Child(metadata, Mime + "mime-type").SetAttributeValue("type", mimeType);

            var applications = Child(metadata, Bookmark + "applications");
            var application = applications.Elements(Bookmark + "application")
                .FirstOrDefault(a => (string?)a.Attribute("name") == ApplicationName);
            if (application is null)
            {
                application = new XElement(Bookmark + "application",
                    new XAttribute("name", ApplicationName), new XAttribute("count", 0));
                applications.Add(application);
            }
            // A missing or non-numeric count is treated as 0, so the first registration stores
            // "1".
            int count = int.TryParse((string?)application.Attribute("count"),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var was) ? was : 0;
            application.SetAttributeValue("exec", ApplicationExec);
            application.SetAttributeValue("modified", stamp);
            application.SetAttributeValue("count", (count + 1).ToString(CultureInfo.InvariantCulture));

            Save(document, xbelPath);
        }
    }

    static XDocument Load(string path)
    {
        // A missing file, a root other than xbel, or a parse error all fall through to a fresh
        // empty document, which Save will later write over the old file.
        if (File.Exists(path))
            try
            {
                var document = XDocument.Load(path);
                if (document.Root?.Name.LocalName == "xbel") return document;
            }
            catch (XmlException)
            {
                // A copy of the damaged list is kept before it is replaced.
                try { File.Copy(path, path + ".damaged", overwrite: true); } catch (IOException) { }
            }
        return new XDocument(new XDeclaration("1.0", "UTF-8", null),
            new XElement("xbel",
                new XAttribute("version", "1.0"),
                new XAttribute(XNamespace.Xmlns + "bookmark", Bookmark.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "mime", Mime.NamespaceName)));
    }

    static void Save(XDocument document, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits beside the target, so the final move stays in one directory and
        // replaces the list in a single step.
        string temp = path + ".obrevia.tmp";
        var settings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false), Indent = true, IndentChars = "  ",
        };
        using (var writer = XmlWriter.Create(temp, settings)) document.Save(writer);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Returns the first child of that name, creating and appending an empty one when none exists.
    /// </summary>
    static XElement Child(XElement parent, XName name)
    {
        var existing = parent.Element(name);
        if (existing is not null) return existing;
        var child = new XElement(name);
        parent.Add(child);
        return child;
    }

    static bool SameFile(string? href, string fullPath) =>
        href is not null && string.Equals(LocalPath(href), fullPath, StringComparison.Ordinal);

    public static string? LocalPath(string href)
    {
        if (!href.StartsWith("file://", StringComparison.Ordinal)) return null;
        string rest = href["file://".Length..];
        int slash = rest.IndexOf('/');
        if (slash < 0) return null;
        string host = rest[..slash];
        if (host.Length > 0 && host != "localhost") return null;
        return Uri.UnescapeDataString(rest[slash..]);
    }

    public static string FileUri(string file)
    {
        var uri = new StringBuilder("file://");
        foreach (byte octet in Encoding.UTF8.GetBytes(Path.GetFullPath(file)))
        {
            char symbol = (char)octet;
            if (octet < 128 && (char.IsAsciiLetterOrDigit(symbol)
                || "/-._~!$&'()*+,;=:@".Contains(symbol))) uri.Append(symbol);
            else uri.Append('%').Append(octet.ToString("X2", CultureInfo.InvariantCulture));
        }
        return uri.ToString();
    }

    static string Timestamp(DateTime time) =>
        time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture);

    static readonly XNamespace Bookmark = "http://www.freedesktop.org/standards/desktop-bookmarks";
    static readonly XNamespace Mime = "http://www.freedesktop.org/standards/shared-mime-info";
    static readonly object Gate = new();
}
