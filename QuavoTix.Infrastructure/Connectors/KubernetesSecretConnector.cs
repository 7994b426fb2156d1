/*
 * Deploys a certificate's full chain and key into a kubernetes.io/tls Secret through the
 * Kubernetes REST API, and reads such Secrets back as certificate entities. Client builds a fresh
 * HttpClient for each call from the target's parsed settings, using the trust policy guard's
 * handler and a bearer token, and returns the namespace and secret name with it. Each operation
 * disposes that client when it finishes. Deploy reads the Secret first, then creates it with POST
 * on a 404 or replaces it with PUT otherwise.
 */
using System.Text;
using System.Text.Json;


namespace QuavoTix.Infrastructure.Connectors;

/// <summary>Writes the cert + key to a Kubernetes <c>kubernetes.io/tls</c> Secret in a namespace.</summary>
public class KubernetesSecretConnector : ConnectorBase
{
    public override string Name => "Kubernetes (TLS Secret)";
    public override Core.Enums.TargetType Type => Core.Enums.TargetType.KubernetesIngress;

    /// <summary>ApiServer + Token; TLS checked by the trust policy guard, SecretName~name.</summary>
    private static (HttpClient Http, TrustPolicy.TlsGuard Guard, string Ns, string Name) Client(Core.Entities.TargetSystem t)
    {
        var c = Parse(t);
        var guard = TrustPolicy.Tls(c);
        // The server certificate check runs in the guard's handler. Missing settings fall back to
        // an empty ApiServer and Token, namespace "default" and secret name "quavotix-tls".
        var http = new HttpClient(guard.Handler)
        {
            BaseAddress = ConnectorHttp.BaseUri(c.GetValueOrDefault("ApiServer", ""), 6443),
            Timeout = TimeSpan.FromSeconds(30),
            DefaultRequestHeaders = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", c.GetValueOrDefault("Token", "")) }
        };
        return (http, guard, c.GetValueOrDefault("Namespace", "default"), c.GetValueOrDefault("SecretName", "quavotix-tls"));
    }

    /// <summary>The Secret manifest – tls.crt = full chain, tls.key = key, both base64-encoded.</summary>
    public static string SecretJson(string ns, string name, string fullChainPem, string keyPem) => JsonSerializer.Serialize(new
    {
        apiVersion = "v1",
        kind = "Secret",
        metadata = new { name, @namespace = ns, labels = new Dictionary<string, string> { ["app.kubernetes.io/managed-by"] = "quavotix" } },
        type = "kubernetes.io/tls",
        data = new Dictionary<string, string>
        {
            ["tls.crt"] = Convert.ToBase64String(Encoding.ASCII.GetBytes(fullChainPem)),
            ["tls.key"] = Convert.ToBase64String(Encoding.ASCII.GetBytes(keyPem)),
        }
    });

    public override async Task<bool> TestConnectionAsync(Core.Entities.TargetSystem target, CancellationToken ct = default)
    {
        // limit=1 keeps the probe's response small. Only the status code is looked at, and any
        // success status counts as a working connection.
        var (http, guard, ns, _) = Client(target);
        using (http)
            return (await ConnectorHttp.GuardAsync(guard, () => http.GetAsync($"api/v1/namespaces/{ns}/secrets?limit=1", ct))).IsSuccessStatusCode;
    }

    public override async Task DeployAsync(Core.Entities.Certificate certificate, Core.Entities.TargetSystem target, CancellationToken ct = default)
    {
        // The PFX is split locally, so the private key travels inside the Secret body.
        var pem = PemUtil.Split(certificate.PfxPath, certificate.PfxPassword);
        var (http, guard, ns, name) = Client(target);
        using (http)
        {
            var body = SecretJson(ns, name, pem.FullChain, pem.Key);
            // Reading first decides between create and replace. A 404 leads to POST on the
            // collection. Any other status passes through EnsureAsync before the PUT on the named
            // Secret; the tuple forces that order, and Item2 keeps only the PUT response.
            var exists = await ConnectorHttp.GuardAsync(guard, () => http.GetAsync($"api/v1/namespaces/{ns}/secrets/{name}", ct));
            var res = exists.StatusCode == System.Net.HttpStatusCode.NotFound
                ? await http.PostAsync($"api/v1/namespaces/{ns}/secrets", new StringContent(body, Encoding.UTF8, "application/json"), ct)
                : (await ConnectorHttp.EnsureAsync(exists, "Kubernetes secret read", ct),
                   await http.PutAsync($"api/v1/namespaces/{ns}/secrets/{name}", new StringContent(body, Encoding.UTF8, "application/json"), ct)).Item2;
            // Whichever write ran, its response is checked here under a label naming the namespace
            // and secret.
            await ConnectorHttp.EnsureAsync(res, $"Kubernetes secret {ns}/{name}", ct);
        }
    }

    public override async Task<List<Core.Entities.Certificate>> DiscoverAsync(Core.Entities.TargetSystem target, CancellationToken ct = default)
    {
        var (http, guard, ns, _) = Client(target);
        using (http)
        {
            // The field selector is the URL-encoded form of type=kubernetes.io/tls, so only TLS
            // Secrets are listed.
            var res = await ConnectorHttp.GuardAsync(guard, () => http.GetAsync($"api/v1/namespaces/{ns}/secrets?fieldSelector=type%3Dkubernetes.io%2Ftls", ct));
            using var doc = JsonDocument.Parse(await ConnectorHttp.EnsureAsync(res, "Kubernetes secret list", ct));
            var list = new List<Core.Entities.Certificate>();
            foreach (var item in doc.RootElement.GetProperty("items").EnumerateArray())
            {
                // Items with no data or no tls.crt key are skipped rather than failing the whole
                // list.
                if (!item.TryGetProperty("data", out var data) || !data.TryGetProperty("tls.crt", out var cert)) continue;
                var secretName = item.GetProperty("metadata").GetProperty("name").GetString()!;
                // tls.crt is base64 text holding PEM; only the first PEM block, normally the leaf,
                // becomes the entity.
                using var x = ConnectorHttp.FirstPem(Encoding.ASCII.GetString(Convert.FromBase64String(cert.GetString() ?? "")));
                list.Add(ConnectorHttp.Entity(x, "k8s", $"{target.Name}:{ns}/{secretName}"));
            }
            return list;
        }
    }

    /// <summary>
    /// Completes without any request, so the Secret stays in the cluster.
    /// </summary>
    public override Task RemoveAsync(Core.Entities.Certificate certificate, Core.Entities.TargetSystem target, CancellationToken ct = default)
        => Task.CompletedTask;
}
