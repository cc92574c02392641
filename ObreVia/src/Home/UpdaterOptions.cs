namespace ObreVia.Home;

/// <summary>
/// How the app asks <see cref="ObreVia.Foundation.Updater"/> to work: the update channel
/// (<paramref name="Platform"/>, e.g. "pdf-linux"), the package name it is installed under,
/// whether to check on its own, whether the app is too busy to be interrupted, and how to start
/// again after an install.
/// </summary>
public sealed record UpdaterOptions(string Platform, string Package, Func<bool> CheckAutomatically, Func<bool> IsBusy, Action Restart);
