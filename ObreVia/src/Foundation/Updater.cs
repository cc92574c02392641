/*
 * Runs the application's update cycle: a background loop asks an UpdateChecker for a manifest,
 * keeps what it found and when in an UpdateRecord saved to updates.json, and announces a newer
 * build through UpdateDialog once the shell is not busy. Available re-reads the stored manifest on
 * every access, so the menu text, the settings group and the dialogs all follow the last
 * successful check. Installing downloads the package with the release public key into a cache
 * folder, runs the system package manager through an elevation command, and asks the host to
 * restart on exit status zero. Start creates the single instance kept in Shared, and work that
 * touches controls is sent to Avalonia's UI thread.
 */
using ObreVia.Home;
using ObreVia.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ObreVia.Foundation;

/// Checks for updates, downloads the new package and — with the reader's
/// approval — installs it.
public sealed partial class Updater
{
    private readonly UpdaterOptions _options;
    private readonly UpdateChecker _checker;
    private readonly UpdateRecord _record;
    /// <summary>
    /// Detection reads /etc/os-release and is given a command runner, so it is deferred until first
    /// needed, and callers reach it through Task.Run to keep that work off the UI thread.
    /// </summary>
    private readonly Lazy<InstalledPackage> _installed;
    /// <summary>
    /// Forces the first automatic check after launch even when the record shows a check within the
    /// last day; only a check that reached the server sets it.
    /// </summary>
    private bool _checkedSinceLaunch;
    private readonly string _recordPath = Path.Combine(AppInfo.SettingsFolder, "updates.json");
    /// <summary>
    /// Set while an announcement dialog is open, so Show brings that dialog forward instead of
    /// opening a second one.
    /// </summary>
    private UpdateDialog _notice;
    /// <summary>
    /// Set while an install is running; the window's Closed handler clears it only if it still
    /// points at that same window.
    /// </summary>
    private UpdateProgressWindow _progress;

    /// The running build.
    public static Version CurrentVersion { get; } =
        UpdateManifest.Normalize(typeof(Updater).Assembly.GetName().Version ?? new Version(1, 0));

    /// The key that signs the releases.
    private static readonly byte[] PublicKey = UpdateSignature.PublicKey;

    /// Where the manifest lives, overriding the pages address the component
    /// derives. Null leaves the derived address in use; OBREVIA_SERVICES sets it
    /// (see ServiceAddress).
    private static readonly Uri Origin = ServiceAddress.StandIn;

    /// What runs an installer over a package that needs root.
    private static readonly string Elevate = "pkexec";

    private static readonly bool InstallsAtOnce = false;

    /// Downloads, without a timeout of their own.
    private static readonly HttpClient Http = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    /// The running updater, or null before it has been started.
    public static Updater Shared { get; private set; }

    /// False where the environment switches checking off, and under tests.
    public static bool ChecksHere
    {
        get
        {
            // Any non-empty value other than "0", such as "1", switches checks off; unset, empty
            // or "0" leaves them on.
            var off = Environment.GetEnvironmentVariable("BELSAREL_NO_UPDATE_CHECK");
            if (!string.IsNullOrEmpty(off) && off != "0") return false;
            // Test runs are recognised by loaded assembly names: xunit and testhost match in any
            // case, Avalonia.Headless only with exact case.
            return !AppDomain.CurrentDomain.GetAssemblies().Any(assembly =>
            {
                var name = assembly.GetName().Name;
                return name is not null
                       && (name.StartsWith("xunit", StringComparison.OrdinalIgnoreCase)
                           || name.StartsWith("testhost", StringComparison.OrdinalIgnoreCase)
                           || name.StartsWith("Avalonia.Headless", StringComparison.Ordinal));
            });
        }
    }

    /// Builds the updater and starts its routine check.
    public static Updater Start(UpdaterOptions options, bool automatic = true)
    {
        // Later calls return the first instance and ignore their options and automatic flag.
        if (Shared is not null) return Shared;
        Shared = new Updater(options);
        // Run is async void and returns at its first await, so Start never waits on the network.
        if (ChecksHere && automatic) Shared.Run(CancellationToken.None);
        return Shared;
    }

