using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ObreVia.Compare;
using ObreVia.Create;
using ObreVia.Document;
using ObreVia.Foundation;
using ObreVia.Home;
using ObreVia.Platform;
using ObreVia.Sign;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

namespace ObreVia;

/// <summary>The application: start-up, check modes, relaunch and second launches.</summary>
public class App : Application
{
    /// <summary>The files to reopen in the relaunched process; set by <see cref="Restart"/>, used by <see cref="OnExit"/>.</summary>
    private static string[]? s_restartWith;

    public static new App? Current => Application.Current as App;

    /// <summary>The command line, set before the framework starts.</summary>
    internal static string[] Arguments { get; set; } = [];

    /// <summary>The mode switches (never files) — a check run when any of them is there.</summary>
    private static readonly string[] CheckOptions = ["--show", "--snapshot", "--offscreen", "--sample", "--demo-markup", "--language"];

    /// <summary>The options whose value comes next as its own argument — not a file.</summary>
    private static readonly string[] ValueOptions = ["--show", "--snapshot", "--language"];

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        MenuPlacement.Install(this);
        AppAccent.Install(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Closing the last window does not end the app by itself. Shutdown runs only from
            // AppWindows.LastWindowClosed, a quit request or Restart, so the process ends when the
            // code says so.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Exit always runs OnExit, and OnExit is where a requested relaunch starts the new
            // process.
            desktop.Exit += (_, _) => OnExit();
            Start(Arguments);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>First launch, or a second one that found no running copy.</summary>
    private void Start(string[] args)
    {
        AppLanguage.Apply(Option(args, "--language")); // before any window exists
        LicenseGate.Start(); // the trial runs from the first start
        AppWindows.Offscreen = args.Contains("--offscreen", StringComparer.OrdinalIgnoreCase);
        AppTheme.Apply();
        SystemAppearance.StartAsync();
        AppIcons.Start();
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Log.Write(e.Exception);
            // Marking the exception handled keeps the dispatcher running. The dialog is posted, so
            // it opens after the handler returns.
            e.Handled = true; // show the error and keep working
            Dispatcher.UIThread.Post(() => MessageDialog.Show(AppWindows.Latest, ObreVia.Resources.Strings.Error_OperationFailed, e.Exception.Message, MessageBoxImage.Warning));
        };
        AppWindows.LastWindowClosed += Shutdown;
        // A run counts as a check run only when one of CheckOptions is a whole argument, compared
        // case-insensitively. A form such as "--language=x" does not match.
        if (!args.Any(arg => CheckOptions.Contains(arg, StringComparer.OrdinalIgnoreCase)))
        {
            AppSettingsSync.Start(); // never in a check run
        }
        Updater.Start(new UpdaterOptions("pdf-linux", "obrevia",
            () => Preferences.Shared.CheckForUpdates,
            () => false,
            Restart), automatic: !args.Any(arg => CheckOptions.Contains(arg, StringComparer.OrdinalIgnoreCase)));

        var files = FilesIn(args);
        if (files.Length > 0)
        {
            DocumentOpener.Open(files);
        }
        if (args.Contains("--sample", StringComparer.OrdinalIgnoreCase))
        {
            var sample = SampleDocument.Open(); // the bundled sample
            if (args.Contains("--demo-markup", StringComparer.OrdinalIgnoreCase))
            {
                SampleDocument.AddDemoMarkup(sample.Editor); // for screenshots
            }
        }
        // The start page appears only if neither the file arguments nor the sample produced a
        // document window.
        if (!AppWindows.HasDocuments)
        {
            StartWindow.ShowSingle();
        }
        // The welcome window waits for ApplicationIdle, so it comes after the start-up work. It is
        // skipped offscreen and when --show picks a window.
        if (!Preferences.Shared.WelcomeSeen && !AppWindows.Offscreen && Option(args, "--show") == null)
        {
            Dispatcher.UIThread.Post(WelcomeWindow.ShowSingle, DispatcherPriority.ApplicationIdle);
        }
        var window = Option(args, "--show"); // check mode: show one window
        if (window != null)
        {
            Dispatcher.UIThread.Post(() => ShowForChecks(window), DispatcherPriority.ApplicationIdle);
        }
        var snapshot = Option(args, "--snapshot"); // save every window as a PNG after a few seconds
        if (snapshot != null)
        {
            DispatcherTimer.RunOnce(() => Snapshot(snapshot), TimeSpan.FromSeconds(6));
        }
        if (!args.Any(arg => CheckOptions.Contains(arg, StringComparer.OrdinalIgnoreCase)))
        {
            AppInstallCount.Start();
        }
    }

