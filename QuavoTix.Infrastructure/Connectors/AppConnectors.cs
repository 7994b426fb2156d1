/*
 * Connectors that push a certificate stored as a PFX file to F5 BIG-IP and Fortigate devices
 * through their REST management APIs, and list the certificates already on those devices. Each
 * operation builds a fresh HttpClient from the target's settings map and a TrustPolicy TLS guard.
 * When the guard has recorded a rejected server certificate, the HTTP error is replaced by the
 * guard's wrapped exception. The F5 path splits the PFX into PEM parts, uploads them, installs
 * them as crypto objects and can bind them to a client-ssl profile. The Fortigate path imports the
 * PFX itself. Both RemoveAsync methods are no-ops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;

namespace QuavoTix.Infrastructure.Connectors;

/// F5 BIG-IP connector (iControl REST): uploads and installs the certificate, key and chain,
/// optionally binds them to a client-ssl profile, and lists the device's certificates.
public class F5BigIpConnector : ConnectorBase
{
    public override string Name => "F5 BIG-IP";
    public override TargetType Type => TargetType.F5BigIp;

    /// HttpClient factory: Host is host[:port] of the management interface (default 443),
    /// User/Password are Basic authentication (iControl REST).
    private static (HttpClient http, TrustPolicy.TlsGuard guard, Dictionary<string, string> p) Client(TargetSystem t)
    {
        // Parse turns the target's settings into a key/value map. A missing Host becomes an empty
        // string, and BaseUri receives 443 as the default port.
        var p = Parse(t);
        var host = p.GetValueOrDefault("Host", "");
        var guard = TrustPolicy.Tls(p);
        var http = new HttpClient(guard.Handler)
        {
            BaseAddress = ConnectorHttp.BaseUri(host, 443),
            Timeout = TimeSpan.FromSeconds(60)
        };
        // The Basic credential is "user:password" encoded as UTF-8 and then Base64. User defaults
        // to admin and Password to an empty string.
        var auth = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{p.GetValueOrDefault("User", "admin")}:{p.GetValueOrDefault("Password", "")}"));
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", auth);
        return (http, guard, p);
    }


    /// BIG-IP object name: the certificate name with unsafe characters replaced, plus a UTC timestamp.
    public static string ObjectName(Certificate cert, DateTime utcNow)
    {
        // Characters other than letters, digits, '-', '.' and '_' become '_', so "web site*1"
        // becomes "web_site_1". An empty Name becomes "certificate".
        var n = new string((cert.Name.Length > 0 ? cert.Name : "certificate")
            .Select(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_' ? ch : '_').ToArray());
        // The timestamp has minute resolution, so two deploys of the same certificate within one
        // minute produce the same object name.
        return $"quavotix_{n}_{utcNow:yyyyMMddHHmm}";
    }

    public override async Task<bool> TestConnectionAsync(TargetSystem target, CancellationToken ct = default)
    {
        var (http, guard, _) = Client(target);
        using (http)
        {
            // The result is just the success status of the version endpoint, checked with the
            // configured credentials.
            var r = await ConnectorHttp.GuardAsync(guard, () => http.GetAsync("mgmt/tm/sys/version", ct));
            return r.IsSuccessStatusCode;
        }
    }

    public override async Task DeployAsync(Certificate certificate, TargetSystem target, CancellationToken ct = default)
    {
        // The PFX is split into Cert, Key and Chain PEM strings before any client is created, so
        // PFX or password errors are raised before the device is contacted.
        var parts = PemUtil.Split(certificate.PfxPath, certificate.PfxPassword);
        var (http, guard, p) = Client(target);
        var partition = p.GetValueOrDefault("Partition", "Common");
        var name = ObjectName(certificate, DateTime.UtcNow);
        using (http)
        {
            // Only this first request goes through GuardAsync. The later uploads and installs call
            // EnsureAsync directly.
            await ConnectorHttp.GuardAsync(guard, () => UploadAsync(http, name + ".crt", parts.Cert, ct));
            await UploadAsync(http, name + ".key", parts.Key, ct);
            // The installs must come after the uploads because they read the uploaded files by
            // name. The cert and the key share one object name in separate crypto collections.
            await InstallAsync(http, "cert", name, name + ".crt", partition, ct);
            await InstallAsync(http, "key", name, name + ".key", partition, ct);

            // An empty Chain skips the chain upload and install. The chain object carries the
            // "-chain" suffix.
            var hasChain = parts.Chain.Length > 0;
            if (hasChain)
            {
                await UploadAsync(http, name + "-chain.crt", parts.Chain, ct);
                await InstallAsync(http, "cert", name + "-chain", name + "-chain.crt", partition, ct);
            }

            var profile = p.GetValueOrDefault("ClientSslProfile", "");
            if (profile.Length > 0)
            {
                // With no chain, chainRef is an empty string.
                var chainRef = hasChain ? $"/{partition}/{name}-chain" : "";
                // The PATCH sends a certKeyChain array with a single entry named "default". With
                // partition Common and profile "myssl", the URL is
                // mgmt/tm/ltm/profile/client-ssl/~Common~myssl.
                var body = JsonSerializer.Serialize(new { certKeyChain = new[] { new { name = "default", cert = $"/{partition}/{name}", key = $"/{partition}/{name}", chain = chainRef } } });
                await ConnectorHttp.EnsureAsync(await http.PatchAsync(
                        "mgmt/tm/ltm/profile/client-ssl/~" + partition + "~" + profile,
                        new StringContent(body, Encoding.UTF8, "application/json"), ct),
                    "BIG-IP client-ssl " + profile, ct);
            }
        }
    }

    private static async Task<bool> UploadAsync(HttpClient http, string file, string pem, CancellationToken ct)
    {
        // PEM text is ASCII, so ASCII encoding gives one byte per character.
        var bytes = Encoding.ASCII.GetBytes(pem);
        using var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The range declares the whole file in one chunk: 1200 bytes gives "0-1199/1200". The
        // header is added without validation because the value has no "bytes" unit.
        content.Headers.TryAddWithoutValidation("Content-Range", $"0-{bytes.Length - 1}/{bytes.Length}");
        await ConnectorHttp.EnsureAsync(await http.PostAsync("mgmt/shared/file-transfer/uploads/" + file, content, ct),
            "BIG-IP upload " + file, ct);
        return true;
    }

    private static async Task InstallAsync(HttpClient http, string kind, string name, string file, string partition, CancellationToken ct)
    {
        // A partition of Common and name x give "/Common/x", installed from the downloads path
        // where the upload places the file.
        var body = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["command"] = "install",
            ["name"] = "/" + partition + "/" + name,
            ["from-local-file"] = "/var/config/rest/downloads/" + file
        });
        // kind is "cert" or "key" and selects the crypto collection endpoint.
        await ConnectorHttp.EnsureAsync(await http.PostAsync("mgmt/tm/sys/crypto/" + kind,
                new StringContent(body, Encoding.UTF8, "application/json"), ct),
            $"BIG-IP install {kind} {name}", ct);
    }

    public override async Task<List<Certificate>> DiscoverAsync(TargetSystem target, CancellationToken ct = default)
    {
        var (http, guard, _) = Client(target);
        using (http)
        {
            var r = await ConnectorHttp.GuardAsync(guard, () => http.GetAsync("mgmt/tm/sys/crypto/cert", ct));
            // EnsureAsync's result is parsed as the JSON certificate list.
            using var doc = JsonDocument.Parse(await ConnectorHttp.EnsureAsync(r, "BIG-IP certificate list", ct));
            return ParseCertList(doc.RootElement, target.Name);
        }
    }

    public static List<Certificate> ParseCertList(JsonElement root, string targetName)
    {
        var list = new List<Certificate>();
        // A root without "items" yields an empty list.
        if (!root.TryGetProperty("items", out var items)) return list;
        foreach (var it in items.EnumerateArray())
        {
            // fullPath (such as "/Common/name") is preferred. Otherwise "name" is required, and
            // GetProperty throws if neither exists.
            var name = it.TryGetProperty("fullPath", out var fp) ? fp.GetString() ?? "" : it.GetProperty("name").GetString() ?? "";
            // expirationDate is read as integer Unix seconds. If it is missing or not an integer,
            // the date defaults to one year from now.
            var notAfter = it.TryGetProperty("expirationDate", out var ed) && ed.TryGetInt64(out var ets)
                ? DateTimeOffset.FromUnixTimeSeconds(ets).UtcDateTime : DateTime.UtcNow.AddYears(1);
            var fingerprint = it.TryGetProperty("fingerprint", out var fg) ? fg.GetString() ?? "" : "";
            list.Add(new Certificate
            {
                Name = name,
                Subject = it.TryGetProperty("subject", out var s) ? s.GetString() ?? name : name,
                Issuer = it.TryGetProperty("issuer", out var i) ? i.GetString() ?? "" : "",
                Notes = $"{targetName}:{name} {fingerprint}".Trim(),
                NotBefore = DateTime.UtcNow,
                NotAfter = notAfter,
                Status = notAfter >= DateTime.UtcNow ? CertificateStatus.Active : CertificateStatus.Revoked,
                Source = "f5"
            });
        }
        return list;
    }

    /// <summary>
    /// Deployed objects stay on the device.
    /// </summary>
    public override Task RemoveAsync(Certificate certificate, TargetSystem target, CancellationToken ct = default)
        => Task.CompletedTask;
}

public class FortigateConnector : ConnectorBase
{
    public override string Name => "Fortigate";
    public override TargetType Type => TargetType.FortigateFirewall;

    /// HttpClient factory: Host is host[:port] of the management interface, ApiToken the API token.
    private HttpClient Client(TargetSystem t, out TrustPolicy.TlsGuard guard)
    {
        // Host is used as-is in an https URI with no default port. guard is returned through an
        // out parameter so callers can inspect it in catch filters.
        var p = Parse(t);
        var host = p.GetValueOrDefault("Host", "");
        var token = p.GetValueOrDefault("ApiToken", "");
        guard = TrustPolicy.Tls(p);
        return new HttpClient(guard.Handler)
        {
            BaseAddress = new Uri("https://" + host),
            DefaultRequestHeaders = { { "Authorization", "Bearer " + token } }
        };
    }

    public override async Task<bool> TestConnectionAsync(TargetSystem target, CancellationToken ct = default)
    {
        // guard is declared outside the try so the catch filter can read it. A TLS rejection is
        // rethrown wrapped. Every other exception, including HTTP errors and cancellation, returns
        // false.
        TrustPolicy.TlsGuard? guard = null;
        try
        {
            using var client = Client(target, out guard);
            var r = await client.GetAsync("/api/v2/monitor/system/status", ct);
            return r.IsSuccessStatusCode;
        }
        catch (HttpRequestException ex) when (guard?.RejectedSha256 != null) { throw guard.Wrap(ex); }
        catch { return false; }
    }

    public override async Task DeployAsync(Certificate certificate, TargetSystem target, CancellationToken ct = default)
    {
        var p = Parse(target);
        // The CertName setting overrides certificate.Name and is also the name assigned in the VPN
        // settings.
        var certName = p.GetValueOrDefault("CertName", certificate.Name);
        // The branch depends on target.Type, so this class handles VPN targets itself. The
        // subclass only changes Name and Type.
        var isVpn = target.Type == TargetType.FortigateSslVpn;

        using var client = Client(target, out var guard);
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent("local"), "type");
        form.Add(new StringContent(certName), "name");
        // The file part is added only if the path exists. Otherwise the import is sent without a
        // file.
        if (!string.IsNullOrEmpty(certificate.PfxPath) && File.Exists(certificate.PfxPath))
        {
            var bytes = await File.ReadAllBytesAsync(certificate.PfxPath, ct);
            // The form disposes this content together with the other parts.
            var fc = new ByteArrayContent(bytes);
            fc.Headers.ContentType = new MediaTypeHeaderValue("application/x-pkcs12");
            form.Add(fc, "file", Path.GetFileName(certificate.PfxPath));
        }
        if (!string.IsNullOrEmpty(certificate.PfxPassword))
            form.Add(new StringContent(certificate.PfxPassword), "password");

        HttpResponseMessage resp;
        // Only the network call is wrapped. A non-success status from EnsureSuccessStatusCode is
        // thrown unwrapped.
        try { resp = await client.PostAsync("/api/v2/monitor/system/certificate/import", form, ct); }
        catch (HttpRequestException ex) when (guard.RejectedSha256 != null) { throw guard.Wrap(ex); }
        resp.EnsureSuccessStatusCode();

        // SSL VPN: assign the certificate in the SSL VPN settings.
        if (isVpn)
        {
            var body = new StringContent(
                JsonSerializer.Serialize(new { servercert = certName }),
                Encoding.UTF8, "application/json");
            // The response of this PUT is not checked.
            await client.PutAsync("/api/v2/cmdb/vpn.ssl/settings", body, ct);
        }
    }

    public override async Task<List<Certificate>> DiscoverAsync(TargetSystem target, CancellationToken ct = default)
    {
        var list = new List<Certificate>();
        using var client = Client(target, out var guard);
        HttpResponseMessage resp;
        try { resp = await client.GetAsync("/api/v2/cmdb/certificate/local", ct); }
        catch (HttpRequestException ex) when (guard.RejectedSha256 != null) { throw guard.Wrap(ex); }
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        // A missing or non-array "results" yields an empty list.
        if (doc.RootElement.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in results.EnumerateArray())
            {
                var name = item.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                var subject = item.TryGetProperty("subject", out var s) ? s.GetString() ?? name : name;
                var issuer = item.TryGetProperty("issuer", out var i) ? i.GetString() ?? "" : "";
                var notAfter = DateTime.UtcNow.AddYears(1);
                // not_after is parsed with the current culture. A value without an offset is
                // treated as local time when converted to UTC.
                if (item.TryGetProperty("not_after", out var na) &&
                    DateTime.TryParse(na.GetString(), out var parsed))
                    notAfter = parsed.ToUniversalTime();
                // Unlike the F5 list, these entries get no Status, Notes or Source.
                list.Add(new Certificate
                {
                    Name = name, Subject = subject, Issuer = issuer,
                    NotAfter = notAfter, NotBefore = DateTime.UtcNow, IsAcme = false
                });
            }
        }
        return list;
    }

    // Nothing is removed outside QuavoTix.
    public override Task RemoveAsync(Certificate certificate, TargetSystem target, CancellationToken ct = default)
        => Task.CompletedTask;
}

/// Fortigate SSL VPN: the same connector; after the import the certificate is assigned in the SSL VPN settings.
public class FortigateSslVpnConnector : FortigateConnector
{
    /// <summary>
    /// All behaviour comes from FortigateConnector. This Type makes DeployAsync add the SSL VPN
    /// assignment.
    /// </summary>
    public override string Name => "Fortigate SSL VPN";
    public override TargetType Type => TargetType.FortigateSslVpn;
}