    private Updater(UpdaterOptions options)
    {
        _options = options;
        // The checker gets its own client with a 30-second timeout, unlike the download client, so
        // a stalled manifest request fails instead of holding up the loop.
        _checker = new UpdateChecker(
            new HttpClient { Timeout = TimeSpan.FromSeconds(30) },
            UpdateManifest.ServerAddress(options.Platform, Origin),
            UpdateManifest.Address(options.Platform, Origin),
            Origin);
        // Loaded once; its fields are changed in memory and saved back to the same path after each
        // change.
        _record = UpdateRecord.Load(_recordPath);
        _installed = new Lazy<InstalledPackage>(() =>
        {
            string osRelease = null;
            // A missing or unreadable os-release leaves null, and detection goes ahead without it.
            try { osRelease = File.ReadAllText("/etc/os-release"); } catch { }
            return PackageDetection.Detect(options.Package, Environment.ProcessPath, osRelease, PackageDetection.Run);
        });
    }

    /// Raised when a check has changed what is available.
    public event Action Changed;

    /// How this copy was installed, or null where that is not known.
    public InstalledPackage Installed => _installed.Value;

    /// The update found by the last check, or null.
    public UpdateInfo Available =>
        _record.AvailableManifest is { } manifest
        && UpdateManifest.Read(manifest, CurrentVersion, PackageDetection.KernelVersion(), Origin)
            is { Status: UpdateStatus.Available, Update: { } update }
            ? update
            : null;

    /// Whether the update can be installed here rather than downloaded by hand:
    /// this copy was installed from a package, and the update has one in its format.
    private bool CanInstall(UpdateInfo update) =>
        Installed is { } installed && update.PackageFor(installed.Format) is not null;

    /// The menu item's text.
    public string MenuTitle => Available is { } update
        ? string.Format(Strings.Update_MenuAvailable, update.DisplayVersion)
        : Strings.Update_MenuCheck;

