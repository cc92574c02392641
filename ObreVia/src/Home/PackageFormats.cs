namespace ObreVia.Home;

/// <summary>The names of the package formats in the update manifest, and their file extensions.</summary>
public static class PackageFormats
{
    /// <summary>The file extension of a package, with its dot, e.g. ".deb".</summary>
    public static string Extension(PackageFormat format) => format switch
    {
        PackageFormat.Deb => ".deb",
        PackageFormat.RpmFedora or PackageFormat.RpmOpenSuse => ".rpm",
        _ => ".pkg.tar.zst",
    };

    /// <summary>The format named in the manifest ("deb", "rpm-fedora", "rpm-opensuse", "arch"), or null for another.</summary>
    public static PackageFormat? Parse(string? name) => name switch
    {
        "deb" => PackageFormat.Deb,
        "rpm-fedora" => PackageFormat.RpmFedora,
        "rpm-opensuse" => PackageFormat.RpmOpenSuse,
        "arch" => PackageFormat.Arch,
        _ => null,
    };
}
