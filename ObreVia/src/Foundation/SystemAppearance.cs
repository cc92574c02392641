using Tmds.DBus.Protocol;

using ObreVia.Platform;

namespace ObreVia.Foundation;

/// <summary>
/// Whether the desktop prefers a dark appearance, from the portal's <c>color-scheme</c> setting,
/// followed while the app runs. Without a portal it stays light.
/// </summary>
public static class SystemAppearance
{
    private const string Namespace = "org.freedesktop.appearance";
    private const string Key = "color-scheme";

    /// <summary>Color-scheme 1 is "prefer dark"; 0 (no preference) and 2 ("prefer light") are light.</summary>
    public static bool IsDark { get; private set; }

    /// <summary>Raised on the UI thread when <see cref="IsDark"/> changes.</summary>
    public static event Action? Changed;

    /// <summary>Reads the setting and starts following it. Without a bus or portal nothing changes.</summary>
    public static async Task StartAsync()
    {
        try
        {
            if (!await Desktop.HasPortalAsync()) return;
            await Bus.Session.WatchSignalAsync<(string, string, VariantValue)>(
                Portal.Service, Portal.ObjectPath, "org.freedesktop.portal.Settings", "SettingChanged",
                (m, _) =>
                {
                    var r = m.GetBodyReader();
                    return (r.ReadString(), r.ReadString(), r.ReadVariantValue());
                },
                (error, change) =>
                {
                    if (error is null && change.Item1 == Namespace && change.Item2 == Key)
                        Avalonia.Threading.Dispatcher.UIThread.Post(() => Set(Bus.AsInt64(change.Item3) == 1));
                },
                null, false, ObserverFlags.None);
            Set(await Portal.ColorSchemeAsync() == 1);
        }
        catch (Exception error)
        {
            Log.Write(error);
        }
    }

    private static void Set(bool dark)
    {
        if (dark == IsDark) return;
        IsDark = dark;
        Changed?.Invoke();
    }
}