    /// Checks automatically from launch onward, at most once a day. The first
    /// check runs a minute in; after that the loop turns every hour, and a
    /// critical update found earlier is announced again when it is due.
    private async void Run(CancellationToken stop)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(InstallsAtOnce ? 5 : 60), stop);
            while (!stop.IsCancellationRequested)
            {
                var now = DateTimeOffset.UtcNow;
                // A check is due on the first pass after launch, when none is recorded, once a day
                // has passed, or when the clock reads earlier than the recorded time, which would
                // otherwise postpone checks until the clock caught up.
                var checkDue = !_checkedSinceLaunch
                               || _record.LastCheck is null
                               || now - _record.LastCheck >= TimeSpan.FromDays(1)
                               || now < _record.LastCheck.Value;
                // An error in one pass is swallowed so the loop keeps turning; only cancellation
                // escapes, and the outer catch ends the loop.
                try
                {
                    // The setting is read on every pass, so switching automatic checks off takes
                    // effect within the hour.
                    if (_options.CheckAutomatically() || InstallsAtOnce)
                    {
                        // Between daily checks only a critical update is looked at again, and
                        // ShouldAnnounce decides whether its reminder is due.
                        if (checkDue) await CheckAsync(announce: true, stop);
                        else if (Available is { Critical: true } again && ShouldAnnounce(again, false))
                            await AnnounceAsync(again, stop);
                    }
                }
                catch (Exception ex) when (!(ex is OperationCanceledException)) { }
                await Task.Delay(TimeSpan.FromHours(1), stop);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// Checks now, records what was found and, if asked to, announces an
    /// update that is due.
    public async Task<UpdateCheck> CheckAsync(bool announce, CancellationToken stop = default)
    {
        // With checks switched off it reports Offline without touching the network or the record.
        if (!ChecksHere) return new UpdateCheck(UpdateStatus.Offline, null, null);

        var check = await _checker.CheckAsync(CurrentVersion, PackageDetection.KernelVersion(), stop);
        // Offline or failed results return before the record changes, so LastCheck keeps its old
        // value and the next hourly pass tries again.
        if (check.Status != UpdateStatus.Available && check.Status != UpdateStatus.UpToDate)
            return check;

        _record.LastCheck = DateTimeOffset.UtcNow;
        var firstCheckSinceLaunch = !_checkedSinceLaunch;
        _checkedSinceLaunch = true;
        // The raw manifest is stored rather than the parsed update, so Available can judge it
        // again against the running version and kernel; an up-to-date result clears it.
        _record.AvailableManifest = check.Status == UpdateStatus.Available ? check.Manifest : null;
        _record.Save(_recordPath);

        // Raised on the UI thread because its handlers change controls.
        Dispatcher.UIThread.Post(() => Changed?.Invoke());

        if (check.Status == UpdateStatus.Available && check.Update is { } update)
        {
            if (InstallsAtOnce)
                await Dispatcher.UIThread.InvokeAsync(() => Install(update));
            else if (announce && ShouldAnnounce(update, firstCheckSinceLaunch))
                await AnnounceAsync(update, stop);
        }
        return check;
    }

    private bool ShouldAnnounce(UpdateInfo update, bool firstCheckSinceLaunch)
    {
        // The critical-alert pair is passed only when both its version and date are recorded;
        // otherwise null.
        var alert = _record is { CriticalAlertVersion: { } version, CriticalAlertDate: { } date }
            ? (version, date) : (ValueTuple<string, DateTimeOffset>?)null;
        return UpdateAnnouncement.ShouldAnnounce(Key(update), update.Critical,
            _record.AnnouncedVersion, alert, firstCheckSinceLaunch, DateTimeOffset.UtcNow);
    }

    /// Waits until the shell is free to be interrupted, then notifies —
    /// unless the reader has decided about this one, or another check found
    /// something else since.
    private async Task AnnounceAsync(UpdateInfo update, CancellationToken stop)
    {
        // Taken before the wait, so a critical alert Show records while this waits carries a later
        // date and counts as settled.
        var decided = DateTimeOffset.UtcNow;
        // IsBusy is asked on the UI thread every 30 seconds; cancelling stop ends the wait with an
        // exception.
        while (await Dispatcher.UIThread.InvokeAsync(_options.IsBusy))
            await Task.Delay(TimeSpan.FromSeconds(30), stop);

        var key = Key(update);
        // An ordinary update is settled once its key has been announced; a critical one only if it
        // was alerted after this wait began, so an older alert does not silence the reminder.
        var settled = !update.Critical
            ? _record.AnnouncedVersion == key
            : _record.CriticalAlertVersion == key && _record.CriticalAlertDate >= decided;
        // Rechecks the setting and that Available still names this version, so a newer check's
        // result is not replaced by a stale one.
        if (!settled && _options.CheckAutomatically() && Available?.Version == update.Version)
            await Dispatcher.UIThread.InvokeAsync(Show);
    }

    private static string Key(UpdateInfo update)
    {
        // For example DisplayVersion "2.3" with revision 4 gives "2.3-4", so rebuilds sharing a
        // display version get separate keys.
        return update.DisplayVersion + "-" + update.Version.Revision;
    }

    /// Tells the reader, in the dialog the application uses for its own
    /// questions.
    public async void Show()
    {
        if (Available is not { } update) return;

        // This one has been mentioned now, whatever the reader does about it.
        var key = Key(update);
        _record.AnnouncedVersion = key;
        if (update.Critical)
        {
            _record.CriticalAlertVersion = key;
            _record.CriticalAlertDate = DateTimeOffset.UtcNow;
        }
        _record.Save(_recordPath);

        // The record is saved even when an open window is only brought forward.
        if (_progress is not null) { _progress.BringToFront(); return; }
        if (_notice is not null) { _notice.BringToFront(); return; }
        // CanInstall may run package detection for the first time, so it runs on the thread pool.
        var installs = await Task.Run(() => CanInstall(update));
        // Without an installable package the first button downloads by hand; in every variant 0 is
        // the main action, 1 the notes and 2 Later.
        _notice = !installs
            ? new UpdateDialog(Strings.Update_Title,
                string.Format(Strings.Update_Text, update.DisplayVersion, AppInfo.Version),
                new[] { Strings.Update_Download, Strings.Update_WhatsNew, Strings.Update_Later })
            : update.Critical
                ? new UpdateDialog(string.Format(Strings.Update_CriticalTitle, update.DisplayVersion),
                    string.Format(Strings.Update_CriticalText, AppInfo.Version),
                    new[] { Strings.Update_Install, Strings.Update_WhatsNew, Strings.Update_Later })
                : new UpdateDialog(string.Format(Strings.Update_Available, update.DisplayVersion),
                    string.Format(Strings.Update_InstallText, AppInfo.Version),
                    new[] { Strings.Update_Install, Strings.Update_WhatsNew, Strings.Update_Later });
        var choice = await _notice.Present();
        _notice = null;

        // Closing the window reports the last index, Later, which falls through both branches and
        // does nothing.
        if (choice == 0)
        {
            if (installs) Install(update);
            else Open(update.Download);
        }
        else if (choice == 1) Open(update.Notes);
    }

    /// Checks now, from the leaflet's menu, and tells the reader what was found.
    public async void CheckFromMenu()
    {
        // A known update is shown straight away without a new check.
        if (Available is not null) { Show(); return; }

        UpdateCheck check;
        // The check does not announce on its own; the switch below picks the reply, and an
        // available update goes to Show.
        try { check = await CheckAsync(false); }
        catch (Exception) { check = new UpdateCheck(UpdateStatus.Failed, null, null); }

        switch (check.Status)
        {
            case UpdateStatus.UpToDate:
                await new UpdateDialog(Strings.Update_UpToDateTitle,
                    string.Format(Strings.Update_UpToDateText, AppInfo.Version),
                    new[] { Strings.Update_Later }).Present();
                break;
            case UpdateStatus.Available: Show(); break;
            // Covers Offline and Failed; only Offline gets the offline wording.
            default:
                await new UpdateDialog(Strings.Update_CheckFailedTitle,
                    check.Status == UpdateStatus.Offline ? Strings.Update_ErrorOffline : Strings.Update_ErrorServer,
                    new[] { Strings.Update_Later }).Present();
                break;
        }
    }

    /// The Settings page's update group.
    public void AttachSettings(TextBlock status, Button checkNow, Button updateNow)
    {
        // Only the button's visibility follows Changed; the status text changes in the click
        // handler.
        void Refresh()
        {
            updateNow.IsVisible = Available is not null;
        }

        status.Text = Available is { } first
            ? string.Format(Strings.Update_Available, first.DisplayVersion) : "ObreVia " + AppInfo.Version;
        Refresh();
        Changed += Refresh;
        // Unsubscribing when the status text leaves the visual tree keeps the shared updater from
        // holding on to a closed page.
        status.DetachedFromVisualTree += (_, _) => Changed -= Refresh;

        updateNow.Click += (_, _) => { if (Available is not null) Show(); };
        checkNow.Click += async (_, _) =>
        {
            // Disabled for the whole check and re-enabled in finally, even when the check throws.
            checkNow.IsEnabled = false;
            status.Text = Strings.Update_Checking;
            UpdateCheck check;
            try { check = await CheckAsync(false); }
            catch (Exception) { check = new UpdateCheck(UpdateStatus.Failed, null, null); }
            finally { checkNow.IsEnabled = true; }

            switch (check.Status)
            {
                case UpdateStatus.Available: status.Text = string.Format(Strings.Update_Available, check.Update.DisplayVersion); break;
                case UpdateStatus.UpToDate: status.Text = string.Format(Strings.Update_UpToDate, AppInfo.Version); break;
                case UpdateStatus.Offline: status.Text = Strings.Update_ErrorOffline; break;
                default: status.Text = Strings.Update_ErrorServer; break;
            }
            Refresh();
            // Show comes after the status text is updated, so the page already names the version
            // behind the dialog.
            if (check.Status == UpdateStatus.Available) Show();
        };
    }

    private static string Folder
    {
        get
        {
            var cache = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
            // Follows XDG_CACHE_HOME only when it is set to an absolute path, otherwise ~/.cache;
            // for example "/tmp/c" gives "/tmp/c/ObreVia/Update".
            return Path.Combine(
                !string.IsNullOrEmpty(cache) && Path.IsPathRooted(cache)
                    ? cache : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache"),
                "ObreVia", "Update");
        }
    }

    /// Downloads the package, hands it to the system's package manager and,
    /// once it is installed, starts the application again.
    public async void Install(UpdateInfo update)
    {
        // Only one install runs at a time; a second request brings the running one forward.
        if (_progress is not null) { _progress.BringToFront(); return; }
        var installed = await Task.Run(() => Installed);
        // With no detected install, or no package in its format, the download page opens instead.
        if (installed is not { } || update.PackageFor(installed.Format) is not { } package)
        {
            Open(update.Download);
            return;
        }

        var cancel = new CancellationTokenSource();
        var window = new UpdateProgressWindow(cancel.Cancel);
        _progress = window;
        window.Closed += (_, _) => { if (_progress == window) _progress = null; };
        window.Show();
        window.Activate();

        string verified;
        try
        {
            // Clears the previous download first; Log writes into the same folder, so an older
            // install.log goes with it. A failed delete is ignored.
            try { if (Directory.Exists(Folder)) Directory.Delete(Folder, true); } catch (Exception) { }
            // The path returned here is the file handed to the installer.
            verified = await new UpdateDownloader(Http, PublicKey).DownloadAsync(
                package, Folder, new Progress<double>(window.ShowDownloading), cancel.Token);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // Cancelling from the progress window closes it without the failure dialog.
            window.CloseQuietly();
            return;
        }
        catch (Exception ex)
        {
            Log($"download of {package.File} failed: {ex.Message}");
            window.CloseQuietly();
            Failed(update);
            return;
        }
        // Cancel can arrive after a download that finished without throwing, so it is checked
        // again before installing.
        if (cancel.IsCancellationRequested)
        {
            window.CloseQuietly();
            return;
        }
        window.ShowInstalling();

        // The installer blocks until it exits, so it runs on the thread pool.
        var status = await Task.Run(() => RunInstaller(installed.Format, verified));
        // The package file is deleted whatever the outcome.
        try { File.Delete(verified); } catch { }

        // On success the stored manifest is cleared before the restart, so Available reports
        // nothing from the record.
        if (status == 0)
        {
            Log($"installed {Path.GetFileName(verified)}; starting again");
            _record.AvailableManifest = null;
            _record.Save(_recordPath);
            window.CloseQuietly();
            _options.Restart();
        }
        else if (status == 126) window.CloseQuietly();
        else { window.CloseQuietly(); Failed(update); }
    }

    private static int RunInstaller(PackageFormat format, string path)
    {
        // A null command means nothing suitable was found, and -1 then leads to the failure
        // dialog.
        if (PackageDetection.InstallCommand(format, path, Elevate, PackageDetection.Which) is not { } command)
        {
            Log("no package manager or pkexec");
            return -1;
        }
        try
        {
            var start = new ProcessStartInfo(command.Command)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            // ArgumentList passes each argument on its own, so a package path with spaces stays
            // one argument.
            foreach (var argument in command.Arguments) start.ArgumentList.Add(argument);
            Log("running " + string.Join(' ', [command.Command, .. command.Arguments]));

            using var process = Process.Start(start)!;
            // Both streams are read at once before waiting, so a full output pipe cannot stall the
            // installer before WaitForExit returns.
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            process.WaitForExit();
            Log($"exit code {process.ExitCode}\n{output.Result}{errors.Result}");
            return process.ExitCode;
        }
        catch (Exception ex)
        {
            Log($"could not run the package manager: {ex.Message}");
            return -1;
        }
    }

    private static async void Failed(UpdateInfo update)
    {
        var again = await new UpdateDialog(Strings.Update_FailedTitle, Strings.Update_FailedText,
            new[] { Strings.Update_Download, Strings.Update_Cancel }).Present();
        // Index 0 opens the download page; closing the dialog reports the last index, Cancel.
        if (again == 0) Open(update.Download);
    }

    /// The desktop's own viewer, so the reader meets the application they
    /// already use. No page is named for one desktop.
    private static void Open(Uri page)
    {
        try
        {
            // The address is one argument to xdg-open without a shell; any error is ignored, so a
            // missing xdg-open opens nothing.
            var start = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
            start.ArgumentList.Add(page.AbsoluteUri);
            // The process handle is released at once without waiting for the viewer.
            Process.Start(start)?.Dispose();
        }
        catch (Exception) { }
    }

    private static void Log(string text)
    {
        try
        {
            // Created on every write because Install deletes the folder before each download.
            Directory.CreateDirectory(Folder);
            File.AppendAllText(Path.Combine(Folder, "install.log"), $"{DateTime.Now:u}  {text}{Environment.NewLine}");
        }
        catch (Exception) { }
    }
}

