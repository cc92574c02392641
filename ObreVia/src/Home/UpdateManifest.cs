using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObreVia.Home;

/// <summary>
/// The update manifest: one JSON file per update channel, at
/// <c>{site}/updates/{platform}/manifest.json</c>, that lists the releases:
/// <code>
/// { "releases": [
///     { "version": "1.1.0", "displayVersion": "1.1", "critical": false, "minimumKernel": "4.15",
///       "notes": "/pdf/whats-new", "download": "/pdf/download",
///       "packages": [ { "format": "deb", "file": "/updates/pdf-linux/obrevia_1.1.0_amd64.deb",
///                       "length": 4096, "signature": "MEUCIQ…" } ] } ] }
/// </code>
/// "displayVersion", "critical" and "minimumKernel" may be left out; links may be relative to the
/// site. The package formats are those of <see cref="PackageFormats.Parse"/> (others are passed
/// over) and the signature is described in <see cref="UpdateSignature"/>. The update is the newest
/// release above the running version whose minimum kernel the running kernel meets.
/// </summary>
public static class UpdateManifest
{
    /// <summary>The site the updates are on, unless the updater is given another origin.</summary>
    public static readonly Uri DefaultOrigin = new("https://pdftools.example/");

    /// <summary>The version with all four parts, missing ones as 0, so that 1.1 and 1.1.0.0 compare equal.</summary>
    public static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    /// <summary>The folder of a channel's update files, e.g. "https://pdftools.example/updates/pdf-linux/".</summary>
    public static Uri ServerAddress(string platform, Uri? origin) =>
        new(origin ?? DefaultOrigin, "/updates/" + Uri.EscapeDataString(platform) + "/");

    /// <summary>The channel's manifest.</summary>
    public static Uri Address(string platform, Uri? origin) => new(ServerAddress(platform, origin), "manifest.json");

    /// <summary>
    /// What <paramref name="manifest"/> offers a copy running <paramref name="current"/> on kernel
    /// <paramref name="kernel"/> (0.0 where the kernel is not known, which no minimum excludes).
    /// A manifest that is not of the form above gives <see cref="UpdateStatus.Failed"/>.
    /// </summary>
    public static UpdateCheck Read(string manifest, Version current, Version kernel, Uri? origin)
    {
        var site = origin ?? DefaultOrigin;
        current = Normalize(current);
        kernel = Normalize(kernel);
        UpdateInfo? newest = null;
        try
        {
            var releases = (JsonNode.Parse(manifest) as JsonObject)?["releases"] as JsonArray ?? throw new FormatException();
            foreach (var node in releases)
            {
                var release = node as JsonObject ?? throw new FormatException();
                var version = Normalize(Version.Parse(Text(release, "version")));
                if (version <= current || (newest is not null && version <= newest.Version)) continue;
                if (release["minimumKernel"] is { } minimum && kernel > new Version(0, 0, 0, 0)
                    && Normalize(Version.Parse(minimum.GetValue<string>())) > kernel) continue;

                var packages = new List<UpdatePackage>();
                foreach (var item in release["packages"] as JsonArray ?? throw new FormatException())
                {
                    var package = item as JsonObject ?? throw new FormatException();
                    if (PackageFormats.Parse(Text(package, "format")) is not { } format) continue;
                    packages.Add(new UpdatePackage(format, new Uri(site, Text(package, "file")),
                        package["length"]?.GetValue<long>() ?? throw new FormatException(),
                        Convert.FromBase64String(Text(package, "signature"))));
                }
                newest = new UpdateInfo
                {
                    Version = version,
                    DisplayVersion = release["displayVersion"]?.GetValue<string>() ?? Display(version),
                    Critical = release["critical"]?.GetValue<bool>() ?? false,
                    Notes = new Uri(site, Text(release, "notes")),
                    Download = new Uri(site, Text(release, "download")),
                    Packages = packages,
                };
            }
        }
        catch (Exception error) when (error is JsonException or FormatException or ArgumentException
                                          or InvalidOperationException or OverflowException)
        {
            return new UpdateCheck(UpdateStatus.Failed, null, null);
        }
        return newest is null
            ? new UpdateCheck(UpdateStatus.UpToDate, manifest, null)
            : new UpdateCheck(UpdateStatus.Available, manifest, newest);
    }

    private static string Text(JsonObject node, string name) =>
        node[name]?.GetValue<string>() ?? throw new FormatException($"\"{name}\" is missing.");

    /// <summary>Major and minor, and the build when it is not 0: 1.2.0.0 gives "1.2", 1.2.3.0 "1.2.3".</summary>
    private static string Display(Version version) =>
        version.Build > 0 ? $"{version.Major}.{version.Minor}.{version.Build}" : $"{version.Major}.{version.Minor}";
}
