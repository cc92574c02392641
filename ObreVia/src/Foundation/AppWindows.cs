using Avalonia.Threading;

using ObreVia.Document;
using ObreVia.Home;

namespace ObreVia.Foundation;

/// <summary>
/// The application's top-level windows: which one was used last, which are documents, and when
/// the last one has gone. Every window the app shows on its own (documents, start page, help,
/// settings…) is handed to <see cref="Track"/>.
/// </summary>
public static class AppWindows
{
    /// <summary>Tracked windows in the order they were last activated, the latest last.</summary>
    private static readonly List<Window> s_byUse = [];

    /// <summary>Tracked document windows in the order they opened.</summary>
    private static readonly List<DocumentWindow> s_documents = [];

    /// <summary>Set while <see cref="CloseAll"/> closes everything, so the start page does not come back.</summary>
    private static bool s_quitting;

    /// <summary>
    /// For checks (<c>--offscreen</c>): tracked windows are moved off the screen, where they
    /// still render and can be saved as pictures.
    /// </summary>
    public static bool Offscreen { get; set; }

    /// <summary>The tracked window used last, or null when none is open.</summary>
    public static Window? Latest => s_byUse.Count > 0 ? s_byUse[^1] : null;

    /// <summary>The open document windows, oldest first.</summary>
    public static IReadOnlyList<DocumentWindow> Documents => s_documents;

    public static bool HasDocuments => s_documents.Count > 0;

    /// <summary>Raised once no tracked window is left open.</summary>
    public static event Action? LastWindowClosed;

    /// <summary>Follows a window from now until it closes. Tracking the same window again does nothing.</summary>
    public static void Track(Window window)
    {
        if (s_byUse.Contains(window)) return;
        s_byUse.Add(window);
        if (window is DocumentWindow document) s_documents.Add(document);
        if (Offscreen)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Position = new PixelPoint(-20000, -20000);
        }
        window.Activated += Used;
        window.Closed += Gone;
    }

    /// <summary>Brings a window forward: restored when minimized, shown when hidden, then focused.</summary>
    public static void Activate(Window window)
    {
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        if (!window.IsVisible) window.Show();
        window.Activate();
    }

    /// <summary>
    /// Closes the document windows; each asks about unsaved changes and may stay. When
    /// <paramref name="quitting"/> and no document is left, the other windows close as well, so the
    /// app ends.
    /// </summary>
    public static void CloseAll(bool quitting)
    {
        s_quitting = quitting;
        try
        {
            foreach (DocumentWindow document in s_documents.ToList()) document.Close();
            if (quitting && !HasDocuments)
                foreach (Window window in s_byUse.ToList()) window.Close();
        }
        finally
        {
            s_quitting = false;
        }
    }

    private static void Used(object? sender, EventArgs e)
    {
        if (sender is not Window window || !s_byUse.Remove(window)) return;
        s_byUse.Add(window);
    }

    private static void Gone(object? sender, EventArgs e)
    {
        if (sender is not Window window) return;
        window.Activated -= Used;
        window.Closed -= Gone;
        s_byUse.Remove(window);
        if (window is DocumentWindow document && s_documents.Remove(document) && !HasDocuments
            && !s_quitting && Preferences.Shared.ShowStartWindow)
        {
            // The start page takes the place of the last document, unless the settings say no.
            StartWindow.ShowSingle();
            return;
        }
        if (s_byUse.Count == 0)
        {
            // Checked again once the current work is done: a window opened straight after this one
            // closed (a document replacing the start page) keeps the app running.
            Dispatcher.UIThread.Post(() =>
            {
                if (s_byUse.Count == 0) LastWindowClosed?.Invoke();
            });
        }
    }
}
