using System.Net;
using System.Net.Sockets;
using DnsClient;

namespace QuavoTix.Web.Services;

/// <summary>
/// The built-in ACME server's challenge checks. http-01 fetches
/// <c>http://&lt;domain&gt;/.well-known/acme-challenge/&lt;token&gt;</c> (on port <c>AcmeServer:HttpPort</c>
/// when set, else 80); dns-01 reads the TXT records of <c>_acme-challenge.&lt;domain&gt;</c> from
/// <c>AcmeServer:DnsServer</c> (<c>host</c> or <c>host:port</c>; the system's resolvers when blank).
/// Each returns an empty string when the domain answered as expected, else why not.
/// </summary>
public sealed class AcmeChallengeValidator(IHttpClientFactory http, IConfiguration cfg) : IAcmeChallengeValidator
{
    public async Task<string> HttpAsync(string domain, string token, string keyAuthorization)
    {
        var port = cfg["AcmeServer:HttpPort"] is { Length: > 0 } p ? ":" + p.Trim() : "";
        var url = $"http://{domain}{port}/.well-known/acme-challenge/{token}";
        try
        {
            using var client = http.CreateClient();
            client.Timeout = TimeSpan.FromSeconds(15);
            using var r = await client.GetAsync(url);
            var body = (await r.Content.ReadAsStringAsync()).Trim();
            if (r.IsSuccessStatusCode && body == keyAuthorization) return "";
            return $"{url}: {(int)r.StatusCode} {(body.Length > 100 ? body[..100] : body)}";
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return $"{url}: {e.Message}"; }
    }

    public async Task<string> DnsAsync(string domain, string digest)
    {
        var name = "_acme-challenge." + domain;
        try
        {
            var options = Server(cfg["AcmeServer:DnsServer"]) is { } server ? new LookupClientOptions(server) : new LookupClientOptions();
            options.UseCache = false;
            var result = await new LookupClient(options).QueryAsync(name, QueryType.TXT);
            return result.Answers.TxtRecords().Any(t => t.Text.Contains(digest)) ? "" : $"{name}: TXT {digest} bulunamadı / not found";
        }
        catch (Exception e) when (e is DnsResponseException or SocketException or FormatException) { return $"{name}: {e.Message}"; }
    }

    private static IPEndPoint? Server(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        if (IPEndPoint.TryParse(s, out var ep)) return ep.Port == 0 ? new IPEndPoint(ep.Address, 53) : ep;
        var i = s.LastIndexOf(':');
        var (host, port) = i > 0 ? (s[..i], int.Parse(s[(i + 1)..])) : (s, 53);
        return new IPEndPoint(Dns.GetHostAddresses(host)[0], port);
    }
}
