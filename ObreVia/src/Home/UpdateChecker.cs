using System.Net;
using System.Net.Http.Headers;

namespace ObreVia.Home;

/// <summary>
/// Asks the update server whether a newer build is out: fetches the channel's manifest and reads
/// it with <see cref="UpdateManifest.Read"/>. No answer because the name of the server cannot be
/// looked up counts as offline; any other failure to get a readable manifest as failed.
/// </summary>
public sealed class UpdateChecker
{
    private readonly HttpClient _http;
    private readonly Uri? _manifest;
    private readonly Uri? _origin;

    /// <param name="server">the channel's folder, which a relative <paramref name="manifest"/> address is read against</param>
    /// <param name="origin">the site the manifest's links are relative to; null for the default one</param>
    public UpdateChecker(HttpClient http, Uri? server, Uri? manifest, Uri? origin)
    {
        _http = http;
        _manifest = manifest is null ? null : server is null || manifest.IsAbsoluteUri ? manifest : new Uri(server, manifest);
        _origin = origin;
    }

    public async Task<UpdateCheck> CheckAsync(Version current, Version kernel, CancellationToken stop)
    {
        if (_manifest is not { IsAbsoluteUri: true }) return new UpdateCheck(UpdateStatus.Failed, null, null);
        string text;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _manifest);
            // Always the manifest as it is now, not a copy kept on the way.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var response = await _http.SendAsync(request, stop).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.OK) return new UpdateCheck(UpdateStatus.Failed, null, null);
            text = await response.Content.ReadAsStringAsync(stop).ConfigureAwait(false);
        }
        catch (HttpRequestException error) when (error.HttpRequestError == HttpRequestError.NameResolutionError)
        {
            return new UpdateCheck(UpdateStatus.Offline, null, null);
        }
        catch (Exception error) when (error is HttpRequestException or IOException
                                          || (error is OperationCanceledException && !stop.IsCancellationRequested))
        {
            // A timeout comes as a cancellation that the caller did not ask for.
            return new UpdateCheck(UpdateStatus.Failed, null, null);
        }
        return UpdateManifest.Read(text, current, kernel, _origin);
    }
}
