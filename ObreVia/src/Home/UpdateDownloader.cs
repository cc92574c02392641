using System.Net;
using System.Security.Cryptography;

namespace ObreVia.Home;

/// <summary>
/// Downloads an update package and refuses anything that is not exactly what the update file
/// offered: the wrong size here, and a bad signature in <see cref="UpdateSignature"/>.
/// </summary>
public sealed class UpdateDownloader
{
    /// <summary>How long the transfer may stay still before it is given up on.</summary>
    public static readonly TimeSpan Stall = TimeSpan.FromSeconds(60);

    private readonly HttpClient _http;
    private readonly byte[]? _publicKey;

    /// <summary>
    /// A null key is passed on to UpdateSignature.Verify as is; this class does not decide what a
    /// missing key means.
    /// </summary>
    public UpdateDownloader(HttpClient http, byte[]? publicKey = null)
    {
        _http = http;
        _publicKey = publicKey;
    }

    /// <summary>Downloads the package into <paramref name="folder"/> and returns its path.</summary>
    /// <remarks>
    /// The timeout is on silence rather than on the whole transfer: it is reset every time a
    /// piece arrives, so a slow link is allowed to finish while a dead one is not.
    /// </remarks>
    public async Task<string> DownloadAsync(
        UpdatePackage package, string folder,
        IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        // Linked to the caller's token, so either the caller cancelling or the silence timer
        // firing ends the request.
        using var stalled = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        stalled.CancelAfter(Stall);

        // ResponseHeadersRead lets the body be streamed piece by piece; the silence timer already
        // covers the wait for the headers.
        using var response = await _http
            .GetAsync(package.File, HttpCompletionOption.ResponseHeadersRead, stalled.Token)
            .ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.OK)
        {
            throw new HttpRequestException($"{package.File} answered {(int)response.StatusCode}.");
        }

        // Content-Length can be absent, as with a chunked body. The size is then checked only by
        // the read loop and the extra-byte probe below.
        var size = response.Content.Headers.ContentLength;
        if (size != null && size != package.Length)
        {
            throw new InvalidDataException("The package on the update server is not the one the update file describes.");
        }
        // An array is indexed by int, so this is checked before allocating.
        if (package.Length > int.MaxValue)
        {
            throw new InvalidDataException("The package is too large.");
        }

        // The buffer is sized from the length the update file offered, so the server cannot make
        // it grow.
        var data = new byte[package.Length];
        await using var stream = await response.Content.ReadAsStreamAsync(stalled.Token).ConfigureAwait(false);
        int received = 0;
        while (received < data.Length)
        {
            int read = await stream
                .ReadAsync(data.AsMemory(received), stalled.Token)
                .ConfigureAwait(false);
            // Zero means the body ended early. The size check below catches it.
            if (read == 0)
            {
                break;
            }
            received += read;
            // Reset the silence timeout each time data arrives.
            stalled.CancelAfter(Stall);
            // For example, 3,000,000 of 12,000,000 bytes reports 0.25.
            progress?.Report((double)received / data.Length);
        }

        // Accept only an exact match of the size: a short read or extra bytes both mean the
        // body is not the described package.
        if (received != data.Length || await stream.ReadAsync(new byte[1], stalled.Token).ConfigureAwait(false) != 0)
        {
            throw new InvalidDataException("The package on the update server is not the one the update file describes.");
        }

        if (!UpdateSignature.Verify(data, package, _publicKey))
        {
            throw new InvalidDataException("The package is not signed with the release key.");
        }

        // The folder is created only after the signature has passed, so a rejected package leaves
        // nothing on disk.
        Directory.CreateDirectory(folder);
        if (!OperatingSystem.IsWindows())
        {
            // The download area is accessible only to this user. On Windows the folder keeps its own ACL.
            File.SetUnixFileMode(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        // Keep the name from the server (without its path) when it is a plain file name of the
        // right type; otherwise fall back to a generic one.
        var extension = PackageFormats.Extension(package.Format);
        var name = Path.GetFileName(package.File.AbsolutePath);
        // Only ASCII letters, digits and . - _ + may appear. "app_2.1-1+x86.deb" is kept, while a
        // name with a space falls back to the generic name.
        if (name.Length == 0 || !name.EndsWith(extension, StringComparison.Ordinal) || name.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_' or '+')))
        {
            name = "update" + extension;
        }
        string path = Path.Combine(folder, name);
        // This uses the caller's token, not the silence timer, because the whole body is already
        // in memory.
        await File.WriteAllBytesAsync(path, data, cancel).ConfigureAwait(false);
        return path;
    }
}
