using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Services;
using System.Net.Http.Headers;
using System.Text.Json;

namespace QuavoTix.Infrastructure.Connectors;

public static class ConnectorHttp
{
    // Ensure a response succeeded; on failure surface the body (e.g. a Proxmox
    // error) + status instead of a bare status code.
    public static async Task<string> EnsureAsync(HttpResponseMessage r, string what, CancellationToken ct)
    {
        var body = await r.Content.ReadAsStringAsync(ct);
        if (!r.IsSuccessStatusCode)
            throw new InvalidOperationException($"{what} başarısız / failed ({(int)r.StatusCode}): {(body.Length > 400 ? body[..400] : body)}");
        return body;
    }

    // Wrap an HttpClient call: a request failure after the TLS guard rejected the
    // server certificate is rethrown as the guard's wrapped error.
    public static async Task<T> GuardAsync<T>(TrustPolicy.TlsGuard guard, Func<Task<T>> call)
    {
        try { return await call(); }
        catch (HttpRequestException e) when (guard.RejectedSha256 != null) { throw guard.Wrap(e); }
    }

    public static Uri BaseUri(string hostOrUrl, int defaultPort = 443)
    {
        var u = hostOrUrl.Trim().TrimEnd('/');
        // "host:port" keeps its port; a bare host gets the connector's default port.
        if (!u.Contains("://")) u = defaultPort == 443 || u.LastIndexOf(':') > u.LastIndexOf(']') ? "https://" + u : $"https://{u}:{defaultPort}";
        return new Uri(u + "/");
    }

    public static Certificate Entity(System.Security.Cryptography.X509Certificates.X509Certificate2 cert, string source, string notes)
    {
        var e = NetworkScanner.ToEntity(cert, notes);
        e.Source = source;
        return e;
    }

    public static System.Security.Cryptography.X509Certificates.X509Certificate2 FirstPem(string pem)
        => System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(pem);
}
