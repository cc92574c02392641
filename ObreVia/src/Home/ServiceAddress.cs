namespace ObreVia.Home;

/// <summary>
/// Where the app's own services are asked: the review service, the update server and the
/// installation count. Their addresses are the app's own, unless <see cref="Variable"/> names
/// another server (e.g. <c>OBREVIA_SERVICES=http://127.0.0.1:8765</c>, the stand-in in
/// stubs/ServicesStandIn), which then answers every one of them at the same paths.
/// </summary>
public static class ServiceAddress
{
    /// <summary>The environment variable that points the services elsewhere.</summary>
    public const string Variable = "OBREVIA_SERVICES";

    /// <summary>The server named by <see cref="Variable"/>, or null when it names none (unset,
    /// empty or not an absolute http(s) address).</summary>
    public static Uri? StandIn { get; } =
        Uri.TryCreate(Environment.GetEnvironmentVariable(Variable), UriKind.Absolute, out var address)
        && (address.Scheme == Uri.UriSchemeHttp || address.Scheme == Uri.UriSchemeHttps)
            ? address : null;

    /// <summary>The address to use for <paramref name="address"/>: the same path on the stand-in
    /// when one is set, otherwise the address itself.</summary>
    public static Uri For(Uri address) => StandIn is { } server ? new Uri(server, address.PathAndQuery) : address;
}
