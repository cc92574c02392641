/*
 * Connects the shared preferences and the per-tool markup styles to a settings sync engine. Start
 * creates the engine once per process, then Settings describes every synced key with a getter and
 * a setter. Hex and Color convert tool colours to and from the "#RRGGBB" or "#RRGGBBAA" text used
 * in the synced JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

using BelsaRel.SettingsSync;
using ObreVia.Engine;
using ObreVia.MarkupTools;
using ObreVia.Sign;

using Avalonia.Threading;

namespace ObreVia.Foundation;

/// <summary>Settings Sync is an envelope boundary, so this binding belongs to the app rather than the engine.</summary>
internal static class AppSettingsSync
{
    public const string AppId = "pdf";

    public static SettingsSyncEngine? Engine { get; private set; }

    public static void Start()
    {
        // A non-empty OBREVIA_NO_SETTINGS turns sync off. Engine stays set after Stop, so Start
        // does its work at most once per process.
        if (Engine is not null || Environment.GetEnvironmentVariable("OBREVIA_NO_SETTINGS") is { Length: > 0 }) return;
        // The version is cut at the first space, so "1.2.3 (45)" from AppInfo.Version becomes
        // "1.2.3". Posting callbacks through the dispatcher runs the setters on the UI thread.
        Engine = new SettingsSyncEngine(AppId, AppInfo.Version.Split(' ')[0],
            AppInfo.SettingsFolder, Settings(Preferences.Shared), post: a => Dispatcher.UIThread.Post(a));
        Engine.Attach(Preferences.Shared);
        Engine.Start();
    }

    public static void Stop() => Engine?.Dispose();

    public static IReadOnlyList<SyncSetting> Settings(Preferences p)
    {
        // The timestamp-server setter throws ArgumentException for any URL not listed in
        // Timestamps.Servers, leaving the current server in place. The language is registered with
        // SyncScope.System and a "system" default.
        List<SyncSetting> settings =
        [
            SyncSetting.Choice("appearance", "Appearance", () => p.Appearance, v =>
            {
                p.Appearance = v;
                AppTheme.Apply(); // The store does not publish: apply now, or the old theme stays on screen.
            },
                ("system", Appearance.System), ("light", Appearance.Light), ("dark", Appearance.Dark)),
            SyncSetting.Bool("start_window.show", "ShowStartWindow", () => p.ShowStartWindow, v => p.ShowStartWindow = v),
            SyncSetting.Choice("viewing.open_zoom", "OpenZoom", () => p.OpenZoom, v => p.OpenZoom = v,
                ("fit_width", OpenZoom.FitWidth), ("fit_page", OpenZoom.FitPage), ("actual_size", OpenZoom.ActualSize)),
            SyncSetting.Bool("viewing.show_sidebar", "ShowSidebar", () => p.ShowSidebar, v => p.ShowSidebar = v),
            SyncSetting.Bool("signing.timestamps", "TimestampsEnabled", () => p.TimestampsEnabled, v => p.TimestampsEnabled = v),
            SyncSetting.String("signing.timestamp_server", "TimestampServer", () => Timestamps.ServerUrl,
                v => { if (!Timestamps.Servers.Any(s => s.Url == v)) throw new ArgumentException(null, nameof(v)); Timestamps.ServerUrl = v; }),
            SyncSetting.Bool("updates.check_automatically", "CheckForUpdates", () => p.CheckForUpdates, v => p.CheckForUpdates = v),
            // The language is machine-local.
            SyncSetting.String("general.language", "Language", () => p.Language, value => p.Language = value, defaultValue: "system", scope: SyncScope.System),
        ];

        (Tool Tool, string Name, bool LineWidth, bool FontSize)[] tools =
        [
            (Tool.Highlight, "highlight", false, false),
            (Tool.Underline, "underline", false, false),
            (Tool.Strikeout, "strikeout", false, false),
            (Tool.Note, "note", false, false),
            (Tool.Pen, "pen", true, false),
            (Tool.Rectangle, "rectangle", true, false),
            (Tool.Oval, "oval", true, false),
            (Tool.Line, "line", true, false),
            (Tool.Arrow, "arrow", true, false),
            (Tool.Text, "text", false, true),
        ];
        // Each tool gets its own JSON key, such as "markup.styles.pen". Only stroke tools carry
        // line_width, and only the text tool carries font_size.
        foreach (var item in tools)
            settings.Add(SyncSetting.Json($"markup.styles.{item.Name}", "ToolStyles",
                () =>
                {
                    ToolStyle style = ToolStyles.Style(item.Tool);
                    var json = new JsonObject { ["color"] = Hex(style.Color) };
                    if (item.LineWidth) json["line_width"] = style.LineWidth;
                    if (item.FontSize) json["font_size"] = style.FontSize;
                    return json;
                },
                node =>
                {
                    // A node that is not an object is rejected with false. An object is accepted
                    // even when some or all of its fields are missing or out of range; those
                    // fields keep their current values.
                    if (node is not JsonObject o) return false;
                    ToolStyle style = ToolStyles.Style(item.Tool);
                    // A colour string that does not parse makes Color throw FormatException.
                    if (o["color"] is JsonValue { } c && c.TryGetValue(out string? hex)) style = style with { Color = Color(hex) };
                    // Only widths 1, 2 and 4 are taken, and only listed font sizes on the next
                    // line, so a synced 3 leaves the width unchanged.
                    if (item.LineWidth && Number(o["line_width"]) is { } width && width is 1 or 2 or 4) style = style with { LineWidth = width };
                    if (item.FontSize && Number(o["font_size"]) is { } size && size is 9 or 10 or 11 or 12 or 14 or 16 or 18 or 24 or 32 or 48) style = style with { FontSize = size };
                    // The store is written only when a field actually changed.
                    if (style != ToolStyles.Style(item.Tool)) ToolStyles.Update(item.Tool, _ => style);
                    return true;
                }));

        return settings;
    }

    /// <summary>
    /// Reads a JSON number as a double, falling back to an int, and yields null for anything else.
    /// </summary>
    private static double? Number(JsonNode? node) => node is JsonValue { } value
        ? value.TryGetValue(out double number) ? number : value.TryGetValue(out int integer) ? integer : null
        : null;
    internal static string Hex(Rgba c)
    {
        // Channels are clamped to 0..1 and rounded. For example, 0.5 gives 127.5, which Math.Round
        // rounds to 128, written "80".
        static int B(double value) => (int)Math.Round(Math.Clamp(value, 0, 1) * 255);
        string s = $"#{B(c.Red):X2}{B(c.Green):X2}{B(c.Blue):X2}";
        // An alpha of 0.999 or more is treated as opaque and left out of the string.
        return c.Alpha >= 0.999 ? s : s + $"{B(c.Alpha):X2}";
    }
    internal static Rgba Color(string hex)
    {
        string s = hex.TrimStart('#');
        if ((s.Length != 6 && s.Length != 8) || !uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
            throw new FormatException(hex);
        // Six digits get an opaque alpha appended, so "11AA22" is read as 0x11AA22FF.
        if (s.Length == 6) v = (v << 8) | 0xFF;
        Rgba color = new(((v >> 24) & 255) / 255d, ((v >> 16) & 255) / 255d, ((v >> 8) & 255) / 255d, (v & 255) / 255d);
        // The opaque form is compared with each palette entry. On a match, the palette colour
        // itself is returned, carrying the parsed alpha, so a colour that round-trips through hex
        // equals its palette entry again.
        foreach (Rgba named in Palette.All)
        {
            if (Hex(named) == Hex(color with { Alpha = 1 })) return named with { Alpha = color.Alpha };
        }
        return color;
    }
}