    /// <summary>The file arguments, in order — option values left out, file:// URIs turned into local paths.</summary>
    internal static string[] FilesIn(string[] args) =>
        args.Where((arg, i) => !arg.StartsWith("--", StringComparison.Ordinal)
                               && (i == 0 || !ValueOptions.Contains(args[i - 1], StringComparer.OrdinalIgnoreCase)))
            .Select(arg => arg.StartsWith("file://", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(arg, UriKind.Absolute, out Uri? uri)
                ? uri.LocalPath
                : arg)
            .Select(Path.GetFullPath)
            .ToArray();

    internal static string? Option(string[] args, string name)
    {
        int i = Array.FindIndex(args, arg => string.Equals(arg, name, StringComparison.OrdinalIgnoreCase));
        // Only the first match counts. The result is null when the name is missing or is the last
        // argument. The next argument is taken even if it is a switch: ["--show", "--snapshot",
        // "x"] gives "--snapshot" for "--show".
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    private static void ShowForChecks(string window)
    {
        // Window names are case-insensitive. An unknown name shows nothing.
        switch (window.ToLowerInvariant())
        {
            case "start":
                StartWindow.ShowSingle();
                break;
            case "review":
                ReviewWindow.ShowSingle(AppWindows.Latest);
                break;
            case "signature-pad":
                SignaturePadWindow.Ask(AppWindows.Latest, Signature.Kind.Signature);
                break;
            case "certificate-sign":
                if (AppWindows.Latest is { } signOwner) CertificateSignWindow.Ask(signOwner);
                break;
            case "certificate-create":
                if (AppWindows.Latest is { } certOwner) CreateCertificateWindow.Ask(certOwner);
                break;
            case "print":
                if (AppWindows.Latest is DocumentWindow printDocument) printDocument.PrintForChecks();
                break;
            case "save-as":
                if (AppWindows.Latest is DocumentWindow saveDocument) saveDocument.SaveAs();
                break;
            case "signatures":
                if (AppWindows.Latest is DocumentWindow signDocument) signDocument.SignForChecks();
                break;
            case "reduce":
                if (AppWindows.Latest is DocumentWindow reduceDocument) reduceDocument.ReduceForChecks();
                break;
            case "edit-text":
                if (AppWindows.Latest is DocumentWindow editDocument) editDocument.EditTextForChecks("sample");
                break;
            case "scan":
                SampleDocument.OpenScan();
                break;
            case "compare":
                ShowCompareForChecks();
                break;
            case "about":
                AboutWindow.ShowSingle(AppWindows.Latest);
                break;
            case "welcome":
                WelcomeWindow.ShowSingle();
                break;
            case "help":
                HelpWindow.ShowSingle(null);
                break;
            case "settings":
                SettingsWindow.ShowSingle();
                break;
            default:
                // "Settings-Privacy" asks Parse for "privacy". If Parse returns null, nothing is
                // shown.
                SettingsWindow.Section? parsed = window.ToLowerInvariant().StartsWith("settings-", StringComparison.Ordinal)
                    ? SettingsWindow.Parse(window.ToLowerInvariant()["settings-".Length..])
                    : null;
                if (parsed is { } specific) SettingsWindow.ShowSingle(specific);
                break;
        }
    }

    private static void ShowCompareForChecks()
    {
        // Only documents with a file path can be compared. The first one, or null if there is
        // none, opens the window, and the second is loaded into it.
        List<DocumentWindow> sources = AppWindows.Documents.Where(document => document.FilePath != null).ToList();
        CompareWindow comparison = CompareWindow.Open(sources.FirstOrDefault());
        if (sources.Count > 1)
        {
            comparison.Load(false, sources[1].FilePath!, true);
        }
    }

    /// <summary>Save every visible window as PNG into <paramref name="folder"/>, quietly.</summary>
    private static void Snapshot(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            int n = 0;
            if (Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop) return;
            foreach (Window window in desktop.Windows)
            {
                // Hidden windows and windows under one unit wide are skipped, since they would
                // give an empty bitmap.
                if (!window.IsVisible || window.Bounds.Width < 1) continue;
                double scale = window.RenderScaling;
                using Avalonia.Media.Imaging.RenderTargetBitmap bitmap = new(new Avalonia.PixelSize((int)(window.Bounds.Width * scale), (int)(window.Bounds.Height * scale)), new Avalonia.Vector(96 * scale, 96 * scale));
                bitmap.Render(window);
                // File-name characters that are invalid, and '/', become '_'. A window with no
                // title is named "window". The counter prefix keeps repeated titles apart.
                string safe = new string((window.Title ?? "window").Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '/' ? '_' : c).ToArray());
                bitmap.Save(Path.Combine(folder, $"{n++}-{safe}.png"));
            }
        }
        catch (Exception error)
        {
            // One failure ends the whole snapshot, so the windows not yet saved are skipped.
            Log.Write(error);
        }
    }

