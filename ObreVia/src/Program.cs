using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace ObreVia;

/// <summary>
/// The entry point. An ordinary run hands its files to a copy that is already running.
/// Offscreen, snapshot and separate runs always open a copy of their own.
/// </summary>
internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Native library lookup has to be settled before Avalonia or SkiaSharp load anything.
        Platform.NixOS.EnsureLibraryPath(args);

        // HarfBuzz is loaded here too, ahead of anything that shapes text, for the same reason as
        // the library path.
        Platform.HarfBuzz.LoadOwnCopy();

        var files = App.FilesIn(args);
        bool quit = args.Contains("--quit", StringComparer.OrdinalIgnoreCase);
        bool separate = args.Contains("--offscreen", StringComparer.OrdinalIgnoreCase)
            || args.Contains("--snapshot", StringComparer.OrdinalIgnoreCase)
            || args.Contains("--separate", StringComparer.OrdinalIgnoreCase);

        try
        {
            Platform.Bus.ConnectAsync().GetAwaiter().GetResult();
            if (!separate)
            {
                // A null claim means another copy already holds the name, so this run only
                // forwards its request and leaves.
                if (Platform.SingleInstance.TryClaimAsync(
                        arguments =>
                        {
                            // Handed to the running application, if it is up yet.
                            App.Current?.Received(arguments);
                        }).GetAwaiter().GetResult()
                    is null)
                {
                    // The request sent is a quit, or the files, or a bare show when there are no
                    // files, so the running copy still comes forward.
                    Platform.SingleInstance.SendAsync(
                            quit ? ["--quit"] : files.Length > 0 ? files : ["--show"])
                        .GetAwaiter().GetResult();

                    // A request that asks another copy to quit. This process stays up until the
                    // other one has gone, so the caller does not race a copy still shutting down.
                    if (quit)
                    {
                        // The wait is capped at two minutes, so a copy that never goes away cannot
                        // hold this process up for ever.
                        WaitForRunningCopy(TimeSpan.FromMinutes(2));
                    }

                    // The request has been delivered, and this process is here only to ask.
                    // It must not go on to open a window it has nothing to show in.
                    return 0;
                }
            }
        }
        catch (Exception e)
        {
            // Without the bus this run simply becomes a copy of its own.
            var trace = Environment.GetEnvironmentVariable("BELSAREL_TRACE");
            if (!string.IsNullOrEmpty(trace))
            {
                Console.Error.WriteLine(e.Message);
            }
        }

        // Asking another copy to quit is what was asked, and this process carries nothing over.
        if (quit)
        {
            return 0;
        }

        // The arguments are kept for the application, which reads them once it has started.
        App.Arguments = args;

        // The session ends only when the application says so, never because a window closed.
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
    }

    /// <summary>
    /// Polls every 200 ms until the other copy has gone or the time runs out. Either way the caller
    /// goes on to return.
    /// </summary>
    private static void WaitForRunningCopy(TimeSpan longest)
    {
        var deadline = DateTime.UtcNow + longest;
        while (DateTime.UtcNow < deadline)
        {
            if (!Platform.SingleInstance.IsRunningAsync().GetAwaiter().GetResult())
            {
                return;
            }
            Thread.Sleep(200);
        }
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder
            .Configure<App>()
            .UsePlatformDetect();

        // Ideographic text falls back to the families preferred for the pending language.
        var options = new FontManagerOptions();
        // The fallbacks are fixed at start-up, so a change of language takes effect only on the
        // next run.
        options.FontFallbacks = Home.FontFallbacks.Cjk(Foundation.AppLanguage.Pending().Name)
            .Select(family => new FontFallback
            {
                FontFamily = new FontFamily(family),
                UnicodeRange = UnicodeRange.Parse("U+1100-11FF, U+2E80-9FFF, U+A960-A97F, " +
                    "U+AC00-D7AF, U+F900-FAFF, U+FE30-FE4F, U+FF00-FFEF, U+20000-2FA1F"),
            }).ToList();

        // WmClass sets the X11 window class, so the window manager can group this window with its
        // desktop entry.
        return builder
            .With(options)
            .With(new X11PlatformOptions { WmClass = "com.belsarel.ObreVia" })
            .LogToTrace();
    }
}
