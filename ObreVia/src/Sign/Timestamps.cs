using System.Net.Http.Headers;
using ObreVia.Foundation;
using ObreVia.Resources;

namespace ObreVia.Sign;

/// <summary>
/// The timestamp server a signature asks for the time: the servers offered, the user's choice
/// among them (a view of <see cref="Preferences.TimestampsEnabled"/> and
/// <see cref="Preferences.TimestampServer"/>), and the RFC 3161 request over HTTP.
/// </summary>
public static class Timestamps
{
    /// <summary>A timestamp server as offered in the settings.</summary>
    public sealed record Server(string Name, string Url);

    /// <summary>Free public RFC 3161 servers; the first is the one used until the user picks another.</summary>
    public static Server[] Servers { get; } =
    [
        new("DigiCert", "http://timestamp.digicert.com"),
        new("Sectigo", "http://timestamp.sectigo.com"),
        new("GlobalSign", "http://timestamp.globalsign.com/tsa/r6advanced1"),
        new("Entrust", "http://timestamp.entrust.net/TSS/RFC3161sha2TS"),
        new("FreeTSA", "https://freetsa.org/tsr"),
    ];

    /// <summary>Whether a new certificate signature asks for a timestamp unless told otherwise.</summary>
    public static bool IsEnabled
    {
        get => Preferences.Shared.TimestampsEnabled;
        set => Preferences.Shared.TimestampsEnabled = value;
    }

    /// <summary>The address asked; an empty setting means the first server of the list.</summary>
    public static string ServerUrl
    {
        get => Preferences.Shared.TimestampServer is { Length: > 0 } url ? url : Servers[0].Url;
        set => Preferences.Shared.TimestampServer = value;
    }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Sends an RFC 3161 <c>TimeStampReq</c> to <see cref="ServerUrl"/> and returns its
    /// <c>TimeStampResp</c>. Runs on a worker thread, while signing.
    /// </summary>
    /// <exception cref="IOException">The server can't be reached, or gave no timestamp answer;
    /// the message says which, in words for the user.</exception>
    public static byte[] Answer(byte[] request) => Answer(request, ServerUrl);

    internal static byte[] Answer(byte[] request, string url)
    {
        var message = new HttpRequestMessage(HttpMethod.Post, url) { Content = new ByteArrayContent(request) };
        message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/timestamp-query");
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/timestamp-reply"));
        HttpResponseMessage response;
        try
        {
            response = Http.Send(message);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            throw new IOException(Strings.Timestamp_Unreachable, error);
        }
        using (response)
        {
            // Anything but a timestamp reply (an error page, a redirect to a web site) is no answer.
            if (!response.IsSuccessStatusCode
                || response.Content.Headers.ContentType?.MediaType is not ("application/timestamp-reply" or "application/timestamp-response"))
                throw new IOException(Strings.Timestamp_NoAnswer);
            using var body = response.Content.ReadAsStream();
            using var copy = new MemoryStream();
            body.CopyTo(copy);
            return copy.Length > 0 ? copy.ToArray() : throw new IOException(Strings.Timestamp_NoAnswer);
        }
    }
}
