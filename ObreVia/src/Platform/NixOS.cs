using System.Runtime.InteropServices;

namespace ObreVia.Platform;

/// <summary>Fixes up process state that can't be corrected in place, such as an exec that must happen before any of the app loads.</summary>
/// <remarks>
/// Kept in the entry point rather than a launcher script so running the assemblies directly gets the
/// same behaviour.
/// </remarks>
public static partial class NixOS
{
    /// <summary>
    /// This variable survives the exec in the environment, so the replacement process sees it and
    /// skips re-executing.
    /// </summary>
    private const string Marker = "OBREVIA_NIXLD_REEXEC";

    [LibraryImport("libc", StringMarshalling = StringMarshalling.Utf8)]
    private static partial int execve(string path, string?[] argv, string?[] envp);

    /// <summary>
    /// Replaces this process with one that has `NIX_LD_LIBRARY_PATH` on `LD_LIBRARY_PATH`.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Native libraries such as SkiaSharp's are looked up through <c>LD_LIBRARY_PATH</c>, which the
    /// loader reads when the process starts; setting it later has no effect, so the process is
    /// replaced with one started with the extended list.
    /// </para>
    /// <para>
    /// Keeps the original list (the NixOS entries are appended, not replacing it), and adds the marker
    /// so the exec happens once — and so a library that is still missing shows its error instead of
    /// looping.
    /// </para>
    /// </remarks>
    public static unsafe void EnsureLibraryPath(string[] args)
    {
        // The check runs only on NixOS, identified by /etc/NIXOS, and only once per chain of
        // execs.
        if (!OperatingSystem.IsLinux() || !File.Exists("/etc/NIXOS")
            || Environment.GetEnvironmentVariable(Marker) is not null)
        {
            return;
        }
        static string? PathEntry(string name) =>
            Environment.GetEnvironmentVariable(name) is not { Length: > 0 } value ? null : value;

        // An unset or empty NIX_LD_LIBRARY_PATH leaves nothing to add.
        var nix = PathEntry("NIX_LD_LIBRARY_PATH");
        if (nix is null)
        {
            return;
        }
        var existing = Environment.GetEnvironmentVariable("LD_LIBRARY_PATH") ?? "";
        // Already on the list: nothing to do.
        if (existing.Split(':').Contains(nix))
        {
            return;
        }
        // The managed host can't take an exec — under `dotnet test` or `dotnet run` this would exec
        // `dotnet` as if it were the app.
        var executable = Environment.ProcessPath;
        if (executable is null || Path.GetFileNameWithoutExtension(executable) == "dotnet")
        {
            return;
        }
        // Null values become empty strings, so every pair has the form "KEY=VALUE".
        var env = Environment.GetEnvironmentVariables()
            .Cast<System.Collections.DictionaryEntry>()
            .ToDictionary(e => (string)e.Key, e => (string?)e.Value ?? "");
        // The new entry is appended, so existing entries still take precedence, for example "/a"
        // becomes "/a:/nix".
        env["LD_LIBRARY_PATH"] = existing.Length == 0 ? nix : existing + ":" + nix;
        env[Marker] = "1";
        // The trailing null ends envp, as execve requires.
        var pairs = env.Select(e => e.Key + "=" + e.Value).Append(null).ToArray();
        // argv is null-terminated; after a successful exec there is no process left to continue.
        var argv = new string?[args.Length + 2];
        argv[0] = executable;
        args.CopyTo(argv, 1);
        // execve returns only on failure, and then this process simply continues with the old
        // library path.
        execve(executable, argv, pairs);
    }
}
