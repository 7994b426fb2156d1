/*
 * Orders certificates from GlobalSign Atlas and polls them until they are issued. Every public
 * call logs in first for a bearer token. SubmitAsync posts an order built from the CSR's public
 * key, then checks it once with the same token. A check yields a PEM bundle, a pending result or
 * an exception. CreateClient builds an HttpClient carrying a client certificate from the local
 * store.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Connectors;

namespace QuavoTix.Infrastructure.Services;

/// <summary>
/// GlobalSign Atlas REST v2 client: JSON login with API key + secret returns a
/// bearer token (sent on every call), mutual TLS uses the client certificate.
/// CSRs are SPKI-extracted and submitted in JSON. Base URL is configurable.
/// </summary>
public sealed class GlobalSignCa(HttpClient http, GlobalSignCa.Settings s) : ICommercialCa
{
    public sealed record Settings(string BaseUrl, string ApiKey, string ApiSecret, string ClientCertThumbprint);

    public string Source => "globalsign";
    public string DisplayName => "GlobalSign Atlas";
    /// <summary>
    /// Both the API key and the thumbprint must be non-empty, while the secret and base URL are not
    /// checked.
    /// </summary>
    public bool Enabled => s.ApiKey.Length > 0 && s.ClientCertThumbprint.Length > 0;

    /// <summary>
    /// An empty BaseUrl falls back to the built-in endpoint, and a trailing slash is dropped so
    /// paths like /login join cleanly.
    /// </summary>
    private string Base => (s.BaseUrl.Length > 0 ? s.BaseUrl : "https://emea.api.hvca.globalsign.com:8443/v2").TrimEnd('/');

    /// <summary>HttpClient with the client certificate bound from the store (LocalMachine MY, then CurrentUser;
    /// off Windows only CurrentUser MY exists).</summary>
    public static HttpClient CreateClient(string thumbprint)
    {
        var handler = new HttpClientHandler();
        // Stores are searched in order and the first match wins. If no store holds the thumbprint,
        // the client is returned without a certificate.
        foreach (var loc in OperatingSystem.IsWindows() ? new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser } : [StoreLocation.CurrentUser])
        {
            using var store = new X509Store(StoreName.My, loc);
            store.Open(OpenFlags.ReadOnly);
            var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint.Replace(" ", ""), false);
            if (found.Count > 0)
            {
                handler.ClientCertificates.Add(found[0]);
                break;
            }
        }
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
    }

    /// <summary>
    /// The client logs in with key and secret on every operation, and no token is kept between
    /// calls.
    /// </summary>
    private async Task<string> TokenAsync(CancellationToken ct)
    {
        var body = new JsonObject { ["api_key"] = s.ApiKey, ["api_secret"] = s.ApiSecret };
        using var resp = await http.PostAsync(Base + "/login", new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"), ct);
        var json = JsonNode.Parse(await ConnectorHttp.EnsureAsync(resp, "GlobalSign login", ct));
        return (string?)json?["access_token"] ?? throw new InvalidOperationException("GlobalSign: access_token missing");
    }

    public async Task<CaOrderStatus> SubmitAsync(string csrPem, string commonName, string[] sans, int validityDays, CancellationToken ct = default)
    {
        var req = CertificateRequest.LoadSigningRequestPem(csrPem, System.Security.Cryptography.HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
        // Only the CSR's SubjectPublicKeyInfo is sent, re-encoded as a PEM PUBLIC KEY block. The
        // subject and SANs come from the parameters instead.
        var pub = new string(System.Security.Cryptography.PemEncoding.Write("PUBLIC KEY", req.PublicKey.ExportSubjectPublicKeyInfo()));
        var now = DateTimeOffset.UtcNow;
        // Validity starts now and is clamped to 1 to 397 days, so 0 becomes 1 and 400 becomes 397.
        // Both bounds are sent as Unix seconds.
        var body = new JsonObject
        {
            ["validity"] = new JsonObject { ["not_before"] = now.ToUnixTimeSeconds(), ["not_after"] = now.AddDays(Math.Clamp(validityDays, 1, 397)).ToUnixTimeSeconds() },
            ["subject_dn"] = new JsonObject { ["common_name"] = commonName },
            ["san"] = new JsonObject { ["dns_names"] = new JsonArray(sans.Select(x => (JsonNode)x).ToArray()) },
            ["public_key"] = pub,
        };
        var token = await TokenAsync(ct);
        using var msg = new HttpRequestMessage(HttpMethod.Post, Base + "/certificates")
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await http.SendAsync(msg, ct);
        await ConnectorHttp.EnsureAsync(resp, "GlobalSign order", ct);
        // The order id is the last path segment of the Location header, so a Location ending in
        // certificates/abc123/ yields abc123.
        var id = resp.Headers.Location?.ToString().TrimEnd('/').Split('/').Last()
                 ?? throw new InvalidOperationException("GlobalSign: Location missing");
        return await CheckAsync(id, token, ct);
    }

    public async Task<CaOrderStatus> CheckAsync(string orderRef, CancellationToken ct = default)
        => await CheckAsync(orderRef, await TokenAsync(ct), ct);

    private async Task<CaOrderStatus> CheckAsync(string id, string token, CancellationToken ct)
    {
        using var msg = new HttpRequestMessage(HttpMethod.Get, Base + "/certificates/" + Uri.EscapeDataString(id));
        msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await http.SendAsync(msg, ct);
        var json = JsonNode.Parse(await ConnectorHttp.EnsureAsync(resp, "GlobalSign status", ct));
        // A missing status becomes an empty string, which ends up reported as pending.
        var status = ((string?)json?["status"] ?? "").ToUpperInvariant();
        if (status == "ISSUED")
        {
            var leaf = (string?)json?["certificate"];
            // An ISSUED response without a certificate falls through and is reported as pending.
            if (!string.IsNullOrEmpty(leaf))
            {
                var bundle = leaf;
                using var ic = await GetAsync(Base + "/trustchain", token, ct);
                // The trust chain is appended only when it loads as a JSON array; otherwise the
                // bundle holds just the leaf.
                if (ic.IsSuccessStatusCode && JsonNode.Parse(await ic.Content.ReadAsStringAsync(ct)) is JsonArray arr)
                    bundle += "\n" + string.Join("\n", arr.Select(c => (string?)c));
                return new CaOrderStatus(id, CaBundle.FromPem(bundle));
            }
        }
        // Only these three states throw, and any other status returns a null bundle so the caller
        // can poll again.
        if (status is "REVOKED" or "REJECTED" or "FAILED") throw new InvalidOperationException("GlobalSign: " + status);
        return new CaOrderStatus(id, null);
    }

    private Task<HttpResponseMessage> GetAsync(string url, string token, CancellationToken ct)
    {
        var msg = new HttpRequestMessage(HttpMethod.Get, url);
        msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return http.SendAsync(msg, ct);
    }
}
