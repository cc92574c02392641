// Stand-in for the BelsaRel.SettingsSync library, which no registry serves: only what ObreVia calls.
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelsaRel.SettingsSync;

/// <summary>One state at a time.</summary>
public enum SyncStatusKind
{
    /// <summary>Sync is turned off.</summary>
    Off,
    /// <summary>The folder is not there (yet), or it has not been looked at since sync was turned on.</summary>
    Waiting,
    /// <summary>The folder or its settings file cannot be read or written.</summary>
    Invalid,
    /// <summary>The settings and the folder are in step, as of <see cref="SyncStatus.LastSynced"/>.</summary>
    Synced,
}

/// <summary>The state and when this computer was last in step with the folder.</summary>
public sealed record SyncStatus(SyncStatusKind Kind, DateTimeOffset? LastSynced);

/// <summary>The answer when the chosen folder already holds settings.</summary>
public enum FolderAnswer
{
    UseFolderSettings,
    UseThisComputersSettings,
    /// <summary>Sync stays as it was.</summary>
    Neither,
}

/// <summary>
/// Keeps settings in step with one file in a folder the user chooses (a folder another program
/// shares between computers). Shared settings are one value for all computers; system settings are
/// kept under this computer's own entry. The folder is read every few seconds: a file another
/// computer wrote is applied through the settings' set, a local change is written. The engine's own
/// state (on, folder, this computer's id) is a file in the settings folder it is given.
/// <para>The settings' get and set run through <c>post</c>, and the calls that use them
/// (<see cref="SyncNow"/>, <see cref="Answer"/>) wait for it, so call those off the UI thread.
/// Events are raised on a pool thread.</para>
/// </summary>
public sealed class SettingsSyncEngine : IDisposable
{
    private static readonly TimeSpan Poll = TimeSpan.FromSeconds(5);

    private readonly string _fileName;
    private readonly string _version;
    private readonly string _statePath;
    private readonly IReadOnlyList<SyncSetting> _settings;
    private readonly Action<Action> _post;
    private readonly object _lock = new();
    private Timer? _timer;
    private volatile bool _disposed;

    // The saved state.
    private string _device = "";
    private string? _revision;
    /// <summary>What the file held for each key when this computer last saw it: a value that differs since was set elsewhere.</summary>
    private JsonObject _seen = [];
    private volatile bool _enabled;
    private volatile string? _folder;
    private volatile SyncStatus _status = new(SyncStatusKind.Off, null);

    /// <param name="appId">Names the file in the folder, "{appId}-settings.json".</param>
    /// <param name="version">Written into the folder file, for the reader.</param>
    /// <param name="folder">The app's settings folder, where the engine keeps its state.</param>
    public SettingsSyncEngine(string appId, string version, string folder, IReadOnlyList<SyncSetting> settings, Action<Action> post)
    {
        _fileName = appId + "-settings.json";
        _version = version;
        _statePath = Path.Combine(folder, "settings-sync.json");
        _settings = settings;
        _post = post;
    }

    public bool Enabled => _enabled;
    public string? Folder => _folder;
    public SyncStatus Status => _status;

    public event Action? StatusChanged;
    /// <summary>Settings from the folder have been set.</summary>
    public event Action? Applied;

    /// <summary>A change the store announces under a setting's name is written soon.</summary>
    public void Attach(INotifyPropertyChanged store)
        => store.PropertyChanged += (_, e) =>
        {
            if (_settings.Any(s => s.Name == e.PropertyName)) CheckSoon();
        };

    /// <summary>Reads the saved state and starts looking at the folder.</summary>
    public void Start()
    {
        LoadState();
        if (_enabled) _status = new(SyncStatusKind.Waiting, _status.LastSynced);
        _timer = new Timer(_ => Check(), null, _enabled ? TimeSpan.Zero : Poll, Poll);
    }

    /// <summary>Looks at the folder in a moment rather than at the next poll.</summary>
    public void CheckSoon()
    {
        if (!_disposed) _timer?.Change(TimeSpan.FromMilliseconds(300), Poll);
    }

    public void SyncNow()
    {
        lock (_lock)
            if (_enabled && _folder is { } folder) Sync(folder, null);
    }

    public bool FolderHasFile(string folder) => File.Exists(Path.Combine(folder, _fileName));

    /// <summary>Turns sync on with this folder, taking its settings or giving it this computer's; Neither changes nothing.</summary>
    public void Answer(string folder, FolderAnswer answer)
    {
        if (answer == FolderAnswer.Neither) return;
        lock (_lock)
        {
            _enabled = true;
            _folder = folder;
            _revision = null;
            SaveState();
            Sync(folder, answer);
        }
    }

