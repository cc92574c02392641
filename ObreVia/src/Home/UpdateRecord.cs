using System.Text.Json;

namespace ObreVia.Home;

/// <summary>
/// What update checking remembers between launches: when it last asked belsarel.com, and
/// which version was announced as critical.
/// </summary>
public sealed class UpdateRecord
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>When the channel was last asked. A DateTimeOffset, not a DateTime, so the zone
    /// it was written in survives the round trip; a bare DateTime would read back with
    /// DateTimeKind.Unspecified.</summary>
    public DateTimeOffset? LastCheck { get; set; }
    /// <summary>The version the last answer announced.</summary>
    public string? AnnouncedVersion { get; set; }
    public string? CriticalAlertVersion { get; set; }
    public DateTimeOffset? CriticalAlertDate { get; set; }
    public string? AvailableManifest { get; set; }

    /// <summary>Missing or unreadable reads as "never asked".</summary>
    public static UpdateRecord Load(string path)
    {
        try
        {
            // A file holding the JSON literal null deserializes to null, hence the fallback to a
            // new record.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<UpdateRecord>(File.ReadAllText(path), Json) ?? new()
                : new();
        }
        catch (Exception)
        {
            return new();
        }
    }

    /// <summary>Best-effort: losing this record only means an extra check.</summary>
    public void Save(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The temporary file sits beside the target, so the move stays on one filesystem and
            // can replace the target in one step.
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(this, Json));
            // Atomic: a half-written record must never be where the next launch looks.
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception)
        {
        }
    }
}
