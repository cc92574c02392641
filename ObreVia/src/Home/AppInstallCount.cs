using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

using ObreVia.Foundation;

namespace ObreVia.Home;

/// <summary>
/// Counts this installation once, with its random number and nothing else about the user, while
/// <see cref="Preferences.CountInstallation"/> allows it; and names the web pages for reviews and
/// ideas. A count that did not come through is tried again at the next start.
/// </summary>
public static class AppInstallCount
{
    /// <summary>Where installations are counted (or the same path on <see cref="ServiceAddress.StandIn"/>).</summary>
    public static readonly Uri Endpoint = ServiceAddress.For(new Uri("https://pdftools.example/api/v1/installs"));

    /// <summary>The reviews of the app on the web.</summary>
    public static Uri ReviewAddress { get; } = new("https://pdftools.example/pdf/reviews");

    /// <summary>Where ideas for the app are collected.</summary>
    public static Uri IdeaAddress { get; } = new("https://pdftools.example/pdf/ideas");

    /// <summary>The random number of this installation.</summary>
    public static string Id => Installation.Shared.Id;

    /// <summary>The transport in use. Tests substitute their own.</summary>
    internal static IInstallCountTransport Transport { get; set; } = new HttpTransport();

    /// <summary>Counts this installation in the background, unless it is counted already or the
    /// user has turned counting off.</summary>
    public static void Start() => _ = CountAsync(Preferences.Shared, Installation.Shared, Transport, CancellationToken.None);

    /// <summary>Sends the count when it is allowed and still due; true when it was taken.</summary>
    internal static async Task<bool> CountAsync(Preferences preferences, Installation installation,
        IInstallCountTransport transport, CancellationToken cancel)
    {
        if (!preferences.CountInstallation || installation.Counted) return false;
        var body = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["install"] = installation.Id,
            ["product"] = "pdf",
            ["platform"] = "linux",
        });
        int status;
        try
        {
            status = await transport.PostJsonAsync(Endpoint, body, cancel).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException)
        {
            return false;
        }
        // 409: the service has this number already, which is as good as counted now.
        if (status is (>= 200 and < 300) or 409)
        {
            installation.MarkCounted();
            return true;
        }
        return false;
    }

    /// <summary>POSTs over HTTP, with no cookies and a 20-second limit.</summary>
    private sealed class HttpTransport : IInstallCountTransport
    {
        private static readonly Lazy<HttpClient> Client = new(() =>
            new HttpClient(new SocketsHttpHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(20) });

        public async Task<int> PostJsonAsync(Uri address, string json, CancellationToken cancel)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, address)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            };
            request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true, NoCache = true };
            using var response = await Client.Value.SendAsync(request, cancel).ConfigureAwait(false);
            return (int)response.StatusCode;
        }
    }
}