    /// <summary>Stops syncing; the folder is remembered for the next time.</summary>
    public void TurnOff()
    {
        lock (_lock)
        {
            _enabled = false;
            SaveState();
            SetStatus(new(SyncStatusKind.Off, _status.LastSynced));
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _timer?.Dispose();
    }

    private void Check()
    {
        // A poll that finds the last one still running skips its turn.
        if (_disposed || !Monitor.TryEnter(_lock)) return;
        try
        {
            if (_enabled && _folder is { } folder) Sync(folder, null);
        }
        finally
        {
            Monitor.Exit(_lock);
        }
    }

    /// <summary>
    /// Settings another computer changed in the file since this one last saw it (all of them, when
    /// taking the folder's settings) are applied; then, when this computer's values differ from the
    /// file's, or when giving it this computer's settings, the file is written anew. A setting changed
    /// on both sides takes the folder's value.
    /// </summary>
    private void Sync(string folder, FolderAnswer? first)
    {
        string path = Path.Combine(folder, _fileName);
        if (!Directory.Exists(folder))
        {
            SetStatus(new(SyncStatusKind.Waiting, _status.LastSynced));
            return;
        }
        try
        {
            // Enumerating throws for a folder that cannot be read, where File.Exists says false.
            JsonObject? file = Directory.EnumerateFiles(folder, _fileName).Any()
                ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? throw new InvalidDataException(path)
                : null;
            List<SyncSetting> changed = file is null || first == FolderAnswer.UseThisComputersSettings
                || (first is null && (string?)file["revision"] == _revision)
                ? []
                : _settings.Where(s => InFile(file, s) is { } value
                    && (first == FolderAnswer.UseFolderSettings || !JsonNode.DeepEquals(value, _seen[s.Key]))).ToList();
            if (changed.Count > 0)
                OnUi(() => Apply(file!, changed));

            Dictionary<SyncSetting, JsonNode?> ours = OnUi(() => _settings.ToDictionary(s => s, Get));
            if (file is null || first == FolderAnswer.UseThisComputersSettings
                || ours.Any(o => o.Value is not null && !JsonNode.DeepEquals(o.Value, InFile(file, o.Key))))
                file = Write(path, file, ours);

            if ((string?)file["revision"] != _revision)
            {
                _revision = (string?)file["revision"];
                _seen = new JsonObject(_settings.Select(s => KeyValuePair.Create(s.Key, InFile(file, s)?.DeepClone())));
                SaveState();
            }
            SetStatus(new(SyncStatusKind.Synced, DateTimeOffset.Now));
            if (changed.Count > 0) Applied?.Invoke();
        }
        // A file that is not JSON, or not of this shape, is as unreadable as a locked one.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidDataException
            or InvalidOperationException)
        {
            SetStatus(new(SyncStatusKind.Invalid, _status.LastSynced));
        }
    }

    /// <summary>Sets these settings from the file; a value a setting refuses leaves it as it is.</summary>
    private void Apply(JsonObject file, List<SyncSetting> settings)
    {
        foreach (SyncSetting setting in settings)
        {
            try
            {
                setting.Write(InFile(file, setting)!.DeepClone());
            }
            catch (Exception)
            {
                // Refused.
            }
        }
    }

    private static JsonNode? Get(SyncSetting setting)
    {
        try
        {
            return setting.Read();
        }
        catch (Exception)
        {
            return null;
        }
    }

    private JsonNode? InFile(JsonObject file, SyncSetting setting)
        => setting.Scope == SyncScope.Shared ? file["shared"]?[setting.Key] : file["system"]?[_device]?[setting.Key];

    /// <summary>
    /// Writes the file under a new revision, keeping what it held that this computer does not set
    /// (keys of other versions, other computers' system entries). Returns what it wrote.
    /// </summary>
    private JsonObject Write(string path, JsonObject? file, Dictionary<SyncSetting, JsonNode?> ours)
    {
        JsonObject shared = file?["shared"]?.DeepClone() as JsonObject ?? [];
        JsonObject system = file?["system"]?.DeepClone() as JsonObject ?? [];
        if (system[_device] is not JsonObject mine)
            system[_device] = mine = [];
        foreach ((SyncSetting setting, JsonNode? value) in ours)
            if (value is not null)
                (setting.Scope == SyncScope.Shared ? shared : mine)[setting.Key] = value.DeepClone();

        JsonObject written = new()
        {
            ["revision"] = Guid.NewGuid().ToString("N"),
            ["written_by"] = _device,
            ["version"] = _version,
            ["written"] = DateTimeOffset.Now.ToString("O"),
            ["shared"] = shared,
            ["system"] = system,
        };
        WriteReplacing(path, written.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return written;
    }

    /// <summary>Runs on the UI thread through post and waits for it.</summary>
    private T OnUi<T>(Func<T> work)
    {
        TaskCompletionSource<T> done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _post(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    private void OnUi(Action work) => OnUi(() => { work(); return true; });

    private void SetStatus(SyncStatus status)
    {
        _status = status;
        StatusChanged?.Invoke();
    }

    private void LoadState()
    {
        try
        {
            if (File.Exists(_statePath) && JsonNode.Parse(File.ReadAllText(_statePath)) is JsonObject state)
            {
                _enabled = (bool?)state["enabled"] ?? false;
                _folder = (string?)state["folder"];
                _device = (string?)state["device"] ?? "";
                _revision = (string?)state["revision"];
                _seen = state["seen"]?.DeepClone() as JsonObject ?? [];
                _status = new(SyncStatusKind.Off, state["last_synced"] is { } last ? DateTimeOffset.Parse((string)last!) : null);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or FormatException or InvalidOperationException)
        {
            // An unreadable state starts over, turned off.
        }
        if (_device.Length == 0)
        {
            _device = Guid.NewGuid().ToString("N");
            SaveState();
        }
    }

    private void SaveState()
    {
        JsonObject state = new()
        {
            ["enabled"] = _enabled,
            ["folder"] = _folder,
            ["device"] = _device,
            ["revision"] = _revision,
            ["seen"] = _seen.DeepClone(),
            ["last_synced"] = _status.LastSynced?.ToString("O"),
        };
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            WriteReplacing(_statePath, state.ToJsonString());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Kept in memory for this run.
        }
    }

    /// <summary>Writes beside the file and moves it over, so a reader never sees half a file.</summary>
    private static void WriteReplacing(string path, string text)
    {
        string temporary = path + "." + Environment.ProcessId + ".tmp";
        File.WriteAllText(temporary, text);
        File.Move(temporary, path, overwrite: true);
    }
}
