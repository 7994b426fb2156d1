/*
 * Uploads and reads certificates for one Proxmox VE node over the REST API. Client builds a
 * per-call HttpClient on the handler of a TrustPolicy TLS guard, and every request goes through
 * ConnectorHttp.GuardAsync with that same guard. DeployAsync splits the stored PFX into a PEM
 * chain and key and posts them as a form. DiscoverAsync converts each PEM returned by the node's
 * certificate info into an entity. ApacheSshConnector also lives here and configures
 * LinuxSshConnector with apachectl commands.
 */
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Services;
using System.Net.Http.Headers;

namespace QuavoTix.Infrastructure.Connectors;

// Proxmox VE connector — uploads a custom node certificate over the REST API
// (POST /nodes/{node}/certificates/custom) using an API token. Apply is API-driven.
public class ProxmoxConnector : ConnectorBase
{
    public override string Name => "Proxmox VE";
    public override TargetType Type => TargetType.Proxmox;

    /// <summary>
    /// The guard is returned with the client so callers can route requests through GuardAsync with
    /// it. The node name defaults to "pve" when it is not set.
    /// </summary>
    private static (HttpClient http, TrustPolicy.TlsGuard guard, string node) Client(TargetSystem t)
    {
        var cfg = Parse(t);
        var guard = TrustPolicy.Tls(cfg);
        // ConnectorHttp.BaseUri receives the Host setting together with 8006. Requests time out
        // after 60 seconds.
        var http = new HttpClient(guard.Handler) { BaseAddress = ConnectorHttp.BaseUri(cfg.GetValueOrDefault("Host", ""), 8006), Timeout = TimeSpan.FromSeconds(60) };
        // TryAddWithoutValidation sends the PVEAPIToken=... value as-is, without header-format
        // validation.
        http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "PVEAPIToken=" + cfg.GetValueOrDefault("ApiToken", ""));
        return (http, guard, cfg.GetValueOrDefault("Node", "pve"));
    }

    public override async Task<bool> TestConnectionAsync(TargetSystem target, CancellationToken ct = default)
    {
        // Nothing is caught here, so connection or TLS failures propagate instead of returning
        // false.
        var (http, guard, _) = Client(target); using (http)
        {
            var r = await ConnectorHttp.GuardAsync(guard, () => http.GetAsync("api2/json/version", ct));
            return r.IsSuccessStatusCode;
        }
    }

    public override async Task DeployAsync(Certificate certificate, TargetSystem target, CancellationToken ct = default)
    {
        var pem = PemUtil.Split(certificate.PfxPath, certificate.PfxPassword);
        // force and restart are both sent as "1". The node is escaped so that any name stays a
        // single path segment.
        var (http, guard, node) = Client(target); using (http)
        using (var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["certificates"] = pem.FullChain, ["key"] = pem.Key, ["force"] = "1", ["restart"] = "1" }))
        {
            // The text returned by EnsureAsync is discarded.
            _ = await ConnectorHttp.EnsureAsync(
                await ConnectorHttp.GuardAsync(guard, () => http.PostAsync($"api2/json/nodes/{Uri.EscapeDataString(node)}/certificates/custom", form, ct)), "Proxmox certificate upload", ct);
        }
    }

    public override async Task<List<Certificate>> DiscoverAsync(TargetSystem target, CancellationToken ct = default)
    {
        var (http, guard, node) = Client(target); using (http)
        {
            using var doc = System.Text.Json.JsonDocument.Parse(await ConnectorHttp.EnsureAsync(await ConnectorHttp.GuardAsync(guard, () => http.GetAsync($"api2/json/nodes/{Uri.EscapeDataString(node)}/certificates/info", ct)), "Proxmox certificate info", ct));
            var list = new List<Certificate>();
            // GetProperty throws if "data" is absent. Entries without a non-empty pem are skipped,
            // and each parsed certificate is disposed once its entity is built. A target "lab"
            // with filename "a.pem" gives "lab:a.pem", and the node name is used when there is no
            // filename.
            foreach (var c in doc.RootElement.GetProperty("data").EnumerateArray())
                if (c.TryGetProperty("pem", out var pemEl) && !string.IsNullOrEmpty(pemEl.GetString()))
                    using (var x = ConnectorHttp.FirstPem(pemEl.GetString()!)) list.Add(ConnectorHttp.Entity(x, "proxmox", target.Name + ":" + (c.TryGetProperty("filename", out var fn) ? fn.GetString() : node)));
            return list;
        }
    }

    public override Task RemoveAsync(Certificate certificate, TargetSystem target, CancellationToken ct = default) => Task.CompletedTask;
}

// Apache over SSH — shares the generic key deploy + reload logic in LinuxSshConnector.
public class ApacheSshConnector : LinuxSshConnector
{
    /// <summary>
    /// Only the reload and test commands are overridden, so the certificate and key paths keep
    /// LinuxSshConnector's defaults.
    /// </summary>
    public override string Name => "Apache (SSH)";
    public override TargetType Type => TargetType.LinuxApache;
    protected override string DefaultReloadCommand => "apachectl graceful";
    protected override string DefaultTestCommand => "apachectl -t";
}
