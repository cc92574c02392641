using Tmds.DBus.Protocol;

namespace ObreVia.Platform;

/// <summary>Describes the desktop this is running on, so callers choose a Wayland or X11 path without conditional logic.</summary>
public static class Desktop
{
    /// <summary>
    /// Whether the session is KDE.
    /// </summary>
    public static bool IsKde { get; } =
        (Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP") ?? "")
        .Split(':').Contains("KDE", StringComparer.OrdinalIgnoreCase)
        || Environment.GetEnvironmentVariable("KDE_FULL_SESSION") == "true";

    /// <summary>
    /// Whether the session is Wayland rather than X11.
    /// </summary>
    /// <remarks>
    /// Launchers that sit outside a real session can strip XDG_SESSION_TYPE while leaving
    /// WAYLAND_DISPLAY in place, so either one decides it.
    /// </remarks>
    public static bool IsWayland { get; } =
        string.Equals(Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"), "wayland", StringComparison.OrdinalIgnoreCase)
        || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));

    /// <summary>
    /// Whether the session is X11: not Wayland, and with a display to connect to.
    /// </summary>
    public static bool IsX11 =>
        !IsWayland && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));

    /// <summary>
    /// Checked once and cached, so a portal started later is not noticed. A bus error caches false.
    /// </summary>
    private static readonly Lazy<Task<bool>> s_portal =
        new(() => Bus.HasOwnerAsync("org.freedesktop.portal.Desktop"));

    /// <summary>
    /// Whether xdg-desktop-portal is running.
    /// </summary>
    public static Task<bool> HasPortalAsync() => s_portal.Value;

    /// <summary>
    /// Finds a program on PATH, or null.
    /// </summary>
    public static string? FindProgram(string name)
    {
        // Entries are tried in PATH order, so the first match wins. File.Exists does not check the
        // execute bit.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(dir, name);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        return null;
    }
}
