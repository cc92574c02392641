using System.ComponentModel;
using System.Diagnostics;

namespace ObreVia.Sign;

/// <summary>
/// Finding the PKCS#11 modules installed on the machine.
/// </summary>
internal static class Pkcs11Modules
{
    public const string Variable = "OBREVIA_PKCS11_MODULE";

    public static readonly string[] ModuleFolders =
    [
        "/usr/lib/x86_64-linux-gnu/pkcs11",
        "/usr/lib64/pkcs11",
        "/usr/lib/pkcs11",
        "/usr/local/lib/pkcs11",
        // NixOS
        "/run/current-system/sw/lib/pkcs11",
        "/usr/lib/x86_64-linux-gnu",
        "/usr/lib64",
        "/usr/lib",
        "/usr/local/lib",
        "/run/current-system/sw/lib",
    ];

    public static readonly string[] CommonPaths =
    [
        "/usr/lib/x86_64-linux-gnu/opensc-pkcs11.so",
        "/usr/lib64/opensc-pkcs11.so",
        "/usr/lib/opensc-pkcs11.so",
        "/usr/lib/x86_64-linux-gnu/pkcs11/opensc-pkcs11.so",
        "/usr/lib64/pkcs11/opensc-pkcs11.so",
        "/usr/lib/pkcs11/opensc-pkcs11.so",
        "/run/current-system/sw/lib/opensc-pkcs11.so",
    ];

    /// <summary>
    /// Folders holding <c>.module</c> files, in order of preference.
    /// </summary>
    /// <remarks>
    /// An empty <c>$XDG_CONFIG_HOME</c> counts as unset and falls back to
    /// <c>~/.config</c>.
    /// </remarks>
    public static IEnumerable<string> ConfigFolders()
    {
        var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var config = !string.IsNullOrEmpty(xdg)
            ? xdg
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");

        return
        [
            Path.Combine(config, "pkcs11", "modules"),
            "/etc/pkcs11/modules",
            "/usr/share/p11-kit/modules",
        ];
    }

    /// <returns>Full paths to the modules, best first.</returns>
    public static IReadOnlyList<string> Find()
    {
        // When the variable is set, it overrides every search: a missing file gives an empty list,
        // not a fallback.
        var environment = Environment.GetEnvironmentVariable(Variable);
        if (!string.IsNullOrEmpty(environment))
            return File.Exists(environment) ? [environment] : [];

        return Find(ConfigFolders(), ListModules(), ModuleFolders, CommonPaths);
    }