/// The dialog the application uses for its own questions, for the ones
/// `Updater` puts to the reader.
internal sealed class UpdateDialog : Window
{
    /// <summary>
    /// Completed by a button or by closing; TrySetResult lets the first answer win, so a click
    /// followed by Close does not throw.
    /// </summary>
    private readonly TaskCompletionSource<int> _choice = new();

    public UpdateDialog(string heading, string text, string[] buttons)
    {
        Title = "ObreVia";
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        CanMinimize = false;
        CanMaximize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;

        var layout = new StackPanel { Margin = new Thickness(24, 24, 24, 20) };
        layout.Children.Add(new TextBlock
        {
            Text = heading,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 440,
            MinWidth = 300,
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 8)
        });
        layout.Children.Add(new SelectableTextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 440,
            MinWidth = 300,
            FontSize = 14
        });

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // The first button answers Enter and the last answers Escape; a single button does both.
        for (var index = 0; index < buttons.Length; index++)
        {
            var button = new Button
            {
                Content = buttons[index],
                MinWidth = 96,
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = index == 0,
                IsCancel = index == buttons.Length - 1,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            // Accent marks the first button only when there is something to choose between.
            if (index == 0 && buttons.Length > 1) button.Classes.Add("accent");
            // Copied per pass so each handler reports its own index.
            var choice = index;
            button.Click += (_, _) => { _choice.TrySetResult(choice); Close(); };
            actions.Children.Add(button);
        }

        var bar = new Border
        {
            Child = actions,
            Padding = new Thickness(24, 16),
            Background = new SolidColorBrush(Color.FromArgb(18, 128, 128, 128))
        };
        // The bar is docked at the bottom and added first, so the text layout fills the rest.
        var dock = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(bar, Dock.Bottom);
        dock.Children.Add(bar);
        dock.Children.Add(layout);
        Content = dock;

        // Closing without a button reports the last index, for three buttons 2.
        Closed += (_, _) => _choice.TrySetResult(buttons.Length - 1);
    }

    /// The answer, after which the window is closed.
    public Task<int> Present()
    {
        // Shown without blocking; the caller awaits the answer through the returned task.
        Show();
        Activate();
        return _choice.Task;
    }

    public void BringToFront()
    {
        // A minimized dialog is restored first, because Activate alone leaves it minimized.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }
}
