/*
 * Manages custom certificates for one Cloudflare zone. Each public method parses the target's
 * connection settings, builds its own bearer-authenticated HttpClient through Client, and calls
 * endpoints under that zone. TestConnectionAsync turns every failure into false. DiscoverAsync
 * maps each listed custom certificate to a Certificate entity. DeployAsync turns the stored PFX
 * into a PEM certificate and a PKCS#8 key, posts both, and raises an exception that carries the
 * API's first error message.
 */
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography.X509Certificates;

namespace QuavoTix.Infrastructure.Connectors;

// Cloudflare CDN — uploads a certificate as a zone's custom certificate over the
// Cloudflare API (POST /zones/{zoneId}/custom_certificates) with an API token.
public class CloudflareCdnConnector : ConnectorBase
{
    public override string Name => "Cloudflare CDN";
    public override TargetType Type => TargetType.CloudflareCdn;

    /// <summary>
    /// Each call gets a new client that the caller disposes with using. If ApiToken is missing, the
    /// header is sent as "Bearer " with no token.
    /// </summary>
    private HttpClient Client(TargetSystem t)
    {
        var cfg = Parse(t);
        // The trailing slash matters: a relative path like "zones/abc" resolves under "v4/"
        // instead of replacing the last segment.
        var http = new HttpClient { BaseAddress = new Uri("https://api.cloudflare.com/client/v4/") };
        http.DefaultRequestHeaders.Add("Authorization", "Bearer " + cfg.GetValueOrDefault("ApiToken", ""));
        return http;
    }

    public override async Task<bool> TestConnectionAsync(TargetSystem target, CancellationToken ct = default)
    {
        // The bare catch turns any exception into false, including network errors, malformed JSON,
        // a non-boolean "success" and cancellation.
        try
        {
            var cfg = Parse(target);
            var zone = cfg.GetValueOrDefault("ZoneId", "");
            // A blank ZoneId fails the test without making a network call.
            if (string.IsNullOrWhiteSpace(zone)) return false;
            using var http = Client(target);
            var r = await http.GetAsync($"zones/{zone}", ct);
            if (!r.IsSuccessStatusCode) return false;
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync(ct));
            // A 2xx status alone is not enough: the body's "success" flag must also be true.
            return doc.RootElement.TryGetProperty("success", out var s) && s.GetBoolean();
        }
        catch { return false; }
    }

    public override async Task<List<Certificate>> DiscoverAsync(TargetSystem target, CancellationToken ct = default)
    {
        var list = new List<Certificate>();
        var cfg = Parse(target);
        var zone = cfg.GetValueOrDefault("ZoneId", "");
        // Without a ZoneId, discovery returns an empty list, whereas DeployAsync throws in the
        // same case.
        if (string.IsNullOrWhiteSpace(zone)) return list;
        using var http = Client(target);
        var r = await http.GetAsync($"zones/{zone}/custom_certificates", ct);
        // A non-success status throws, so discovery errors reach the caller.
        r.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync(ct));
        if (!doc.RootElement.TryGetProperty("result", out var arr) || arr.ValueKind != JsonValueKind.Array) return list;

        foreach (var item in arr.EnumerateArray())
        {
            // Null and blank hosts are dropped, and the first remaining host names the entity.
            // Example: ["", "a.example.com", "b.example.com"] gives the name a.example.com and
            // SanDomains "a.example.com,b.example.com".
            var hosts = item.TryGetProperty("hosts", out var hs) && hs.ValueKind == JsonValueKind.Array
                ? hs.EnumerateArray().Select(x => x.GetString()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList()
                : new List<string?>();
            var name = hosts.Count > 0 ? hosts[0]! : "";
            // If expires_on is missing or unparseable, the expiry falls back to one year from now,
            // so the entry counts as Active.
            var notAfter = DateTime.UtcNow.AddYears(1);
            if (item.TryGetProperty("expires_on", out var e) && DateTime.TryParse(e.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var na))
                notAfter = na;
            var issuer = item.TryGetProperty("issuer", out var iss) ? iss.GetString() ?? "" : "";
            // The entity is Active while NotAfter is at or after the current UTC time. Without any
            // hosts, fixed placeholder Name and Subject values are used.
            list.Add(new Certificate
            {
                Name = string.IsNullOrEmpty(name) ? "cloudflare-custom-cert" : name,
                Subject = string.IsNullOrEmpty(name) ? "Cloudflare custom certificate" : $"CN={name}",
                SanDomains = string.Join(",", hosts!),
                Issuer = issuer,
                NotBefore = notAfter.AddDays(-90), // approximate
                NotAfter = notAfter,
                Status = notAfter >= DateTime.UtcNow ? CertificateStatus.Active : CertificateStatus.Expired,
                Source = "cloudflare"
            });
        }
        return list;
    }

    public override async Task DeployAsync(Certificate certificate, TargetSystem target, CancellationToken ct = default)
    {
        var cfg = Parse(target);
        var zone = cfg.GetValueOrDefault("ZoneId", "");
        // Deployment needs both a ZoneId and an existing PFX file, and fails before any request is
        // made.
        if (string.IsNullOrWhiteSpace(zone)) throw new InvalidOperationException("Cloudflare zoneId missing in connection settings.");
        if (string.IsNullOrEmpty(certificate.PfxPath) || !File.Exists(certificate.PfxPath))
            throw new InvalidOperationException("PFX not found for CDN upload.");

        // Exportable is required so the private key can be exported below as PKCS#8.
        using var pfx = new X509Certificate2(certificate.PfxPath, certificate.PfxPassword,
            X509KeyStorageFlags.Exportable);
        // Only the single certificate loaded from the PFX is exported; no chain certificates are
        // added.
        var certPem = PemUtil.Encode("CERTIFICATE", pfx.Export(X509ContentType.Cert));
        string keyPem;
        // Only RSA keys are supported: a PFX without an RSA private key throws here. The key
        // object is disposed right after export.
        using (var rsa = pfx.GetRSAPrivateKey() ?? throw new InvalidOperationException("PFX has no RSA private key."))
            keyPem = PemUtil.Encode("PRIVATE KEY", rsa.ExportPkcs8PrivateKey());

        using var http = Client(target);
        // The anonymous object's member names become the JSON property names exactly as written.
        var payload = JsonSerializer.Serialize(new { certificate = certPem, private_key = keyPem, bundle_method = "origin-rsa" });
        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        var r = await http.PostAsync($"zones/{zone}/custom_certificates", content, ct);
        // The message is the first entry of "errors", or the first 200 characters of the body if
        // it is not JSON. Trim drops the trailing space when there is no message, so a 403 with no
        // errors gives "Cloudflare upload failed (403)".
        if (!r.IsSuccessStatusCode)
        {
            var body = await r.Content.ReadAsStringAsync(ct);
            var message = "";
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("errors", out var errs) && errs.ValueKind == JsonValueKind.Array && errs.GetArrayLength() > 0)
                    message = errs[0].TryGetProperty("message", out var em) ? em.GetString() ?? "" : "";
            }
            catch (JsonException) { message = body.Length > 200 ? body[..200] : body; }
            throw new InvalidOperationException($"Cloudflare upload failed ({(int)r.StatusCode}) {message}".Trim());
        }
    }

    public override Task RemoveAsync(Certificate certificate, TargetSystem target, CancellationToken ct = default) => Task.CompletedTask;
}
