namespace Tellario.Core.Infrastructure;

/// <summary>The HttpClient the engine owns, for the licence check and updates.</summary>
public static class TellarioHttp
{
    /// <summary>Names a stand-in for tellario.example (e.g. http://127.0.0.1:8750); unset, requests go to tellario.example.</summary>
    public const string ServerVariable = "TELLARIO_SERVER";

    private const string Host = "tellario.example";

    /// <summary>A client with Tellario's User-Agent and a 60 s timeout. When <see cref="ServerVariable"/> holds an absolute
    /// http(s) address, every request for tellario.example is sent there instead (path and query kept).</summary>
    public static HttpClient CreateClient()
    {
        HttpMessageHandler handler = new SocketsHttpHandler();
        if (Uri.TryCreate(Environment.GetEnvironmentVariable(ServerVariable), UriKind.Absolute, out Uri? server)
            && (server.Scheme == Uri.UriSchemeHttp || server.Scheme == Uri.UriSchemeHttps))
        {
            handler = new StandInHandler(server) { InnerHandler = handler };
        }

        var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Tellario/" + AppVersion.Current);
        return client;
    }

    private sealed class StandInHandler(Uri server) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.RequestUri is { } uri && string.Equals(uri.Host, Host, StringComparison.OrdinalIgnoreCase))
            {
                request.RequestUri = new UriBuilder(uri) { Scheme = server.Scheme, Host = server.Host, Port = server.Port }.Uri;
            }
            return base.SendAsync(request, cancellationToken);
        }
    }
}
