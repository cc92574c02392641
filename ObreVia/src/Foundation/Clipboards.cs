using Avalonia.Input.Platform;

namespace ObreVia.Foundation;

/// <summary>The clipboard of the window a control is in, with text read and written in one call.</summary>
public static class Clipboards
{
    /// <summary>The clipboard of <paramref name="visual"/>'s window, or null when it is in none.</summary>
    public static IClipboard? Of(Visual visual) => TopLevel.GetTopLevel(visual)?.Clipboard;

    /// <summary>Puts <paramref name="text"/> on the clipboard; the write finishes in the background.</summary>
    public static void SetText(Visual visual, string text)
    {
        if (Of(visual) is { } clipboard) _ = clipboard.SetTextAsync(text);
    }

    /// <summary>The text on the clipboard, or null when it holds none.</summary>
    public static string? GetText(Visual visual) =>
        Of(visual) is { } clipboard ? Modal.Wait(clipboard.TryGetTextAsync()) : null;
}
