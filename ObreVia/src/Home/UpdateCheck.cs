namespace ObreVia.Home;

/// <summary>
/// The result of one update check: what it found, the manifest text it was read from (kept so the
/// next start can read it again), and the newer build when there is one.
/// </summary>
public sealed record UpdateCheck(UpdateStatus Status, string? Manifest, UpdateInfo? Update);
