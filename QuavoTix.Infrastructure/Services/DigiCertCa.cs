/*
 * Orders TLS certificates from DigiCert CertCentral and fetches them. SubmitAsync posts an order
 * built from the CSR, the names and the validity. If the response already carries a chain, it
 * returns that chain; otherwise it hands over to CheckAsync. CheckAsync reads the order status
 * and, once the status is "issued", downloads the PEM bundle and splits it with CaBundle.FromPem.
 * A null certificate in the result means the order is still pending, so the caller polls
 * CheckAsync again with the same order id.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Connectors;

namespace QuavoTix.Infrastructure.Services;

/// <summary>
/// DigiCert CertCentral (REST v2). Auth: X-DC-DEVKEY.
/// order/certificate/{product} → id/status → "certificate/{id}/download/format/pem_all" →
/// PEM chain (leaf + intermediate). organization.id = organization ID.
/// </summary>
public sealed class DigiCertCa(HttpClient http, DigiCertCa.Settings s) : ICommercialCa
{
    public sealed record Settings(string BaseUrl, string ApiKey, string OrganizationId, string ProductNameId);
    public string Source => "digicert";
    public string DisplayName => "DigiCert";
    /// <summary>
    /// Only the API key and the organization ID must be set; the base URL and the product have
    /// defaults.
    /// </summary>
    public bool Enabled => s.ApiKey.Length > 0 && s.OrganizationId.Length > 0;
    private string Base => (s.BaseUrl.Length > 0 ? s.BaseUrl : "https://www.digicert.com/services/v2").TrimEnd('/');
    /// <summary>
    /// A new message is built for each call because an HttpRequestMessage can't be sent twice;
    /// every request carries the API key header.
    /// </summary>
    private HttpRequestMessage Req(HttpMethod m, string path, JsonNode? body = null)
    {
        var r = new HttpRequestMessage(m, Base + path);
        r.Headers.Add("X-DC-DEVKEY", s.ApiKey);
        r.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (body is not null) r.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        return r;
    }

    public async Task<CaOrderStatus> SubmitAsync(string csrPem, string commonName, string[] sans, int validityDays, CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["certificate"] = new JsonObject { ["common_name"] = commonName,
                ["dns_names"] = new JsonArray(sans.Where(x => x != commonName).Select(x => (JsonNode)x).ToArray()),
                ["csr"] = csrPem, ["signature_hash"] = "sha256",
                ["server_platform"] = new JsonObject { ["id"] = -1 } },   // generic
            ["organization"] = new JsonObject { ["id"] = int.Parse(s.OrganizationId) },
            ["order_validity"] = new JsonObject { ["days"] = Math.Clamp(validityDays, 1, 397) },
            ["payment_method"] = "balance",
            ["skip_approval"] = true,
        };
        var pid = s.ProductNameId.Length > 0 ? s.ProductNameId : "ssl_basic";
        using var resp = await http.SendAsync(Req(HttpMethod.Post, "/order/certificate/" + pid, body), ct);
        var json = JsonNode.Parse(await ConnectorHttp.EnsureAsync(resp, "DigiCert order", ct))!;
        var orderRef = json["id"]!.ToString();
        // Bazı ürünlerde sipariş anında onaylanıp cert dönebilir / some products return the cert immediately
        if (json["certificate_chain"] is JsonArray chainArr && chainArr.Count > 0)
            return new(orderRef, CaBundle.FromPem(string.Join("\n", chainArr.Select(c => (string?)c?["pem"]))));
        return await CheckAsync(orderRef, ct);
    }

    public async Task<CaOrderStatus> CheckAsync(string orderRef, CancellationToken ct = default)
    {
        using var resp = await http.SendAsync(Req(HttpMethod.Get, "/order/certificate/" + orderRef), ct);
        var json = JsonNode.Parse(await ConnectorHttp.EnsureAsync(resp, "DigiCert order status", ct))!;
        var status = (string?)json["status"] ?? "";
        // These statuses end the order and throw; any other status except "issued" returns a
        // pending result with no certificate.
        if (status is "rejected" or "canceled" or "revoked" or "expired")
            throw new InvalidOperationException($"DigiCert siparişi {status} / DigiCert order {status}");
        if (status != "issued") return new(orderRef, null);

        // The downloadable certificate id comes from the order, not the order id itself, and its
        // absence on an issued order is treated as an error.
        var certId = json["certificate"]?["id"]?.ToString()
            ?? throw new InvalidOperationException("DigiCert: certificate id missing");
        using var dl = await http.SendAsync(Req(HttpMethod.Get, "/certificate/" + certId + "/download/format/pem_all"), ct);
        return new(orderRef, CaBundle.FromPem(await ConnectorHttp.EnsureAsync(dl, "DigiCert download", ct)));
    }
}
