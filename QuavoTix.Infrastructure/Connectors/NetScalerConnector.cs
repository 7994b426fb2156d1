/*
 * Deploys certificates to a NetScaler appliance over its Nitro REST API, checks that the appliance
 * is reachable, and lists the certkeys already on it. Each public method builds its own HttpClient
 * from the target's settings through Client and disposes it when done. A deploy first uploads the
 * PEM chain and key under new file names. It then creates or updates the certkey that points at
 * them, and finally saves the running configuration. Discovery fetches the certkey list and hands
 * the JSON to ParseCertKeys, which does not touch the network.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;

namespace QuavoTix.Infrastructure.Connectors;

/// <summary>
/// Citrix NetScaler (ADC) via Nitro REST; client-SSL cert via /config/sslcertkey.
/// Signs in with the headers «X-NITRO-USER» and «X-NITRO-PASS».
/// </summary>
public class NetScalerConnector : ConnectorBase
{
    public override string Name => "Citrix NetScaler (ADC)";
    public override TargetType Type => TargetType.CitrixAdc;

    /// <summary>
    /// Settings come from Parse. When a setting is missing, Host falls back to an empty string on
    /// port 443, User to "nsroot" and Password to an empty string. The caller owns the returned
    /// client and must dispose it.
    /// </summary>
    static (HttpClient http, TrustPolicy.TlsGuard tls, Dictionary<string, string>) Client(TargetSystem t)
    {
        var s = Parse(t);
        var tls = TrustPolicy.Tls(s);
        var http = new HttpClient(tls.Handler)
        {
            BaseAddress = ConnectorHttp.BaseUri(s.GetValueOrDefault("Host", ""), 443),
            Timeout = TimeSpan.FromSeconds(60),
            DefaultRequestHeaders =
            {
                { "X-NITRO-USER", s.GetValueOrDefault("User", "nsroot") },
                { "X-NITRO-PASS", s.GetValueOrDefault("Password", "") },
            }
        };
        return (http, tls, s);
    }

    /// <summary>
    /// The anonymous object's property names are serialized exactly as written, so the wrapper name
    /// (sslcertkey, systemfile, nsconfig) becomes the JSON object key.
    /// </summary>
    static StringContent Json(object o) =>
        new(JsonSerializer.Serialize(o), Encoding.UTF8, "application/json");

    /// <summary>
    /// TestConnection pings Nitro /config/nsversion, a light endpoint.
    /// </summary>
    public override async Task<bool> TestConnectionAsync(TargetSystem target, CancellationToken ct = default)
    {
        var (http, tls, _) = Client(target);
        using (http)
        {
            // Returns true only for a 2xx response to the version endpoint.
            return (await ConnectorHttp.GuardAsync(tls, () => http.GetAsync("nitro/v1/config/nsversion", ct)))
                .IsSuccessStatusCode;
        }
    }

    public override async Task DeployAsync(Certificate certificate, TargetSystem target,
                                           CancellationToken ct = default)
    {
        // The PFX is split into PEM parts before any request is made; FullChain and Key are the
        // two uploads below.
        var parts = PemUtil.Split(certificate.PfxPath, certificate.PfxPassword);
        var (http, tls, s) = Client(target);
        string certKey = s.GetValueOrDefault("CertKeyName", "quavotix");
        // The stamp has 14 digits down to the second, so certkey "quavotix" yields names like
        // "quavotix-<stamp>.crt" and "quavotix-<stamp>.key".
        string stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        string certFile = certKey + "-" + stamp + ".crt", keyFile = certKey + "-" + stamp + ".key";
        using (http)
        {
            // 1) upload the files to the appliance (always new names with a timestamp)
            await ConnectorHttp.GuardAsync(tls, () => UploadAsync(http, certFile, parts.FullChain, ct));
            // Both files must be on the appliance before the certkey step, because the certkey
            // payload refers to them by bare file name.
            await UploadAsync(http, keyFile, parts.Key, ct);

            // 2) certkey there? update it if it exists, otherwise create it
            var get = await http.GetAsync("nitro/v1/config/sslcertkey/" + Uri.EscapeDataString(certKey), ct);
            var payload = new { sslcertkey = new { certkey = certKey, cert = certFile, key = keyFile, notify = "YES" } };
            HttpResponseMessage res;
            if (get.StatusCode == HttpStatusCode.NotFound)
                res = await http.PostAsync("nitro/v1/config/sslcertkey", Json(payload), ct);
            else
            {
                var upd = new { sslcertkey = new { certkey = certKey, cert = certFile, key = keyFile, notify = true } };
                res = await http.PostAsync("nitro/v1/config/sslcertkey?action=update", Json(upd), ct);
            }
            await ConnectorHttp.EnsureAsync(res, "NetScaler certkey " + certKey, ct);

            // 3) save the configuration (otherwise the change is lost at restart)
            await ConnectorHttp.EnsureAsync(
                await http.PostAsync("nitro/v1/config/nsconfig?action=save", Json(new { nsconfig = new { } }), ct),
                "NetScaler save config", ct);
        }
    }

    /// <summary>
    /// Uploads a PEM file via systemfile to /nsconfig/ssl/ on the appliance.
    /// </summary>
    static async Task<bool> UploadAsync(HttpClient http, string file, string pem, CancellationToken ct)
    {
        // The PEM text is encoded as ASCII bytes and then base64, and fileencoding tells Nitro to
        // decode it. Placing it in /nsconfig/ssl/ is what lets the certkey refer to the bare file
        // name.
        var payload = new
        {
            systemfile = new
            {
                filename = file,
                filecontent = Convert.ToBase64String(Encoding.ASCII.GetBytes(pem)),
                filelocation = "/nsconfig/ssl/",
                fileencoding = "BASE64"
            }
        };
        await ConnectorHttp.EnsureAsync(
            await http.PostAsync("nitro/v1/config/systemfile", Json(payload), ct),
            "NetScaler upload " + file, ct);
        return true;
    }

    public override async Task<List<Certificate>> DiscoverAsync(TargetSystem target, CancellationToken ct = default)
    {
        var (http, tls, _) = Client(target);
        using (http)
        {
            // The response body is parsed into a JsonDocument, which is disposed in the finally
            // block. This is possible because ParseCertKeys copies strings and dates out before it
            // returns.
            var root = JsonDocument.Parse(await ConnectorHttp.EnsureAsync(
                await ConnectorHttp.GuardAsync(tls, () => http.GetAsync("nitro/v1/config/sslcertkey", ct)), "NetScaler certkey list", ct));
            try { return ParseCertKeys(root.RootElement, target.Name, DateTime.UtcNow); }
            finally { root.Dispose(); }
        }
    }

    /// <summary>Nitro response → certificates (pure function). Expiry from clientcertnotafter,
    /// otherwise from daystoexpiration.</summary>
    public static List<Certificate> ParseCertKeys(JsonElement root, string targetName, DateTime utcNow)
    {
        var certs = new List<Certificate>();
        // A response without an sslcertkey array gives an empty list.
        if (!root.TryGetProperty("sslcertkey", out var arr)) return certs;
        foreach (JsonElement e in arr.EnumerateArray())
        {
            string name = e.TryGetProperty("certkey", out var c) ? (c.GetString() ?? "") : "";
            DateTime expiry;
            // Expiry falls back in order through three sources. With no parsable
            // clientcertnotafter and daystoexpiration 30, expiry is today's UTC midnight plus 30
            // days. With neither field, expiry is one year from utcNow, so the entry counts as
            // Active.
            if (e.TryGetProperty("clientcertnotafter", out var na) &&
                LinuxSshConnector.OpenSslDate(na.GetString() ?? "") is { } exp) expiry = exp;
            else if (e.TryGetProperty("daystoexpiration", out var d) && d.TryGetInt32(out var days))
                expiry = utcNow.Date.AddDays(days);
            else expiry = utcNow.AddYears(1);
            // Missing fields fall back: Subject to the certkey name, Issuer to an empty string and
            // NotBefore to utcNow. Notes combines target and certkey as "target:name".
            certs.Add(new Certificate
            {
                Name = name,
                Subject = e.TryGetProperty("subject", out var s) ? (s.GetString() ?? name) : name,
                Issuer = e.TryGetProperty("issuer", out var i) ? (i.GetString() ?? "") : "",
                NotBefore = e.TryGetProperty("clientcertnotbefore", out var nb) &&
                    LinuxSshConnector.OpenSslDate(nb.GetString() ?? "") is { } nbf ? nbf : utcNow,
                NotAfter = expiry,
                Status = expiry >= utcNow ? CertificateStatus.Active : CertificateStatus.Expired,
                Source = "netscaler",
                Notes = targetName + ":" + name
            });
        }
        return certs;
    }

    /// <summary>
    /// Removal sends no requests and completes at once.
    /// </summary>
    public override Task RemoveAsync(Certificate certificate, TargetSystem target, CancellationToken ct = default)
        => Task.CompletedTask; // the certkey and files are left on the appliance
}
