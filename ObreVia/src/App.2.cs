using System.Diagnostics;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

using ObreVia.Create;
using ObreVia.Document;
using ObreVia.Foundation;
using ObreVia.Home;
using ObreVia.Platform;
using ObreVia.Sign;

namespace ObreVia;

public class App : Avalonia.Application
{
    // The application's arguments, set before the app starts and read when the
    // framework has finished initialising.
    internal static string[] Arguments { get; set; } = [];

    // The options used by the checks. A launch with any of them skips the quiet
    // update check and the install count.
    private static readonly string[] CheckOptions =
        ["--show", "--snapshot", "--offscreen", "--sample", "--demo-markup", "--language"];

    private static readonly string[] ValueOptions = ["--show", "--snapshot", "--language"];

    // Arguments restarted with once the application exits, if a restart was asked for.
    private static string[]? restartWith;

    /// <summary>The running application, as a concrete type.</summary>
    public static new App? Current => Avalonia.Application.Current as App;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Closing windows never ends the process by itself. Shutdown happens only through the
            // LastWindowClosed handler below or an explicit call, so the welcome or a dialog can
            // close without quitting while documents stay open.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            desktop.Exit += (_, _) => OnExit();
            Start(Arguments);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void Start(string[] args)
    {
        // Language and offscreen mode are set before any window is created, so every window opened
        // below picks them up.
        AppLanguage.Apply(Option(args, "--language"));
        AppWindows.Offscreen = args.Contains("--offscreen", StringComparer.OrdinalIgnoreCase);

        AppTheme.Apply();
        // The XDG portal is the freedesktop-standard way to ask the desktop for
        // its settings. It is asynchronous, so the system accent colour is
        // applied once the answer arrives rather than holding up the window
        // opening.
        _ = ApplyAccentColorAsync();
        SystemAppearance.StartAsync();
        AppIcons.Start();

        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Log.Write(e.Exception);
            // Marking the exception handled keeps the process running. The dialog is posted rather
            // than shown inline, so it opens after the failing dispatcher work has unwound.
            e.Handled = true;
            Dispatcher.UIThread.Post(() => MessageDialog.Show(AppWindows.Latest,
                ObreVia.Resources.Strings.Error_OperationFailed, e.Exception.Message,
                MessageBoxImage.Warning));
        };

        // This pairs with OnExplicitShutdown above. Without this handler the process would keep
        // running with no windows.
        AppWindows.LastWindowClosed += Shutdown;

        // Updates are checked in the background while the setting allows it;
        // once an update is applied the application restarts into it. The check
        // is quiet unless a check option was given.
        Updater.Start(new UpdaterOptions(
            "pdf-linux",
            "obrevia",
            () => Preferences.Shared.CheckForUpdates,
            () => false,
            Restart),
            !args.Any(arg =>
                CheckOptions.Contains(arg, StringComparer.OrdinalIgnoreCase)));

        // Anything the command line names opens first.
        string[] files = FilesIn(args);
        if (files.Length > 0)
        {
            DocumentOpener.Open(files);
        }

        // The sample document, optionally with demonstration markup on it.
        if (args.Contains("--sample", StringComparer.OrdinalIgnoreCase))
        {
            var sample = SampleDocument.Open();
            if (args.Contains("--demo-markup", StringComparer.OrdinalIgnoreCase))
            {
                SampleDocument.AddDemoMarkup(sample.Editor);
            }
        }

        // With no document open, the start page is shown. The welcome is shown
        // once, on top, unless the windows are offscreen or a check shows a
        // window of its own.
        if (!AppWindows.HasDocuments)
        {
            StartWindow.ShowSingle();
        }
        // The welcome is suppressed when a check asks for a window, so that window is not covered.
        // Being posted at ApplicationIdle, it opens after the start page or documents.
        if (!Preferences.Shared.WelcomeSeen && !AppWindows.Offscreen && Option(args, "--show") is null)
        {
            Dispatcher.UIThread.Post(WelcomeWindow.ShowSingle,
                DispatcherPriority.ApplicationIdle);
        }

        // The window a check asks for, once the application is idle.
        string? window = Option(args, "--show");
        if (window is not null)
        {
            Dispatcher.UIThread.Post(() => ShowForChecks(window),
                DispatcherPriority.ApplicationIdle);
        }

        // For the desktop-integration checks: what every window looks like once
        // everything has had a chance to draw.
        string? folder = Option(args, "--snapshot");
        if (folder is not null)
        {
            // The six-second delay gives windows time to lay out, draw and receive the accent
            // colour before they are captured.
            DispatcherTimer.RunOnce(() => Snapshot(folder), TimeSpan.FromSeconds(6));
        }

