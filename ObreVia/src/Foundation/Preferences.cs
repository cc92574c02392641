using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

using ObreVia.MarkupTools;

namespace ObreVia.Foundation;

/// <summary>
/// The user's settings, kept as JSON in <see cref="AppInfo.SettingsFolder"/> and saved on every
/// change. Each change is announced through <see cref="PropertyChanged"/> under the property's
/// name, which is what settings sync listens to.
/// </summary>
public sealed class Preferences : INotifyPropertyChanged
{
    /// <summary>The stored values, as they are written to the file.</summary>
    public sealed class Data
    {
        public string? Language { get; set; }
        public Appearance Appearance { get; set; } = Appearance.System;
        public bool ShowStartWindow { get; set; } = true;
        public OpenZoom OpenZoom { get; set; } = OpenZoom.FitWidth;
        public bool ShowSidebar { get; set; } = true;
        public bool TimestampsEnabled { get; set; } = true;
        /// <summary>Empty means the first server of the list.</summary>
        public string TimestampServer { get; set; } = "";
        public bool CheckForUpdates { get; set; } = true;
        public bool WelcomeSeen { get; set; }
        public bool CountInstallation { get; set; } = true;
        public bool MatchCase { get; set; }
        public double SidebarWidth { get; set; } = 180;
        public Dictionary<string, ToolStyle> ToolStyles { get; set; } = [];
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private static Preferences? s_shared;

    /// <summary>The preferences of this user, read on first use.</summary>
    public static Preferences Shared => s_shared ??= Load(Path.Combine(AppInfo.SettingsFolder, "preferences.json"));

    private readonly string _path;
    private readonly Data _data;

    private Preferences(string path, Data data)
    {
        _path = path;
        _data = data;
    }

    /// <summary>
    /// Reads the preferences kept at <paramref name="path"/>. A missing or unreadable file gives
    /// the defaults, which are written on the first change.
    /// </summary>
    internal static Preferences Load(string path)
    {
        Data? data = null;
        try
        {
            if (File.Exists(path))
                data = JsonSerializer.Deserialize<Data>(File.ReadAllBytes(path), Json);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Write(error);
        }
        return new Preferences(path, data ?? new Data());
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string? Language { get => _data.Language; set => Set(value, _data.Language, v => _data.Language = v); }
    public Appearance Appearance { get => _data.Appearance; set => Set(value, _data.Appearance, v => _data.Appearance = v); }
    public bool ShowStartWindow { get => _data.ShowStartWindow; set => Set(value, _data.ShowStartWindow, v => _data.ShowStartWindow = v); }
    public OpenZoom OpenZoom { get => _data.OpenZoom; set => Set(value, _data.OpenZoom, v => _data.OpenZoom = v); }
    public bool ShowSidebar { get => _data.ShowSidebar; set => Set(value, _data.ShowSidebar, v => _data.ShowSidebar = v); }
    public bool TimestampsEnabled { get => _data.TimestampsEnabled; set => Set(value, _data.TimestampsEnabled, v => _data.TimestampsEnabled = v); }
    public string TimestampServer { get => _data.TimestampServer; set => Set(value, _data.TimestampServer, v => _data.TimestampServer = v); }
    public bool CheckForUpdates { get => _data.CheckForUpdates; set => Set(value, _data.CheckForUpdates, v => _data.CheckForUpdates = v); }
    public bool WelcomeSeen { get => _data.WelcomeSeen; set => Set(value, _data.WelcomeSeen, v => _data.WelcomeSeen = v); }
    public bool CountInstallation { get => _data.CountInstallation; set => Set(value, _data.CountInstallation, v => _data.CountInstallation = v); }
    public bool MatchCase { get => _data.MatchCase; set => Set(value, _data.MatchCase, v => _data.MatchCase = v); }
    public double SidebarWidth { get => _data.SidebarWidth; set => Set(value, _data.SidebarWidth, v => _data.SidebarWidth = v); }

    /// <summary>
    /// The tool styles by tool name. Changed in place by its callers, who then call
    /// <see cref="Changed"/> with <c>nameof(Preferences.Data.ToolStyles)</c>.
    /// </summary>
    public IDictionary<string, ToolStyle> ToolStyles => _data.ToolStyles;

    /// <summary>Saves, then tells the listeners that <paramref name="propertyName"/> changed.</summary>
    public void Changed(string propertyName)
    {
        Save();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void Set<T>(T value, T was, Action<T> store, [System.Runtime.CompilerServices.CallerMemberName] string name = "")
    {
        // Setting the value it already has writes nothing and announces nothing.
        if (EqualityComparer<T>.Default.Equals(value, was)) return;
        store(value);
        Changed(name);
    }

    /// <summary>Whether the file is there: a first start or a change wrote it.</summary>
    internal bool Saved => File.Exists(_path);

    internal void Save()
    {
        try
        {
            // Settings sync may set values from its own thread while the interface changes others,
            // and two writes must not share the temporary file.
            lock (_data) AppInfo.WritePrivateFile(_path, JsonSerializer.SerializeToUtf8Bytes(_data, Json));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A settings folder that cannot be written keeps the change for this run only.
            Log.Write(error);
        }
    }
}
