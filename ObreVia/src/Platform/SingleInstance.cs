using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Threading;
using Tmds.DBus.Protocol;

namespace ObreVia.Platform;

/// <summary>
/// Makes a second launch hand its file arguments to the running instance instead of opening a
/// second window.
/// </summary>
public sealed class SingleInstance : IPathMethodHandler
{
    private const string ObjectPath = "/com/belsarel/ObreVia";
    private const string Interface = "com.belsarel.ObreVia";

    private Action<string[]>? _open;

    public string Path => ObjectPath;
    public bool HandlesChildPaths => false;

    /// <summary>Claims the well-known name, or returns null if another instance already owns it.</summary>
    public static async Task<SingleInstance?> TryClaimAsync(Action<string[]> onOpen)
    {
        var connection = Bus.Session;
        // The handler is registered before the name is requested so a call arriving right after
        // the claim finds it.
        var instance = new SingleInstance { _open = onOpen };
        connection.AddMethodHandler(instance);
        // No options: the library's default would take the name over from the running copy.
        if (await connection.TryRequestNameAsync(Interface, RequestNameOptions.None)) return instance;
        // Losing the name race means another instance owns it, so this handler is withdrawn and
        // the caller should forward its arguments.
        connection.RemoveMethodHandler(ObjectPath);
        return null;
    }

    public static Task SendAsync(string[] arguments) => Bus.CallAsync(
        Interface, ObjectPath, Interface, "Open", "as", (ref MessageWriter w) => w.WriteArray(arguments));

    public static Task<bool> IsRunningAsync() => Bus.HasOwnerAsync(Interface);

    public ValueTask HandleMethodAsync(MethodContext context)
    {
        var request = context.Request;
        if (request.InterfaceAsString == Interface && request.MemberAsString == "Open" &&
            request.SignatureAsString == "as")
        {
            var arguments = request.GetBodyReader().ReadArrayOfString();
            // Without a running application there is no UI thread to open files on, so the
            // arguments are dropped but the call still gets a reply.
            if (Application.Current is not null)
                Dispatcher.UIThread.Post(() => _open?.Invoke(arguments));
            // The caller waits for this reply before exiting.
            using var writer = context.CreateReplyWriter(null);
            context.Reply(writer.CreateMessage());
        }
        else
        {
            // Any other call on this path is refused so callers get an error instead of waiting
            // for a reply that never comes.
            context.ReplyUnknownMethodError();
        }
        return ValueTask.CompletedTask;
    }
}