    private void Shutdown() => (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();

    /// <summary>Clean up the running copy's resources. After a <see cref="Restart"/>, start a fresh process with the files that were open.</summary>
    private void OnExit()
    {
        AppSettingsSync.Stop();
        string[]? relaunch = s_restartWith;
        if (relaunch != null)
        {
            // Cleared before use, so a second exit cannot start a second process.
            s_restartWith = null;
            // A failure here is ignored so the relaunch still happens.
            try { Bus.Session.Dispose(); } catch { }
            try
            {
                // ArgumentList passes each path as one argument, so spaces need no quoting.
                var info = new ProcessStartInfo(AppInfo.ExecutablePath) { UseShellExecute = false };
                foreach (string argument in relaunch)
                {
                    info.ArgumentList.Add(argument);
                }
                Process.Start(info);
            }
            catch (Exception error)
            {
                Log.Write(error);
            }
        }
    }

    /// <summary>Closes every document window (each asks to save), then this copy — a new one starts instead with the same files.</summary>
    public static void Restart()
    {
        // Copied first, because closing windows can change AppWindows.Documents while the loop
        // runs.
        var documents = AppWindows.Documents.ToList();
        // Documents with no file path are not reopened.
        string[] files = documents.Select(document => document.FilePath).OfType<string>().ToArray(); // reopened by the new process
        foreach (DocumentWindow document in documents)
        {
            document.Close();
        }
        // Any window left means a close was cancelled. Then nothing restarts, and windows that
        // already closed stay closed.
        if (AppWindows.HasDocuments)
        {
            return; // somebody cancelled "save changes?"
        }
        s_restartWith = files; // OnExit() starts the new process
        Current?.Shutdown();
    }

    /// <summary>A second launch: more files, a focus request, or a request to quit.</summary>
    public void Received(string[] lines)
    {
        // Matched exactly and case-sensitively, unlike the start-up options.
        if (lines.Contains("--quit"))
        {
            AppWindows.CloseAll(true); // every document asks to save first; this copy shuts down only if none are left open
            if (!AppWindows.HasDocuments)
            {
                Shutdown();
            }
            return;
        }
        var files = lines.Where(line => !line.StartsWith("--", StringComparison.Ordinal) && line.Length > 0).ToArray();
        if (files.Length > 0)
        {
            DocumentOpener.Open(files);
            StartWindow.CloseIfShown();
        }
        else if (AppWindows.Latest is { } window)
        {
            AppWindows.Activate(window); // a focus request
        }
        else
        {
            StartWindow.ShowSingle();
        }
    }
}
