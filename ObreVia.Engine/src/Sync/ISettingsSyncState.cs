using System;

namespace ObreVia.Engine.Sync;

/// <summary>
/// The per-user record of the folder connection this computer has made, held in the same shared
/// settings store that <see cref="ISyncedSettings"/> reads and writes.
/// </summary>
public interface ISettingsSyncState
{
    /// <summary>
    /// Each member is set on its own, so Enabled can be true while Folder is still empty.
    /// </summary>
    bool Enabled { get; set; }

    /// <summary>The directory the synchronised settings are read from and written to. Empty until one is chosen.</summary>
    string Folder { get; set; }

    /// <summary>
    /// The folder's current content's name.
    /// </summary>
    string SyncId { get; set; }

    /// <summary>The timestamp of the last saved copy in place for the chosen <see cref="Folder"/>. Null where no sync has completed.</summary>
    DateTimeOffset? LastModified { get; set; }

    /// <summary>When this device last synchronised with the folder. Null where it has not.</summary>
    DateTimeOffset? LastSynced { get; set; }
}
