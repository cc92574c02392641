/*
 * Stores and reads a byte secret through the freedesktop Secret Service on the session D-Bus. Both
 * public calls first check that the service is owned or activatable. They then open a "plain"
 * session whose path goes along with the secret, and close it in a finally block. A lookup
 * searches items by attributes and unlocks locked matches only when no unlocked match exists. A
 * store resolves the default collection, unlocks it and creates the item, following a user prompt
 * when the service returns one, which is awaited through its Completed signal for at most five
 * minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;

namespace ObreVia.Platform;

/// <summary>org.freedesktop.Secret wire calls used for the certificate password.</summary>
public static class SecretService
{
    // The Secret Service object lives on its own connection name rather than the D-Bus daemon.
    private const string Service = "org.freedesktop.secrets";
    private const string ServicePath = "/org/freedesktop/secrets";
    private const string ServiceInterface = "org.freedesktop.Secret.Service";

    /// <summary>
    /// Returns null when the service is unavailable or nothing matches, otherwise the raw value of
    /// the first matching item.
    /// </summary>
    public static async Task<byte[]?> LookupAsync(Dictionary<string, string> attributes)
    {
        // Activation is queried only when no process currently owns the service name.
        if (!await Bus.HasOwnerAsync(Service) && !await CanActivateAsync()) return null;

        // The session is opened before searching because GetSecret needs its path; the finally
        // below closes it on every later path, including the early null return.
        var session = await OpenSessionAsync();
        try
        {
            // SearchItems answers with two arrays, locked paths first and unlocked second, so the
            // tuple order matters.
            var (locked, unlocked) = await Bus.CallAsync<(ObjectPath[], ObjectPath[])>(
                    Service, ServicePath, ServiceInterface, "SearchItems", "a{ss}",
                    (ref MessageWriter w) => WriteAttributes(ref w, attributes),
                    static (m, _) =>
                    {
                        var r = m.GetBodyReader();
                        return (r.ReadArrayOfObjectPath(), r.ReadArrayOfObjectPath());
                    });

            var items = unlocked.Select(p => p.ToString()).ToList();
            // With 0 unlocked and 2 locked matches, both locked paths go to UnlockAsync, which may
            // prompt the user; whatever it reports unlocked is used.
            if (items.Count == 0 && locked.Length > 0)
                items.AddRange(await UnlockAsync(locked.Select(p => p.ToString()).ToArray()));
            if (items.Count == 0) return null;

            // Only the first item is read, in the order the service returned them.
            return await Bus.CallAsync<byte[]>(Service, items[0], "org.freedesktop.Secret.Item",
                    "GetSecret", "o", (ref MessageWriter w) => { w.WriteObjectPath(session); },
                    static (m, _) =>
                    {
                        var r = m.GetBodyReader();
                        // Fields of the returned struct must be read in order; only the value is
                        // returned and the content type is left unread.
                        r.AlignStruct();          // (session, parameters, value, content type)
                        r.ReadObjectPath();
                        r.ReadArrayOfByte();      // parameters are only set by encrypted transports
                        return r.ReadArrayOfByte();
                    });
        }
        finally { await CloseSessionAsync(session); }
    }

    /// <summary>
    /// Returns false when the service is unavailable, the collection stays locked, or nothing was
    /// created and any prompt was dismissed or timed out.
    /// </summary>
    public static async Task<bool> StoreAsync(string label, Dictionary<string, string> attributes,
        byte[] secret)
    {
        if (!await Bus.HasOwnerAsync(Service) && !await CanActivateAsync()) return false;

        var alias = await Bus.CallAsync<string>(Service, ServicePath, ServiceInterface,
                "ReadAlias", "s", (ref MessageWriter w) => w.WriteString("default"),
                static (m, _) => m.GetBodyReader().ReadObjectPathAsString());
        // A "/" reply means no collection carries the default alias, so the alias path itself is
        // used as the target.
        var collection = alias == "/" ? "/org/freedesktop/secrets/aliases/default" : alias;
        // The item is created inside the collection, which must be unlocked first.
        if ((await UnlockAsync(new[] { collection })).Count == 0) return false;

        var session = await OpenSessionAsync();
        try
        {
            // Arguments are the property dictionary, the secret struct of session, empty
            // parameters, value and content type, then true so a matching existing item is
            // replaced.
            var (item, prompt) = await Bus.CallAsync<(string, string)>(Service, collection,
                    "org.freedesktop.Secret.Collection", "CreateItem", "a{sv}(oayays)b",
                    (ref MessageWriter w) =>
                    {
                        var dict = w.WriteDictionaryStart();
                        w.WriteDictionaryEntryStart();
                        w.WriteString("org.freedesktop.Secret.Item.Label");
                        w.WriteVariantString(label);
                        w.WriteDictionaryEntryStart();
                        w.WriteString("org.freedesktop.Secret.Item.Attributes");
                        // The variant body is written by hand: its signature first, then the
                        // dictionary.
                        w.WriteSignature("a{ss}");
                        WriteAttributes(ref w, attributes);
                        w.WriteDictionaryEnd(dict);
                        w.WriteStructureStart();
                        w.WriteObjectPath(session);
                        w.WriteArray(Array.Empty<byte>());
                        w.WriteArray(secret);
                        w.WriteString("application/octet-stream");
                        w.WriteBool(true);
                    },
                    static (m, _) =>
                    {
                        var r = m.GetBodyReader();
                        return (r.ReadObjectPathAsString(), r.ReadObjectPathAsString());
                    });

            // A real item path means the item was created directly; "/" for both item and prompt
            // means nothing was created and there is nothing to ask.
            if (item != "/") return true;
            if (prompt == "/") return false;
            return await PromptAsync(prompt) is not null;
        }
        finally { await CloseSessionAsync(session); }
    }

    // a{ss} is a fixed string dictionary, so entries are written inline.
    private static void WriteAttributes(ref MessageWriter w, Dictionary<string, string> attributes)
    {
        var dict = w.WriteDictionaryStart();
        foreach (var (name, value) in attributes)
        {
            w.WriteDictionaryEntryStart();
            w.WriteString(name);
            w.WriteString(value);
        }
        w.WriteDictionaryEnd(dict);
    }

    /// <summary>
    /// Any failure of the bus query, including no daemon, yields false instead of an exception.
    /// </summary>
    private static async Task<bool> CanActivateAsync()
    {
        // Without a bus daemon or a service file for org.freedesktop.secrets the answer is false.
        try
        {
            var names = await Bus.CallAsync<string[]>("org.freedesktop.DBus", "/org/freedesktop/DBus",
                "org.freedesktop.DBus", "ListActivatableNames",
                null, null, static (m, _) => m.GetBodyReader().ReadArrayOfString());
            return Array.Exists(names, n => n == Service);
        }
        catch { return false; }
    }

    /// <summary>
    /// Requests the plain algorithm with an empty string variant as input; the reply is the output
    /// variant followed by the session path.
    /// </summary>
    private static Task<string> OpenSessionAsync() =>
        Bus.CallAsync<string>(Service, ServicePath, ServiceInterface, "OpenSession", "sv",
            (ref MessageWriter w) => { w.WriteString("plain"); w.WriteVariantString(""); },
            // The session output is a variant that the plain algorithm leaves unused.
            static (m, _) =>
            {
                var r = m.GetBodyReader();
                r.ReadVariantValue();
                return r.ReadObjectPathAsString();
            });

    /// <summary>
    /// Close errors are swallowed so this call, run from finally blocks, cannot replace a result or
    /// an earlier exception.
    /// </summary>
    private static async Task CloseSessionAsync(string session)
    {
        try
        {
            await Bus.CallAsync(Service, session, "org.freedesktop.Secret.Session", "Close",
                null, null);
        }
        catch { }
    }

    /// <summary>
    /// Returns the paths unlocked at once plus those a prompt reports; a dismissed or timed-out
    /// prompt leaves only the former.
    /// </summary>
    private static async Task<List<string>> UnlockAsync(string[] objects)
    {
        var (unlocked, prompt) = await Bus.CallAsync<(List<string>, string)>(Service, ServicePath, ServiceInterface,
                "Unlock", "ao", (ref MessageWriter w) => w.WriteArray(objects.Select(o => new ObjectPath(o)).ToArray()),
                static (m, _) =>
                {
                    var r = m.GetBodyReader();
                    // An output of type ao by definition comes back as an array of object paths.
                    return (r.ReadArrayOfObjectPath().Select(p => p.ToString()).ToList(),
                        r.ReadObjectPathAsString());
                });
        // A "/" prompt means no user interaction is needed.
        if (prompt == "/") return unlocked;

        var completed = await PromptAsync(prompt);
        if (completed is not { } result) return unlocked;
        try
        {
            // The prompt result may be wrapped in nested variants; each is unwrapped, and an array
            // is read as object paths, with parse errors keeping what was gathered.
            var value = result;
            while (value.Type == VariantValueType.Variant) value = value.GetVariantValue();
            if (value.Type == VariantValueType.Array)
                for (var i = 0; i < value.Count; i++) unlocked.Add(value.GetItem(i).GetObjectPathAsString());
        }
        catch { }
        return unlocked;
    }

    // Returns the prompt's result, or null when it was dismissed or timed out.
    private static async Task<VariantValue?> PromptAsync(string prompt)
    {
        var connection = Bus.Session;

        // Continuations run asynchronously so awaiting code does not run inside the signal
        // callback.
        var done = new TaskCompletionSource<(bool Dismissed, VariantValue Result)>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The watch is registered before Prompt is called so an early Completed signal is not
        // missed; it is disposed when the method returns.
        using var watch = await connection.WatchSignalAsync<(bool, VariantValue)>(Service, prompt,
             "org.freedesktop.Secret.Prompt", "Completed",
             static (m, _) =>
             {
                 var r = m.GetBodyReader();
                 return (r.ReadBool(), r.ReadVariantValue());
             },
             (e, v) => { if (e is null) done.TrySetResult(v); else done.TrySetException(e); },
             null, false, ObserverFlags.None);
        // The empty string is the window id argument that Prompt takes.
        await Bus.CallAsync(Service, prompt, "org.freedesktop.Secret.Prompt", "Prompt", "s",
            (ref MessageWriter w) => w.WriteString(""));
        // On timeout null is returned, but the prompt itself is not dismissed.
        if (await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromMinutes(5))) != done.Task)
            return null;
        var (dismissed, result) = await done.Task;
        return dismissed ? null : (VariantValue?)result;
    }
}
