namespace ObreVia.Home;

/// <summary>
/// When an update found by a check is worth telling the user about. An ordinary update is told
/// once. An important (critical) one is told when first found, then again at the first check of
/// each start and when a day has passed since it was last told (or the clock has been set back
/// behind that).
/// </summary>
public static class UpdateAnnouncement
{
    /// <summary>How long an important update is left alone after it was told.</summary>
    public static readonly TimeSpan Reminder = TimeSpan.FromDays(1);

    /// <param name="key">the update's key (display version and revision)</param>
    /// <param name="announced">the key of the update last told, or null</param>
    /// <param name="alert">the key of the important update last told and when, or null</param>
    public static bool ShouldAnnounce(string key, bool critical, string? announced, (string Key, DateTimeOffset Date)? alert,
        bool firstCheckSinceLaunch, DateTimeOffset now)
    {
        if (!critical) return announced != key;
        if (alert is not { } last || last.Key != key) return true;
        return firstCheckSinceLaunch || now - last.Date >= Reminder || now < last.Date;
    }
}
