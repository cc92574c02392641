namespace ObreVia.Home;

/// <summary>A newer build, as the update manifest describes it.</summary>
public sealed class UpdateInfo
{
    /// <summary>The build's version, with all four parts (see <see cref="UpdateManifest.Normalize"/>).</summary>
    public required Version Version { get; init; }

    /// <summary>The version as shown to the user, e.g. "1.2".</summary>
    public required string DisplayVersion { get; init; }

    /// <summary>Whether it fixes something important enough to be announced again.</summary>
    public bool Critical { get; init; }

    /// <summary>The web page to download it from by hand.</summary>
    public required Uri Download { get; init; }

    /// <summary>The web page that says what is new in it.</summary>
    public required Uri Notes { get; init; }

    public required IReadOnlyList<UpdatePackage> Packages { get; init; }

    /// <summary>The package in <paramref name="format"/>, or null when the build has none.</summary>
    public UpdatePackage? PackageFor(PackageFormat format) => Packages.FirstOrDefault(package => package.Format == format);
}
