namespace ObreVia.Home;

/// <summary>What the running app was installed as.</summary>
public sealed record InstalledPackage(PackageFormat Format, string Name);

/// <summary>Decides how BelsaRel is installed, from what the OS says about it.</summary>
/// <remarks>
/// The executable has to lie under /opt/&lt;package&gt;; beyond that, only the package
/// database knows which format the user got.
/// </remarks>
public static class PackageDetection
{
    /// <returns>Null for a development build or anything else that is not the installed app.</returns>
    public static InstalledPackage? Detect(string package, string? executable, string osRelease, CommandRunner run)
    {
        // The trailing slash keeps /opt/<package>x from counting as /opt/<package>.
        var root = "/opt/" + package;
        if (executable == null || !executable.StartsWith(root + "/", StringComparison.Ordinal))
        {
            return null;
        }

        // The first tool that knows is the one that put it there, so the order matters only
        // when more than one is installed at all.
        var (status, names) = run("dpkg-query", ["-S", executable]);
        // Each dpkg-query line reads "pkg: path" and may list "a, b"; the text before the first
        // colon is the owner list.
        if (status == 0 && Owners(names.Split('\n').Select(line => line.Split(':')[0])).Contains(package))
        {
            return new InstalledPackage(PackageFormat.Deb, package);
        }

        (status, names) = run("rpm", ["-qf", "--queryformat", "%{NAME}\\n", executable]);
        // The queryformat prints one bare package name per line.
        if (status == 0 && Owners(names.Split('\n')).Contains(package))
        {
            // Both rpm families answer rpm -qf, so os-release decides which build fits.
            return new InstalledPackage(IsOpenSuse(osRelease) ? PackageFormat.RpmOpenSuse : PackageFormat.RpmFedora, package);
        }

        (status, names) = run("pacman", ["-Qqo", executable]);
        if (status == 0 && Owners(names.Split('\n')).Contains(package))
        {
            return new InstalledPackage(PackageFormat.Arch, package);
        }

        return null;
    }

    /// <summary>A line may name several owning packages, separated by commas.</summary>
    private static HashSet<string> Owners(IEnumerable<string> names) =>
        names.SelectMany(name => name.Split(','))
             .Select(name => name.Trim())
             .Where(name => name.Length > 0)
             .ToHashSet(StringComparer.Ordinal);

    /// <summary>Whether the OS is one of the openSUSE family, and so wants the .rpm the other one cannot install.</summary>
    public static bool IsOpenSuse(string osRelease)
    {
        // A null osRelease is read as empty and gives false.
        foreach (var line in (osRelease ?? "").Split('\n'))
        {
            int equals = line.IndexOf('=');
            // Keys must match exactly after trimming, so VERSION_ID and similar keys are ignored.
            if (equals >= 0 && line[..equals].Trim() is "ID" or "ID_LIKE")
            {
                // ID="opensuse-tumbleweed" and ID_LIKE="suse opensuse" both count.
                var ids = line[(equals + 1)..].Trim().Trim('"', '\'').Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // This is a case-insensitive substring test, so "opensuse-leap" and "suse" both
                // match.
                if (ids.Any(id => id.Contains("suse", StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The command that installs <paramref name="path"/>, elevated so that the authentication
    /// dialog appears, or null when the elevation tool or the package tool is not installed.
    /// </summary>
    public static (string Command, string[] Arguments)? InstallCommand(
        PackageFormat format, string path, string elevate, Func<string, string?> which)
    {
        // The default arm covers Arch and any other format.
        var tool = format switch
        {
            PackageFormat.Deb => ("apt", new[] { "install", "-y", path }),
            PackageFormat.RpmFedora => ("dnf", new[] { "install", "-y", path }),
            // zypper refuses an unsigned rpm unless told otherwise.
            PackageFormat.RpmOpenSuse => ("zypper", new[] { "--non-interactive", "install", "--allow-unsigned-rpm", path }),
            _ => ("pacman", new[] { "-U", "--noconfirm", path }),
        };

        // Both tools are resolved to absolute paths. The elevator becomes the command and the
        // installer its first argument, e.g. ("/usr/bin/pkexec", ["/usr/bin/apt", "install", "-y",
        // path]).
        if (which(elevate) is not { } elevator || which(tool.Item1) is not { } installer)
        {
            return null;
        }

        return (elevator, [installer, .. tool.Item2]);
    }

    /// <summary>Where the usual (root) tools live. Elevation tools strip $PATH, so they are looked up absolutely.</summary>
    public static string? Which(string program)
    {
        // These are searched in order and the first hit wins.
        foreach (var directory in new[] { "/usr/bin", "/bin", "/usr/sbin", "/sbin", "/run/wrappers/bin" })
        {
            var candidate = Path.Combine(directory, program);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Runs a tool found by <see cref="Which"/>, and says -1 when it is not there, fails to
    /// start or does not finish in time, so that "rpm is missing" and "this is not an rpm"
    /// are not the same answer.
    /// </summary>
    public static (int Status, string Output) Run(string program, IReadOnlyList<string> arguments)
    {
        if (Which(program) is not { } executable)
        {
            return (-1, "");
        }

        try
        {
            var info = new System.Diagnostics.ProcessStartInfo(executable)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var argument in arguments)
            {
                info.ArgumentList.Add(argument);
            }
            // LC_ALL=C keeps tool output untranslated, so the parsing in Detect holds in any
            // locale.
            info.Environment["LC_ALL"] = "C";

            using var process = System.Diagnostics.Process.Start(info)!;
            var output = process.StandardOutput.ReadToEndAsync();
            // Drain stderr too so a chatty error message cannot fill its pipe and hang us.
            _ = process.StandardError.ReadToEndAsync();
            // The tool gets 10 seconds; a tool still running after that is killed and reported as
            // -1.
            if (!process.WaitForExit(10 * 1000))
            {
                try
                {
                    // Kill can throw if the process has already exited; either way the answer is
                    // -1.
                    process.Kill();
                }
                catch (Exception)
                {
                }
                return (-1, "");
            }
            // Once the process has exited, its stdout reaches end of stream, so Result does not
            // wait long.
            return (process.ExitCode, output.Result);
        }
        catch (Exception)
        {
            return (-1, "");
        }
    }

    /// <summary>
    /// The kernel's release as the runtime reports it, or 0.0 where it is not available.
    /// </summary>
    public static Version KernelVersion()
    {
        var version = Environment.OSVersion.Version;
        // A major version of 0 is treated as "not reported".
        return version.Major > 0 ? version : new Version(0, 0);
    }
}