        // The install count is left to ordinary launches, not the checks.
        if (!args.Any(arg => CheckOptions.Contains(arg, StringComparer.OrdinalIgnoreCase)))
        {
            AppInstallCount.Start();
        }
    }

    /// <summary>
    /// The file arguments of a command line. A <c>file://</c> address is turned
    /// back into the path it names, since some launchers hand over addresses
    /// rather than paths. Options, and the values that follow the options that
    /// take one, are not files.
    /// </summary>
    internal static string[] FilesIn(string[] args)
    {
        // An argument right after a value-taking option is its value, not a file. For example,
        // "--language de a.pdf" yields only a.pdf. The i == 0 test keeps args[i - 1] in range.
        // Relative paths resolve against the current directory.
        return args
            .Where((arg, i) => !arg.StartsWith("--", StringComparison.Ordinal)
                               && (i == 0 || !ValueOptions.Contains(args[i - 1],
                                   StringComparer.OrdinalIgnoreCase)))
            .Select(arg => arg.StartsWith("file://", StringComparison.OrdinalIgnoreCase)
                           && Uri.TryCreate(arg, UriKind.Absolute, out var uri)
                ? uri.LocalPath
                : arg)
            .Select(Path.GetFullPath)
            .ToArray();
    }

    private static string? Option(string[] args, string name)
    {
        int i = Array.FindIndex(args, arg => string.Equals(arg, name, StringComparison.OrdinalIgnoreCase));
        // Only the first occurrence counts. A name given as the last argument has no value and
        // gives null, the same as an absent option.
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    /// <summary>Opens or raises what the check asks for on the running instance.</summary>
    private static void ShowForChecks(string window)
    {
        // Names match without regard to case. An unknown name does nothing.
        switch (window.ToLowerInvariant())
        {
            case "signature-pad":
                SignaturePadWindow.Ask(AppWindows.Latest, Signature.Kind.Signature);
                break;
            case "certificate-sign":
                if (AppWindows.Latest is { } certSigner)
                {
                    CertificateSignWindow.Ask(certSigner);
                }
                break;
            case "certificate-create":
                if (AppWindows.Latest is { } certMaker)
                {
                    CreateCertificateWindow.Ask(certMaker);
                }
                break;
            case "signatures":
                (AppWindows.Latest as DocumentWindow)?.SignForChecks();
                break;
            case "edit-text":
                (AppWindows.Latest as DocumentWindow)?.EditTextForChecks("sample");
                break;
            case "scan":
                SampleDocument.OpenScan();
                break;
            case "about":
                AboutWindow.ShowSingle(AppWindows.Latest);
                break;
            case "welcome":
                WelcomeWindow.ShowSingle();
                break;
            case "help":
                HelpWindow.ShowSingle();
                break;
            case "settings":
                SettingsWindow.ShowSingle();
                break;
            case "settings-signatures":
                SettingsWindow.ShowSingle(SettingsWindow.Section.Signatures);
                break;
            case "start":
                StartWindow.ShowSingle();
                break;
            case "review":
                ReviewWindow.ShowSingle(AppWindows.Latest);
                break;
            case "print":
                (AppWindows.Latest as DocumentWindow)?.PrintForChecks();
                break;
            case "save-as":
                if (AppWindows.Latest is DocumentWindow saveAs) saveAs.SaveAs();
                break;
        }
    }

    /// <summary>
    /// Renders every visible window to a .png in <paramref name="folder"/>, from
    /// inside this process, so no screenshot permission from the desktop is
    /// needed.
    /// </summary>
    private static void Snapshot(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            int number = 0;
            if (Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            {
                return;
            }
            foreach (var window in desktop.Windows)
            {
                // Hidden or zero-width windows are skipped, since a zero-pixel bitmap cannot be
                // rendered.
                if (!window.IsVisible || window.Bounds.Width < 1)
                {
                    continue;
                }
                // Pixel size and DPI both follow the window's scaling. An 800×600 window at 1.5
                // gives a 1200×900 image at 144 DPI.
                double scale = window.RenderScaling;
                using var bitmap = new Avalonia.Media.Imaging.RenderTargetBitmap(
                    new PixelSize((int)(window.Bounds.Width * scale),
                        (int)(window.Bounds.Height * scale)),
                    new Vector(96 * scale, 96 * scale));
                bitmap.Render(window);
                // Characters not allowed in file names become '_'. The running number in front
                // keeps windows with the same title from overwriting each other.
                string name = string.Concat((window.Title ?? "window")
                    .Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '/' ? '_' : c));
                bitmap.Save(Path.Combine(folder, $"{number++}-{name}.png"));
            }
        }
        catch (Exception exception)
        {
            Log.Write(exception);
        }
    }

    /// <summary>Applies the accent colour the desktop has chosen.</summary>
    private async Task ApplyAccentColorAsync()
    {
        try
        {
            var value = await Portal.ReadSettingAsync("org.freedesktop.appearance", "accent-color");
            if (value is not { } accent)
            {
                return;
            }
            // The variant holds three channels, each a double from 0 to 1.
            double red = Bus.AsDouble(accent.GetItem(0));
            double green = Bus.AsDouble(accent.GetItem(1));
            double blue = Bus.AsDouble(accent.GetItem(2));

            // Any channel outside 0 to 1, or NaN, leaves the theme accent unchanged instead of
            // producing a wrapped byte.
            if (!(red is >= 0 and <= 1 && green is >= 0 and <= 1 && blue is >= 0 and <= 1))
            {
                return;
            }

            // The cast truncates. For example, 0.5 gives 127, not 128.
            var color = Avalonia.Media.Color.FromRgb(
                (byte)(red * 255), (byte)(green * 255), (byte)(blue * 255));
            // Styles read SystemAccentColor as a DynamicResource, so open windows recolour as soon
            // as this is set.
            Resources["SystemAccentColor"] = color;
            AppTheme.AccentColor = color;
        }
        catch
        {
            // No portal, or no accent: the theme's own accent stays.
        }
    }

    private void Shutdown()
        => (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();

    private void OnExit()
    {
        if (restartWith is not { } arguments)
        {
            return;
        }

        // The field is cleared before the new process starts, so a second Exit cannot launch it
        // twice.
        restartWith = null;
        // The session bus connection is closed before the new instance starts.
        try
        {
            // Failing to close the bus must not stop the relaunch, so any error here is ignored.
            Bus.Session.Dispose();
        }
        catch
        {
        }
        // The new instance is started directly, with the documents that were open.
        try
        {
            var start = new ProcessStartInfo(AppInfo.ExecutablePath)
            {
                UseShellExecute = false,
            };
            foreach (string argument in arguments)
            {
                start.ArgumentList.Add(argument);
            }
            // With UseShellExecute off, each argument is passed as is, with no shell quoting. File
            // paths containing spaces therefore arrive intact.
            Process.Start(start);
        }
        catch (Exception exception)
        {
            Log.Write(exception);
        }
    }

    /// <summary>
    /// Relaunches onto the code the update put down, carrying on with the
    /// documents that are open now. If any document stays open after being
    /// asked to close, the restart does not happen.
    /// </summary>
    public static void Restart()
    {
        // A copy is taken because closing documents changes AppWindows.Documents while it is being
        // looped over.
        var documents = AppWindows.Documents.ToList();
        // Documents without a file path, such as unsaved new ones, are dropped and will not reopen
        // after the restart.
        string[] loaded = documents.Select(document => document.FilePath).OfType<string>().ToArray();

        foreach (var document in documents)
        {
            document.Close();
        }
        // A document can stay open after Close, for example when the user keeps unsaved work. In
        // that case nothing is recorded and the application keeps running.
        if (AppWindows.HasDocuments)
        {
            return;
        }
        restartWith = loaded;
        Current?.Shutdown();
    }

    /// <summary>
    /// A second launch handed its command line over: open what it named in
    /// this instance. With no file, raise what is open, or show the start page.
    /// </summary>
    public void Received(string[] lines)
    {
        // This match is exact and case-sensitive, unlike the options Start reads. After CloseAll,
        // any document still open cancels the quit.
        if (lines.Contains("--quit"))
        {
            AppWindows.CloseAll(true);
            if (!AppWindows.HasDocuments)
            {
                Shutdown();
            }
            return;
        }

        // Empty lines are skipped. File names are passed as received, not turned into full paths
        // as FilesIn does.
        if (lines.Where(line => !line.StartsWith("--", StringComparison.Ordinal)
                                && line.Length > 0).ToArray() is { Length: > 0 } files)
        {
            DocumentOpener.Open(files);
            // The start page is closed only when a file was named. Otherwise it may remain as the
            // only window.
            StartWindow.CloseIfShown();
            return;
        }

        if (AppWindows.Latest is { } latest)
        {
            AppWindows.Activate(latest);
        }
        else
        {
            StartWindow.ShowSingle();
        }
    }
}
