/*
 * Wraps the freedesktop desktop portal on the session bus: it sends portal requests and waits for
 * their answers, opens files and links through OpenURI, and reads settings. RequestAsync is the
 * core. It names the Request object with a fresh handle_token and predicts that object's path from
 * the connection's unique name. It watches that path for the Response signal before making the
 * call, then waits for the signal. The open helpers pass their arguments through RequestAsync. The
 * settings readers make a direct call and turn any failure into null or 0.
 */
using Tmds.DBus.Protocol;
using Microsoft.Win32.SafeHandles;

namespace ObreVia.Platform;

/// <summary>Talks to the desktop portal: requests, opening files and links, and settings.</summary>
public static class Portal
{
    public const string Service = "org.freedesktop.portal.Desktop";
    public const string ObjectPath = "/org/freedesktop/portal/desktop";

    /// <summary>
    /// Thrown when the Response signal carries a non-zero code; the raw code is kept in Response.
    /// </summary>
    public sealed class CancelledException(uint response) : Exception("the portal request was cancelled")
    {
        public uint Response { get; } = response;
    }

    /// <summary>
    /// Shared counter behind NewToken, advanced atomically so concurrent requests in one process
    /// get distinct tokens.
    /// </summary>
    static int s_token;

    /// <summary>The handle_token that will name the Request object.</summary>
    public static string NewToken() =>
        "obrevia_" + Interlocked.Increment(ref s_token) + "_" + Environment.ProcessId;

    /// <summary>
    /// Registers for the answer BEFORE calling, so an answer that comes
    /// before the call returns is not missed.
    /// </summary>
    public static async Task<Dictionary<string, VariantValue>> RequestAsync(
        string @interface, string method, string signature, BodyWriter arguments,
        Dictionary<string, VariantValue>? options = null, CancellationToken cancel = default)
    {
        var connection = Bus.Session;
        string token = NewToken();

        // The caller's dictionary is copied, so adding handle_token never changes the options the
        // caller passed in.
        options = options is null ? [] : new(options);
        options["handle_token"] = token;

        // The request path is built from the unique bus name with the leading colon dropped and
        // dots turned into underscores; for example ":1.42" with token "obrevia_3_900" gives
        // ".../request/1_42/obrevia_3_900".
        string sender = (connection.UniqueName ?? throw new InvalidOperationException("Not connected to the session bus")).TrimStart(':').Replace('.', '_'),
               path = $"/org/freedesktop/portal/desktop/request/{sender}/{token}";

        var answer = new TaskCompletionSource<(uint Response, Dictionary<string, VariantValue> Results)>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var watching = await connection.WatchSignalAsync<(uint, Dictionary<string, VariantValue>)>(
            null, path, "org.freedesktop.portal.Request", "Response",
            (m, _) =>
            {
                var r = m.GetBodyReader();
                return (r.ReadUInt32(), r.ReadDictionaryOfStringToVariantValue());
            },
            (error, value) =>
            {
                // The first signal completes the task; any later signal is ignored because TrySet
                // fails once the task is done.
                if (error is not null) answer.TrySetException(error);
                else answer.TrySetResult(value);
            },
            null, false, ObserverFlags.None);

        try
        {
            await Bus.CallAsync(Service, ObjectPath, @interface, method, signature,
                body: (ref MessageWriter w) =>
                {
                    // The method's own arguments are written first and the options dictionary
                    // last, matching signatures that end in a{sv}.
                    arguments?.Invoke(ref w);
                    w.WriteDictionary(options);
                },
                read: (m, _) => m.GetBodyReader().ReadObjectPathAsString());
            // The token is registered only after the call returns, so it can cancel the wait for
            // the answer but not the call itself.
            using var abort = cancel.Register(() => answer.TrySetCanceled(cancel));
            var (response, results) = await answer.Task;
            // A response of 0 means success; any other code is raised as CancelledException with
            // that code.
            return response == 0 ? results : throw new CancelledException(response);
        }
        finally { watching.Dispose(); }
    }

    /// <summary>Opens a file through the portal's OpenURI.</summary>
    public static Task OpenFileWithAsync(string path, bool ask = true)
    {
        // The handle is opened synchronously, so a missing or unreadable file throws here rather
        // than inside the returned task.
        var file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return OpenFileAsync(file, ask);
    }

    static async Task OpenFileAsync(SafeFileHandle file, bool ask)
    {
        // The handle stays open until the portal request has answered and is then disposed; the
        // empty string is the parent window identifier.
        using (file) await RequestAsync("org.freedesktop.portal.OpenURI", "OpenFile", "sha{sv}",
            arguments: (ref MessageWriter w) => { w.WriteString(""); w.WriteHandle(file); },
            options: new() { ["ask"] = ask, ["writable"] = false });
    }

    /// <summary>Opens a link through the portal's OpenURI.</summary>
    public static Task OpenUriAsync(string uri) => RequestAsync(
        "org.freedesktop.portal.OpenURI", "OpenURI", "ssa{sv}",
        arguments: (ref MessageWriter w) => { w.WriteString(""); w.WriteString(uri); });

    /// <summary>One value from the portal's Settings interface, or null when it cannot be read.</summary>
    public static async Task<VariantValue?> ReadSettingAsync(string @namespace, string key)
    {
        try
        {
            // The Settings value arrives as a variant; Bus.Unwrap is applied to it before it is
            // returned.
            var value = await Bus.CallAsync(Service, ObjectPath, "org.freedesktop.portal.Settings", "ReadOne", "ss",
                body: (ref MessageWriter w) => { w.WriteString(@namespace); w.WriteString(key); },
                read: (m, _) => m.GetBodyReader().ReadVariantValue());
            return Bus.Unwrap(value);
        }
        catch { return null; }
    }

    /// <summary>The system's color-scheme preference, 0 when it cannot be read.</summary>
    public static async Task<uint> ColorSchemeAsync() =>
        (uint)(await ReadSettingAsync("org.freedesktop.appearance", "color-scheme") is { } value
            ? Bus.AsInt64(value) : 0);
}
