using System.Globalization;
using System.Security.Cryptography;
using System.Text;

using Avalonia.Threading;

using ObreVia.Foundation;
using ObreVia.Resources;

namespace ObreVia.Document;

/// <summary>
/// The trial: changes to documents (editing, new documents, combining, recognition, signing with a
/// certificate) are allowed for <see cref="TrialDays"/> days from the app's first start, whose moment
/// is kept with the app's private data (<see cref="PrivateData"/>). After that they are refused with
/// the trial-ended message; opening, reading, searching and printing stay. Nothing in this build opens it again.
/// </summary>
public static class LicenseGate
{
    public const int TrialDays = 30;

    /// <summary>Set while the refusal is on its way to the screen, so one action shows it once.</summary>
    private static bool s_telling;

    /// <summary>The trial's start, read (or noted, on a true first start) once a run.</summary>
    private static readonly Lazy<DateTimeOffset?> s_started =
        new(() => Started(Preferences.Shared, Path.Combine(AppInfo.DataFolder, "trial-start"), DateTimeOffset.Now));

    /// <summary>Notes the first start, when the trial begins.</summary>
    public static void Start() => _ = s_started.Value;

    /// <summary>Whether a change may be made now; when not, the user is told why.</summary>
    public static bool AllowsChanges()
    {
        if (Allows(s_started.Value, DateTimeOffset.Now)) return true;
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

    /// <summary>
    /// The start kept in <paramref name="record"/>. Only a true first start (no preferences file and no record)
    /// begins the trial, and saves the preferences; after that a missing or unreadable record gives none.
    /// </summary>
    internal static DateTimeOffset? Started(Preferences preferences, string record, DateTimeOffset now)
    {
        try
        {
            if (PrivateData.Read(record) is { } kept)
                return DateTimeOffset.Parse(Encoding.UTF8.GetString(kept), CultureInfo.InvariantCulture);
            if (preferences.Saved) return null;
            PrivateData.Write(record, Encoding.UTF8.GetBytes(now.ToString("O", CultureInfo.InvariantCulture)));
            preferences.Save();
            return now;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException or FormatException)
        {
            Log.Write(error);
            return null;
        }
    }

    /// <summary>The rule itself: within <see cref="TrialDays"/> days of a known start that is not later than now.</summary>
    internal static bool Allows(DateTimeOffset? started, DateTimeOffset now) =>
        started is { } start && start <= now && now < start.AddDays(TrialDays);
}
