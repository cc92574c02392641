// Stand-in for the BelsaRel.SettingsSync library, which no registry serves: only what ObreVia calls.
using System.Text.Json.Nodes;

namespace BelsaRel.SettingsSync;

/// <summary>Where a setting is kept in the folder: one value for every computer, or one per computer.</summary>
public enum SyncScope
{
    Shared,
    /// <summary>Kept under this computer's own entry, so no other computer takes it over.</summary>
    System,
}

/// <summary>
/// One setting the folder keeps, read through its get and written through its set. The value in
/// the folder file is JSON; a value the set refuses (false or an exception) is left out.
/// </summary>
public sealed class SyncSetting
{
    private SyncSetting(string key, string name, SyncScope scope, Func<JsonNode?> read, Func<JsonNode, bool> write)
        => (Key, Name, Scope, Read, Write) = (key, name, scope, read, write);

    /// <summary>The name in the folder file, e.g. "viewing.open_zoom".</summary>
    public string Key { get; }
    /// <summary>The store's name for it, as its change notice gives it, e.g. "OpenZoom".</summary>
    public string Name { get; }
    public SyncScope Scope { get; }
    /// <summary>The value now, or null when it has no form in the file.</summary>
    internal Func<JsonNode?> Read { get; }
    /// <summary>Takes a value from the file; false when refused.</summary>
    internal Func<JsonNode, bool> Write { get; }

    /// <summary>One of fixed values, kept in the file by its name.</summary>
    public static SyncSetting Choice<T>(string key, string name, Func<T> get, Action<T> set, params (string Name, T Value)[] choices)
        => new(key, name, SyncScope.Shared,
            () =>
            {
                T value = get();
                foreach (var choice in choices)
                    if (EqualityComparer<T>.Default.Equals(choice.Value, value)) return JsonValue.Create(choice.Name);
                return null;
            },
            node =>
            {
                if (node is not JsonValue v || !v.TryGetValue(out string? text)) return false;
                foreach (var choice in choices)
                    if (choice.Name == text) { set(choice.Value); return true; }
                return false;
            });

    public static SyncSetting Bool(string key, string name, Func<bool> get, Action<bool> set)
        => new(key, name, SyncScope.Shared, () => JsonValue.Create(get()),
            node =>
            {
                if (node is not JsonValue v || !v.TryGetValue(out bool on)) return false;
                set(on);
                return true;
            });

    /// <summary>
    /// Text. A null value is kept in the file as <paramref name="defaultValue"/>, and that value
    /// comes back as null.
    /// </summary>
    public static SyncSetting String(string key, string name, Func<string?> get, Action<string?> set,
        string? defaultValue = null, SyncScope scope = SyncScope.Shared)
        => new(key, name, scope, () => (get() ?? defaultValue) is { } text ? JsonValue.Create(text) : null,
            node =>
            {
                if (node is not JsonValue v || !v.TryGetValue(out string? text)) return false;
                set(defaultValue is not null && text == defaultValue ? null : text);
                return true;
            });

    /// <summary>Any JSON; <paramref name="set"/> says whether it took the value.</summary>
    public static SyncSetting Json(string key, string name, Func<JsonNode> get, Func<JsonNode?, bool> set)
        => new(key, name, SyncScope.Shared, () => get(), node => set(node));
}
