namespace ObreVia.Home;

/// <summary>
/// One package file of a build: its format, where it is, its exact size in bytes and its
/// signature (see <see cref="UpdateSignature"/>).
/// </summary>
public sealed record UpdatePackage(PackageFormat Format, Uri File, long Length, byte[] Signature);
