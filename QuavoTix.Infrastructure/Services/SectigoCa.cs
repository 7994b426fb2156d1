/*
 * Enrolls a CSR with Sectigo Certificate Manager and collects the issued chain. SubmitAsync posts
 * the enrollment, reads the returned sslId and calls CheckAsync right away. CheckAsync asks the
 * collect endpoint for the certificate and splits any PEM it gets through CaBundle.FromPem.
 * Responses that show the request is still being processed give a null certificate so that the
 * caller can poll again. Any other response throws.
 */
using System.Text;
using System.Text.Json.Nodes;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Connectors;

namespace QuavoTix.Infrastructure.Services;

/// <summary>
/// Sectigo Certificate Manager REST v1 (login/password/customerUri headers).
/// enroll → sslId → collect/{sslId}/x509 (PEM chain); "-1400"/"-183" = being processed.
/// </summary>
public sealed class SectigoCa(HttpClient http, SectigoCa.Settings s) : ICommercialCa
{
    public sealed record Settings(string BaseUrl, string CustomerUri, string Login, string Password,
        string OrgId, string CertType, string Term);
    public string Source => "sectigo";
    public string DisplayName => "Sectigo";
    /// <summary>
    /// The password isn't checked here; only the login, the customer URI and the org ID must be
    /// non-empty.
    /// </summary>
    public bool Enabled => s.Login.Length > 0 && s.CustomerUri.Length > 0 && s.OrgId.Length > 0;
    private string Base => (s.BaseUrl.Length > 0 ? s.BaseUrl : "https://cert-manager.com/api").TrimEnd('/');
    private HttpRequestMessage Req(HttpMethod m, string path, JsonNode? body = null)
    {
        var r = new HttpRequestMessage(m, Base + path);
        r.Headers.Add("login", s.Login);
        r.Headers.Add("password", s.Password);
        r.Headers.Add("customerUri", s.CustomerUri);
        if (body is not null) r.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        return r;
    }

    public async Task<CaOrderStatus> SubmitAsync(string csrPem, string commonName, string[] sans, int validityDays, CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["orgId"] = int.Parse(s.OrgId),
            ["csr"] = csrPem,
            ["certType"] = int.Parse(s.CertType.Length > 0 ? s.CertType : "0"),
            ["numberServers"] = 0, ["serverType"] = -1,
            ["term"] = int.TryParse(s.Term, out var term) && term > 0 ? term : Math.Clamp(validityDays, 1, 397),
            ["subjAltNames"] = string.Join(",", sans.Where(x => x != commonName)),
            ["comments"] = "QuavoTix",
        };
        using var resp = await http.SendAsync(Req(HttpMethod.Post, "/ssl/v1/enroll", body), ct);
        var json = JsonNode.Parse(await ConnectorHttp.EnsureAsync(resp, "Sectigo enroll", ct))!;
        var sslId = json["sslId"]?.ToString() ?? throw new InvalidOperationException("Sectigo: sslId missing");
        return await CheckAsync(sslId, ct);
    }

    public async Task<CaOrderStatus> CheckAsync(string orderRef, CancellationToken ct = default)
    {
        using var resp = await http.SendAsync(Req(HttpMethod.Get, "/ssl/v1/collect/" + orderRef + "/x509"), ct);
        // The body is read without EnsureAsync because a failed response may still carry the
        // processing codes checked below.
        var body = await resp.Content.ReadAsStringAsync(ct);
        // Success needs both a 2xx status and a PEM marker in the body.
        if (resp.IsSuccessStatusCode && body.Contains("BEGIN CERTIFICATE", StringComparison.Ordinal))
            return new(orderRef, CaBundle.FromPem(body));
        // -1400 / -183 / being processed → henüz hazır değil / not ready yet
        if (body.Contains("-1400") || body.Contains("-183") || body.Contains("being processed", StringComparison.OrdinalIgnoreCase) ||
            resp.StatusCode == System.Net.HttpStatusCode.Accepted)
            return new(orderRef, null);
        // Anything else is fatal; the message holds the status code and at most the first 400
        // characters of the body.
        throw new InvalidOperationException($"Sectigo collect başarısız / failed ({(int)resp.StatusCode}): {(body.Length > 400 ? body[..400] : body)}");
    }
}