    /// <summary>
    /// Asks <c>p11-kit list-modules</c> for the modules it would load.
    /// </summary>
    /// <returns>Its output, or null when it is missing, fails or takes too long.</returns>
    private static string? ListModules()
    {
        // p11-kit is looked up on PATH by hand, so a missing program gives null and does not
        // throw.
        var exe = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(':', StringSplitOptions.RemoveEmptyEntries)
            .Select(folder => Path.Combine(folder, "p11-kit"))
            .FirstOrDefault(File.Exists);
        if (exe == null) return null;

        try
        {
            using var process = Process.Start(new ProcessStartInfo(exe, "list-modules")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            });
            if (process == null) return null;

            var output = process.StandardOutput.ReadToEndAsync();
            // Stderr is drained as well so that a child writing a lot to it cannot block on a full
            // pipe.
            process.StandardError.ReadToEndAsync();
            // The wait is capped at five seconds so that a hung p11-kit cannot stall the search.
            if (!process.WaitForExit(5000))
            {
                // The process may exit between the timeout and the kill.
                try { process.Kill(); } catch (InvalidOperationException) { }
                return null;
            }
            return output.Result;
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Config-folder files, then the paths that <c>p11-kit list-modules</c>
    /// prints, then the common paths.
    /// </summary>
    public static List<string> Find(
        IEnumerable<string> configFolders, string? listModules, IReadOnlyList<string> moduleFolders, IEnumerable<string> commonPaths)
    {
        var candidates = new List<string>();
        var fileNames = new HashSet<string>(StringComparer.Ordinal);

        foreach (var folder in configFolders)
        {
            if (!Directory.Exists(folder)) continue;
            // The files are read in ordinal order, so the result is the same on every run.
            foreach (var file in Directory.EnumerateFiles(folder, "*.module").Order(StringComparer.Ordinal))
            {
                // The first folder in the list wins, so a user file overrides a system file with
                // the same name.
                if (!fileNames.Add(Path.GetFileName(file))) continue; // the first folder wins
                try
                {
                    var path = ParseModuleFile(File.ReadAllText(file));
                    if (path != null) candidates.Add(path);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        if (listModules != null) candidates.AddRange(ParseListModules(listModules));
        candidates.AddRange(commonPaths);

        var result = new List<string>();
        var resolved = new HashSet<string>(StringComparer.Ordinal);
        foreach (var candidate in candidates)
        {
            var path = Resolve(candidate, moduleFolders);
            // Duplicates are judged by the final link target, so two symlinks to one library give
            // one entry; the first one found keeps its place and its path as given.
            if (path == null || IsTrustOrProxy(path) || !resolved.Add(RealPath(path))) continue;
            result.Add(path);
        }
        return result;
    }

    /// <summary>
    /// The module paths in the output of <c>p11-kit list-modules</c>.
    /// </summary>
    /// <remarks>
    /// Indented <c>path:</c> lines, and header lines whose value is an
    /// absolute path or ends in <c>.so</c>.
    /// </remarks>
    public static IEnumerable<string> ParseListModules(string output)
    {
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.TrimEnd();
            if (line.Length == 0) continue;
            // Indentation separates a module's property lines from its header line.
            var indented = char.IsWhiteSpace(line[0]);
            var sep = line.IndexOf(':');
            if (sep <= 0) continue;
            var key = line[..sep].Trim();
            var value = line[(sep + 1)..].Trim();

            if (indented)
            {
                if (key == "path" && value.Length > 0) yield return value;
                continue;
            }
            // A non-indented module: line is not a module header and is skipped.
            if (key == "module") continue;
            if (!value.StartsWith('/') && !value.EndsWith(".so", StringComparison.Ordinal)) continue;
            yield return value;
        }
    }

    /// <param name="text">A <c>.module</c> file.</param>
    /// <returns>
    /// The <c>module:</c> path, when <c>enable-in</c> and <c>disable-in</c>
    /// do not exclude <paramref name="program"/>, <c>remote</c> is not set
    /// and <c>trust-policy</c> is not yes.
    /// </returns>
    public static string? ParseModuleFile(string text, string program = "ObreVia")
    {
        string[] Programs(string value) => value.Split([',', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries);

        string? path = null;
        var enabled = true;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            var sep = line.IndexOf(':');
            if (sep <= 0) continue;
            // Keys are compared without regard to case; values keep their case.
            var key = line[..sep].Trim().ToLowerInvariant();
            var value = line[(sep + 1)..].Trim();

            switch (key)
            {
                case "module":
                    path = value;
                    break;
                case "remote":
                // remote disables the module whatever its value; trust-policy does so only when it
                // is yes or true.
                case "trust-policy" when Affirmative(value):
                case "disable-in" when Programs(value).Contains(program, StringComparer.OrdinalIgnoreCase):
                // An enable-in list that leaves this program out disables the module; a later
                // module: line does not re-enable it.
                case "enable-in" when !Programs(value).Contains(program, StringComparer.OrdinalIgnoreCase):
                    enabled = false;
                    break;
            }
        }
        // A file with no module: line, or an empty one, gives null.
        return enabled && !string.IsNullOrEmpty(path) ? path : null;
    }

    public static string? Resolve(string module, IReadOnlyList<string> moduleFolders)
    {
        // Absolute: used as-is; a missing file is skipped.
        if (Path.IsPathRooted(module)) return File.Exists(module) ? module : null;

        // Bare name: looked up in the module folders.
        foreach (var folder in moduleFolders)
        {
            var path = Path.Combine(folder, module);
            if (File.Exists(path)) return path;
        }
        return null;
    }

    /// <summary>
    /// Trust-store modules and p11-kit's proxy and client modules, which are
    /// not signing tokens of their own.
    /// </summary>
    public static bool IsTrustOrProxy(string path)
    {
        var name = Path.GetFileName(path);
        return name.Contains("p11-kit-trust", StringComparison.Ordinal)
            || name.Contains("nssckbi", StringComparison.Ordinal)
            || name.Contains("p11-kit-proxy", StringComparison.Ordinal)
            || name.StartsWith("p11-kit-client", StringComparison.Ordinal);
    }

    private static string RealPath(string path)
    {
        try
        {
            // If the link cannot be read, the path as given is used for the duplicate check.
            return new FileInfo(path).ResolveLinkTarget(returnFinalTarget: true)?.FullName
                ?? Path.GetFullPath(path);
        }
        catch (IOException) { return path; }
    }

    /// <summary>
    /// The match is exact and case-sensitive, so "Yes" does not count.
    /// </summary>
    private static bool Affirmative(string value) => value is "yes" or "true";
}
