using Avalonia.Threading;

using ObreVia.Foundation;
using ObreVia.Resources;

namespace ObreVia.Document;

/// <summary>
/// The trial: changes to documents (editing, new documents, combining, recognition, signing with a
/// certificate) are allowed for <see cref="TrialDays"/> days from the app's first start, whose date
/// is kept in the preferences. After that they are refused with the trial-ended message; opening,
/// reading, searching and printing stay. Nothing in this build opens it again.
/// </summary>
public static class LicenseGate
{
    public const int TrialDays = 30;

    /// <summary>Set while the refusal is on its way to the screen, so one action shows it once.</summary>
    private static bool s_telling;

    /// <summary>Notes the first start, when the trial begins.</summary>
    public static void Start() => Preferences.Shared.TrialStarted ??= DateTimeOffset.Now;

    /// <summary>Whether a change may be made now; when not, the user is told why.</summary>
    public static bool AllowsChanges()
    {
        if (Allows(Preferences.Shared, DateTimeOffset.Now)) return true;
        if (!s_telling && Application.Current is not null)
        {
            s_telling = true;
            Dispatcher.UIThread.Post(() =>
            {
                s_telling = false;
                MessageDialog.Show(AppWindows.Latest, Strings.Trial_EndedTitle, Strings.Trial_EndedText, MessageBoxImage.Information);
            });
        }
        return false;
    }

    /// <summary>The rule itself: within <see cref="TrialDays"/> days of the trial's start, which is now when none is kept yet.</summary>
    internal static bool Allows(Preferences preferences, DateTimeOffset now)
    {
        DateTimeOffset started = preferences.TrialStarted ??= now;
        return now < started.AddDays(TrialDays);
    }
}
