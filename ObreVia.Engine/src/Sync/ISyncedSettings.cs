using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObreVia.Engine.Sync;

/// <summary>
/// A settings store that can be exported in full and taken back over in full, to move one
/// between computers through a folder the user shares.
/// </summary>
public interface ISyncedSettings
{
    /// <summary>
    /// Every setting there is, split the way the folder stores it: shared is what a second
    /// computer can be taken over with, system what stays with this one.
    /// </summary>
    (IDictionary<string, JsonNode?> Shared, IDictionary<string, JsonNode?> System) Export();

    /// <summary>
    /// Takes over the settings, split as <see cref="Export"/> splits them.
    /// </summary>
    void Import(IReadOnlyDictionary<string, JsonElement> shared, IReadOnlyDictionary<string, JsonElement> system);
}

/// <summary>
/// One state at a time: the members are not flags and cannot be combined; values count from zero.
/// </summary>
public enum SettingsSyncStatus
{
    Off,
    Synced,
    WaitingForFolder,
    CannotRead,
}
