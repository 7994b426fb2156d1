/*
 * Connects the app to two cloud certificate stores, Azure Key Vault and AWS Certificate Manager.
 * Each connector can test a connection, deploy a certificate, and list what the store already
 * holds as Certificate entities. Every operation reads the target's settings, creates its own
 * HttpClient, and disposes that client when the operation ends. Key Vault receives the PFX file as
 * base64, while ACM receives PEM parts taken from it. RemoveAsync does nothing in either
 * connector.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Infrastructure.Cloud;

namespace QuavoTix.Infrastructure.Connectors;

/// <summary>Azure Key Vault certificate store.</summary>
public class AzureKeyVaultConnector : ConnectorBase
{
    /// <summary>
    /// Sent as the api-version query parameter on every Key Vault request built below.
    /// </summary>
    private const string ApiVersion = "7.4";

    public override string Name => "Azure Key Vault";
    public override TargetType Type => TargetType.AzureKeyVault;

    /// <summary>
    /// Creates a new HttpClient with a 60-second timeout, which the caller must dispose. Missing
    /// TenantId, ClientId, ClientSecret or VaultUrl settings become empty strings. VaultUrl is
    /// turned into a base URI with 443 as its default port.
    /// </summary>
    private static (HttpClient http, AzureToken token, Uri vault, Dictionary<string, string> config) Client(TargetSystem t)
    {
        var c = Parse(t);
        var token = new AzureToken(c.GetValueOrDefault("TenantId", ""), c.GetValueOrDefault("ClientId", ""),
            c.GetValueOrDefault("ClientSecret", ""));
        return (new HttpClient { Timeout = TimeSpan.FromSeconds(60) }, token,
            ConnectorHttp.BaseUri(c.GetValueOrDefault("VaultUrl", ""), 443), c);
    }

    /// <summary>Key Vault certificate names are letters, digits and dashes.</summary>
    public static string VaultName(string name)
    {
        // Each non-alphanumeric character becomes a dash, and dashes are then trimmed from both
        // ends. Runs of dashes are not collapsed, so "my.site_cert" gives "my-site-cert" and
        // "a..b" gives "a--b".
        var cleaned = new string(name.Select(ch => char.IsAsciiLetterOrDigit(ch) ? ch : '-').ToArray()).Trim('-');
        // A name with no usable characters, such as "**", falls back to "quavotix". Longer names
        // are cut to 127 characters.
        return cleaned.Length == 0 ? "quavotix" : cleaned[..Math.Min(cleaned.Length, 127)];
    }

    private static async Task<HttpResponseMessage> SendAsync(HttpClient http, AzureToken token,
        HttpRequestMessage req, CancellationToken ct)
    {
        // A bearer token for the Key Vault scope is requested before every send and set on this
        // request only.
        var bearer = await token.GetAsync(http, AzureToken.KeyVaultScope, ct);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        return await http.SendAsync(req, ct);
    }

    public override async Task<bool> TestConnectionAsync(TargetSystem target, CancellationToken ct = default)
    {
        var (http, token, vault, _) = Client(target);
        using (http)
        {
            // Any non-success status returns false, but exceptions thrown while getting the token
            // or sending the request still propagate.
            var r = await SendAsync(http, token,
                new HttpRequestMessage(HttpMethod.Get, new Uri(vault, $"certificates?api-version={ApiVersion}&maxresults=1")), ct);
            return r.IsSuccessStatusCode;
        }
    }

    public override async Task DeployAsync(Certificate certificate, TargetSystem target, CancellationToken ct = default)
    {
        // Deployment needs the PFX file on disk, so a missing path or file fails here before any
        // network call.
        if (string.IsNullOrEmpty(certificate.PfxPath) || !File.Exists(certificate.PfxPath))
        {
            throw new InvalidOperationException("PFX bulunamadı / PFX not found.");
        }

        var (http, token, vault, c) = Client(target);
        // A CertificateName setting overrides the certificate's own name, and either one is
        // cleaned by VaultName.
        var name = VaultName(c.GetValueOrDefault("CertificateName", certificate.Name));
        var b64 = Convert.ToBase64String(await File.ReadAllBytesAsync(certificate.PfxPath, ct));
        // The import body carries the PFX as base64 and its password, or "" when there is none.
        // Its policy marks the key exportable and the content as PKCS#12.
        var body = JsonSerializer.Serialize(new
        {
            value = b64,
            pwd = certificate.PfxPassword ?? "",
            policy = new { key_props = new { exportable = true }, secret_props = new { contentType = "application/x-pkcs12" } }
        });
        using (http)
        {
            var req = new HttpRequestMessage(HttpMethod.Post,
                new Uri(vault, $"certificates/{name}/import?api-version={ApiVersion}"))
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
            // The response goes through ConnectorHttp.EnsureAsync with a label that names the
            // certificate.
            await ConnectorHttp.EnsureAsync(await SendAsync(http, token, req, ct), $"Key Vault import {name}", ct);
        }
    }

    public override async Task<List<Certificate>> DiscoverAsync(TargetSystem target, CancellationToken ct = default)
    {
        var (http, token, vault, _) = Client(target);
        var list = new List<Certificate>();
        using (http)
        {
            // Only the first page of the listing is read, with up to 25 entries, and no further
            // pages are requested.
            var json = await ConnectorHttp.EnsureAsync(await SendAsync(http, token,
                new HttpRequestMessage(HttpMethod.Get, new Uri(vault, $"certificates?api-version={ApiVersion}&maxresults=25")), ct),
                "Key Vault certificate list", ct);
            using var doc = JsonDocument.Parse(json);
            foreach (var item in doc.RootElement.GetProperty("value").EnumerateArray().Take(100))
            {
                // Each item's id is an absolute URL, so it is used directly for one detail request
                // per certificate.
                var id = item.GetProperty("id").GetString()!;
                var detail = await ConnectorHttp.EnsureAsync(await SendAsync(http, token,
                    new HttpRequestMessage(HttpMethod.Get, id + $"?api-version={ApiVersion}"), ct),
                    "Key Vault certificate", ct);
                using var d = JsonDocument.Parse(detail);
                // Entries whose detail has no "cer" field are skipped.
                if (!d.RootElement.TryGetProperty("cer", out var cer))
                {
                    continue;
                }
                using var x = new System.Security.Cryptography.X509Certificates.X509Certificate2(Convert.FromBase64String(cer.GetString() ?? ""));

                // The 14 added to the index is the length of "/certificates/". An id ending in
                // "/certificates/web" on target "T" therefore gives "T:web".
                list.Add(ConnectorHttp.Entity(x, "keyvault", target.Name + ":" + id[(id.LastIndexOf("/certificates/", StringComparison.Ordinal) + 14)..]));
            }
        }
        return list;
    }

    /// <summary>
    /// Nothing is removed from the vault, and the returned task is already complete.
    /// </summary>
    public override Task RemoveAsync(Certificate certificate, TargetSystem target, CancellationToken ct = default)
        => Task.CompletedTask;
}

/// <summary>AWS Certificate Manager — ImportCertificate over SigV4-signed JSON.</summary>
public class AwsAcmConnector : ConnectorBase
{
    public override string Name => "AWS Certificate Manager";
    public override TargetType Type => TargetType.AwsAcm;

    private static Ctx Client(TargetSystem t)
    {
        var c = Parse(t);
        var region = c.GetValueOrDefault("Region", "us-east-1").Trim();
        return new Ctx(new HttpClient { Timeout = TimeSpan.FromSeconds(60) },
            new Uri($"https://acm.{region}.amazonaws.com/"), region,
            new AwsSigV4.Credentials(c.GetValueOrDefault("AccessKeyId", ""), c.GetValueOrDefault("SecretAccessKey", ""), null), c);
    }

    /// <summary>
    /// Serializes the body as JSON and sends it as a SigV4-signed POST, with the x-amz-target
    /// header naming the ACM action. The caller disposes the returned document.
    /// </summary>
    private static async Task<JsonDocument> CallAsync(Ctx x, string action, object body, CancellationToken ct)
    {
        var payload = JsonSerializer.Serialize(body);
        var json = await ConnectorHttp.EnsureAsync(await AwsSigV4.SendAsync(x.Http, HttpMethod.Post, x.Endpoint, payload,
            "application/x-amz-json-1.1", x.Region, "acm", x.Creds,
            new Dictionary<string, string> { ["x-amz-target"] = "CertificateManager." + action }, ct), "ACM " + action, ct);
        return JsonDocument.Parse(json);
    }

    /// <summary>ImportCertificate body from PEM parts (re-imports in place when an ARN is known).</summary>
    public static object ImportBody(PemUtil.PemParts parts, string arn)
    {
        // The certificate, key and chain are PEM text, which is ASCII-encoded and then
        // base64-encoded.
        var body = new Dictionary<string, string>
        {
            ["Certificate"] = Convert.ToBase64String(Encoding.ASCII.GetBytes(parts.Cert)),
            ["PrivateKey"] = Convert.ToBase64String(Encoding.ASCII.GetBytes(parts.Key)),
        };
        // The CertificateChain field is left out when there is no chain.
        if (parts.Chain.Length > 0)
        {
            body["CertificateChain"] = Convert.ToBase64String(Encoding.ASCII.GetBytes(parts.Chain));
        }
        // A blank or whitespace ARN leaves out CertificateArn, so ACM creates a new certificate
        // instead of replacing one.
        if (!string.IsNullOrWhiteSpace(arn))
        {
            body["CertificateArn"] = arn.Trim();
        }
        return body;
    }

    public override async Task<bool> TestConnectionAsync(TargetSystem target, CancellationToken ct = default)
    {
        var x = Client(target);
        using (x.Http)
        {
            // There is no false path: the method returns true once the call completes.
            using var _ = await CallAsync(x, "ListCertificates", new { MaxItems = 1 }, ct);
            return true;
        }
    }

    public override async Task DeployAsync(Certificate certificate, TargetSystem target, CancellationToken ct = default)
    {
        // The PFX is split into PEM parts before any network call is made.
        var parts = PemUtil.Split(certificate.PfxPath, certificate.PfxPassword);
        var x = Client(target);
        using (x.Http)
        {
            // Prefer re-import in place (stable ARN) when the issuance knows its ARN.
            var arn = x.Config.GetValueOrDefault("CertificateArn", "");
            // Without a configured ARN, the leaf's DNS name is used to look for an earlier import.
            if (arn.Length == 0)
            {
                using var leaf = ConnectorHttp.FirstPem(parts.Cert);
                // If nothing matches, arn becomes "", and ImportBody then performs a fresh import.
                arn = await FindImportedArnAsync(x, leaf.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.DnsName, false), ct) ?? "";
            }
            using var _ = await CallAsync(x, "ImportCertificate", ImportBody(parts, arn), ct);
        }
    }

    private static async Task<string?> FindImportedArnAsync(Ctx x, string? domain, CancellationToken ct)
    {
        // One request for up to 1000 summaries, and no further pages are read.
        using var doc = await CallAsync(x, "ListCertificates", new { MaxItems = 1000 }, ct);
        foreach (var s in doc.RootElement.GetProperty("CertificateSummaryList").EnumerateArray())
        {
            // Only summaries of type IMPORTED qualify; a missing Type counts as null. Domains are
            // compared ignoring case, and the first match wins.
            if ((s.TryGetProperty("Type", out var type) ? type.GetString() : null) == "IMPORTED"
                && string.Equals(s.GetProperty("DomainName").GetString(), domain, StringComparison.OrdinalIgnoreCase))
            {
                return s.GetProperty("CertificateArn").GetString();
            }
        }
        return null;
    }

    public override async Task<List<Certificate>> DiscoverAsync(TargetSystem target, CancellationToken ct = default)
    {
        var x = Client(target);
        var list = new List<Certificate>();
        using (x.Http)
        {
            // Reads up to 100 summaries, then makes one DescribeCertificate call per summary.
            using var doc = await CallAsync(x, "ListCertificates", new { MaxItems = 100 }, ct);
            foreach (var s in doc.RootElement.GetProperty("CertificateSummaryList").EnumerateArray())
            {
                var arn = s.GetProperty("CertificateArn").GetString()!;
                using var det = await CallAsync(x, "DescribeCertificate", new { CertificateArn = arn }, ct);
                list.Add(ParseDescribe(det.RootElement.GetProperty("Certificate"), target.Name));
            }
        }
        return list;
    }

    public static Certificate ParseDescribe(JsonElement c, string targetName)
    {
        // ACM dates are epoch seconds as a number and are scaled to milliseconds, so 1700000000.5
        // becomes 1700000000500. A missing or non-numeric field yields null.
        DateTime? Epoch(JsonElement o, string p)
            => o.TryGetProperty(p, out var v) && v.TryGetDouble(out var d)
                ? DateTimeOffset.FromUnixTimeMilliseconds((long)(d * 1000)).UtcDateTime : null;
        var domain = c.GetProperty("DomainName").GetString() ?? "";
        // A missing NotAfter defaults to one year from now, and Status is set by comparing
        // NotAfter with the current UTC time.
        var notAfter = Epoch(c, "NotAfter") ?? DateTime.UtcNow.AddYears(1);
        return new Certificate
        {
            Name = domain,
            Subject = c.TryGetProperty("Subject", out var s) ? s.GetString() ?? "CN=" + domain : "CN=" + domain,
            SanDomains = c.TryGetProperty("SubjectAlternativeNames", out var sa)
                ? string.Join(",", sa.EnumerateArray().Select(v => v.GetString())) : null,
            Issuer = c.TryGetProperty("Issuer", out var i) ? i.GetString() ?? "" : "",
            SerialNumber = c.TryGetProperty("Serial", out var sn) ? sn.GetString()?.Replace(":", "").ToUpperInvariant() : null,
            NotBefore = Epoch(c, "NotBefore") ?? DateTime.UtcNow,
            NotAfter = notAfter,
            Status = notAfter >= DateTime.UtcNow ? CertificateStatus.Active : CertificateStatus.Expired,
            Source = "acm",
            Notes = targetName + ":" + c.GetProperty("CertificateArn").GetString()
        };
    }

    public override Task RemoveAsync(Certificate certificate, TargetSystem target, CancellationToken ct = default)
        => Task.CompletedTask;

    /// <summary>
    /// Holds the state for one call. The caller disposes Http, and Config keeps the parsed settings
    /// for lookups such as CertificateArn.
    /// </summary>
    private sealed record Ctx(HttpClient Http, Uri Endpoint, string Region, AwsSigV4.Credentials Creds, Dictionary<string, string> Config);
}
