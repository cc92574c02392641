using System.Text.Json;

using ObreVia.Foundation;

namespace ObreVia.Home;

/// <summary>
/// What this installation of the app has done, kept in <c>installation.json</c> in the settings
/// folder: its random number (made on first use), whether its review was sent and whether it was
/// counted.
/// </summary>
public sealed class Installation
{
    /// <summary>The stored values, as they are written to the file.</summary>
    private sealed class Data
    {
        public string? Id { get; set; }
        public bool ReviewSent { get; set; }
        public bool Counted { get; set; }
    }

    private static Installation? s_shared;

    /// <summary>This user's installation, read on first use.</summary>
    public static Installation Shared => s_shared ??= Load(Path.Combine(AppInfo.SettingsFolder, "installation.json"));

    private readonly string _path;
    private readonly Data _data;

    private Installation(string path, Data data)
    {
        _path = path;
        _data = data;
    }

    /// <summary>Reads the record at <paramref name="path"/>; a missing or unreadable one starts
    /// afresh, and a new number is written at once so that it stays the same.</summary>
    internal static Installation Load(string path)
    {
        Data? data = null;
        try
        {
            if (File.Exists(path)) data = JsonSerializer.Deserialize<Data>(File.ReadAllBytes(path));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Write(error);
        }
        var installation = new Installation(path, data ?? new Data());
        if (string.IsNullOrEmpty(installation._data.Id) || !Guid.TryParse(installation._data.Id, out _))
        {
            installation._data.Id = Guid.NewGuid().ToString("D");
            installation.Save();
        }
        return installation;
    }

    /// <summary>The random number of this installation, e.g. "3f2c…-…".</summary>
    public string Id => _data.Id!;

    /// <summary>Whether the review service has this installation's review.</summary>
    public bool ReviewSent => _data.ReviewSent;

    /// <summary>Whether the installation count has this installation.</summary>
    public bool Counted => _data.Counted;

    public void MarkReviewSent()
    {
        _data.ReviewSent = true;
        Save();
    }

    public void MarkCounted()
    {
        _data.Counted = true;
        Save();
    }

    private void Save()
    {
        try
        {
            // The count is marked from a background task, so two writes must not share the temporary file.
            lock (_data) AppInfo.WritePrivateFile(_path, JsonSerializer.SerializeToUtf8Bytes(_data));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log.Write(error);
        }
    }
}
