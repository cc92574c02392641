using Tmds.DBus.Protocol;

namespace ObreVia.Platform;

/// <summary>
/// The session bus connection everything desktop-facing talks over.
/// </summary>
/// <remarks>
/// One shared connection rather than per-feature: the bus authenticates once per connection, and a
/// single connection keeps the method calls on the same bus.
/// </remarks>
public static class Bus
{
    /// <summary>
    /// This is set only after ConnectAsync has completed, so Session never hands out a
    /// half-connected instance.
    /// </summary>
    private static DBusConnection? s_session;

    /// <inheritdoc cref="DBusConnection" />
    public static DBusConnection Session => s_session ?? throw new InvalidOperationException($"{nameof(Bus)}.{nameof(ConnectAsync)} was not called");

    /// <summary>Connects to the session bus from `DBUS_SESSION_BUS_ADDRESS`.</summary>
    public static async Task ConnectAsync()
    {
        // A second call is a no-op. Two calls racing before the first finishes could each connect,
        // and the last one to finish would be kept.
        if (s_session is not null)
        {
            return;
        }
        var address = DBusAddress.Session
                      ?? throw new InvalidOperationException("No D-Bus session bus (DBUS_SESSION_BUS_ADDRESS)");
        var connection = new DBusConnection(address);
        await connection.ConnectAsync();
        s_session = connection;
    }

    /// <summary>A method call whose one result is unmarshalled by <paramref name="read" />.</summary>
    public static Task<T> CallAsync<T>(
        string destination, string path,
        string @interface, string member, string signature,
        BodyWriter body, MessageValueReader<T> read) =>
        Session.CallMethodAsync(Build(Session, destination, path, @interface, member, signature, body), read);

    /// <summary>A method call with no meaningful result, awaited so errors from it surface.</summary>
    public static Task CallAsync(
        string destination, string path,
        string @interface, string member,
        string? signature = null, BodyWriter? body = null) =>
        Session.CallMethodAsync(Build(Session, destination, path, @interface, member, signature, body));

    /// <summary>
    /// Builds the method call message. No flags, so the caller gets a reply, which is what makes
    /// errors (missing portal, no service registered) observable rather than lost.
    /// </summary>
    private static MessageBuffer Build(
        DBusConnection connection, string destination, string path,
        string @interface, string member, string? signature, BodyWriter? body)
    {
        var writer = connection.GetMessageWriter();
        try
        {
            writer.WriteMethodCallHeader(
                destination: destination, path: path,
                @interface: @interface, member: member,
                signature: signature,
                flags: MessageFlags.None);
            // The body must match the signature given to the header, for example "ss" needs two
            // strings.
            body?.Invoke(ref writer);
            return writer.CreateMessage();
        }
        finally
        {
            // The writer is disposed even when the body throws, and the message it created stays
            // valid afterwards.
            writer.Dispose();
        }
    }

    /// <summary>Reads one property off an object.</summary>
    public static Task<VariantValue> GetPropertyAsync(
        string destination, string path, string @interface, string property) =>
        CallAsync(destination, path, "org.freedesktop.DBus.Properties", "Get", "ss",
            (ref MessageWriter w) =>
            {
                w.WriteString(@interface);
                w.WriteString(property);
            },
            (Message m, object? _) => m.GetBodyReader().ReadVariantValue());

    /// <summary>Whether a name has an owner, i.e. something is running to answer for it.</summary>
    public static async Task<bool> HasOwnerAsync(string name)
    {
        try
        {
            return await CallAsync(
                "org.freedesktop.DBus", "/org/freedesktop/DBus", "org.freedesktop.DBus", "NameHasOwner", "s",
                (ref MessageWriter w) => w.WriteString(name),
                (Message m, object? _) => m.GetBodyReader().ReadBool());
        }
        catch
        {
            // Any bus error, including no connection yet, counts as "no owner", so callers take
            // the fallback path.
            return false;
        }
    }

    /// <summary>Looks a key up, for the a{sv} dictionaries signals pass around.</summary>
    public static VariantValue? Get(this Dictionary<string, VariantValue> values, string key) =>
        values.TryGetValue(key, out var value) ? value : null;

    /// <summary>Unwraps the variants-in-variants a{sv} values arrive as.</summary>
    public static VariantValue Unwrap(this VariantValue value)
    {
        // The loop peels every nesting level, so a variant inside a variant still reaches the
        // plain value.
        while (value.Type == VariantValueType.Variant)
        {
            value = value.GetVariantValue();
        }
        return value;
    }

    /// <summary>Reads any integer property as a number; portals differ on whether they echo as 32 or 64 bits.</summary>
    public static long AsInt64(this VariantValue value)
    {
        value = value.Unwrap();
        return value.Type switch
        {
            VariantValueType.Byte => value.GetByte(),
            VariantValueType.Int16 => value.GetInt16(),
            VariantValueType.UInt16 => value.GetUInt16(),
            VariantValueType.Int32 => value.GetInt32(),
            VariantValueType.UInt32 => value.GetUInt32(),
            VariantValueType.Int64 => value.GetInt64(),
            VariantValueType.UInt64 => (long)value.GetUInt64(),
            VariantValueType.Double => (long)value.GetDouble(),
            _ => throw new InvalidCastException($"{value.Type} is not a number")
        };
    }

    /// <summary>Reads one as a fraction.</summary>
    public static double AsDouble(this VariantValue value)
    {
        value = value.Unwrap();
        // A double keeps its fraction; any integer type is widened through AsInt64.
        return value.Type == VariantValueType.Double ? value.GetDouble() : value.AsInt64();
    }
}
