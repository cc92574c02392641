namespace ObreVia.Home;

/// <summary>A child process's exit and captured output.</summary>
public delegate (int Status, string Output) CommandRunner(string program, IReadOnlyList<string> arguments);

/// <summary>
/// The package formats updates are delivered in.
/// </summary>
public enum PackageFormat { Deb, RpmFedora, RpmOpenSuse, Arch }

/// <summary>The check's result.</summary>
public enum UpdateStatus { UpToDate, Available, Offline, Failed }

/// <summary>The install metric's primitive.</summary>
public interface IInstallCountTransport
{
    /// <summary>POSTs the JSON body to the URL and returns the HTTP status.</summary>
    Task<int> PostJsonAsync(Uri address, string json, CancellationToken cancel);
}
