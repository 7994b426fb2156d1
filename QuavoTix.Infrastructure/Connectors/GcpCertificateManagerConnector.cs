/*
 * Pushes a certificate's PEM leaf, chain and key into Google Cloud Certificate Manager and lists
 * the certificates already stored there. Each public operation first runs the target's settings
 * through Read, which checks them and builds an Options record. SendAsync then attaches a bearer
 * from the record's token to every REST call. Deployment tries an update first and creates the
 * resource only when the update answers 404. Discovery turns the listed PEM certificates into
 * Certificate entities.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using QuavoTix.Core.Entities;
using QuavoTix.Infrastructure.Cloud;

namespace QuavoTix.Infrastructure.Connectors;

/// <summary>Google Cloud — Certificate Manager self-managed certificates, via the
/// Certificate Manager REST API: an existing certificate gets a PATCH of
/// <c>selfManaged</c> PEM material; otherwise a new one is created (<c>?certificateId=</c>).
/// Auth: a service-account JSON key turned into an OAuth bearer (<see cref="GcpToken"/>).
/// Config: <c>ServiceAccountJson</c>, <c>ProjectId</c>, <c>CertificateId</c>
/// (optional <c>Location</c>, default <c>global</c>).</summary>
public class GcpCertificateManagerConnector : ConnectorBase
{
    /// <summary>
    /// One static client with a 60-second timeout, used by every instance built without its own
    /// client.
    /// </summary>
    private static readonly HttpClient Shared = new() { Timeout = TimeSpan.FromSeconds(60) };
    private readonly HttpClient _http;

    /// <summary>
    /// A caller-supplied client, such as a test double, replaces the shared one.
    /// </summary>
    public GcpCertificateManagerConnector(HttpClient? http = null) => _http = http ?? Shared;

    public override string Name => "Google Cloud Certificate Manager";
    public override QuavoTix.Core.Enums.TargetType Type => QuavoTix.Core.Enums.TargetType.GcpCertificateManager;

    /// <summary>Parsed connector config (pure → unit-testable). ProjectId defaults to the key's own.</summary>
    public static Options Read(Dictionary<string, string> c)
    {
        var token = new GcpToken(c.GetValueOrDefault("ServiceAccountJson", ""));
        var project = c.GetValueOrDefault("ProjectId", "").Trim();
        var id = c.GetValueOrDefault("CertificateId", "").Trim();
        // DNS-1 label: a bad CertificateId would otherwise become a 400 at certificates.create,
        // missed by the 404-only configure-vs-create fallback, and fail deploys forever.
        if (!Regex.IsMatch(id, "^[a-z]([-a-z0-9]{0,61}[a-z0-9])?$"))
            throw new InvalidOperationException("CertificateId: küçük harf, rakam, tire / lowercase letters, digits, hyphens.");
        // An empty or blank ProjectId falls back to token.ProjectId; Location is trimmed but not
        // validated.
        return new Options(token,
            project.Length > 0 ? project : token.ProjectId,
            c.GetValueOrDefault("Location", "global").Trim(), id);
    }

    /// <summary>
    /// Project and location are percent-escaped as path segments, so "my proj" becomes "my%20proj".
    /// </summary>
    public static string CertUrl(Options o) =>
        $"https://certificatemanager.googleapis.com/v1/projects/{Uri.EscapeDataString(o.Project)}/locations/{Uri.EscapeDataString(o.Location)}/certificates";

    private async Task<HttpResponseMessage> SendAsync(
        HttpClient http, Options o, HttpMethod m, string url, JsonNode? body, CancellationToken ct)
    {
        using var msg = new HttpRequestMessage(m, url);
        // A bearer value is requested from the token on every call, passing the same client used
        // for the request.
        msg.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer", await o.Token.GetAsync(http, ct));
        if (body is not null)
            msg.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        // The request message is disposed when this method returns; the response is not, and each
        // caller disposes it with using.
        return await http.SendAsync(msg, ct);
    }

    public override async Task<bool> TestConnectionAsync(TargetSystem target, CancellationToken ct = default)
    {
        var o = Read(Parse(target));
        // A one-item list is the cheapest authenticated call that proves the key, project and
        // location all work.
        using var r = await SendAsync(_http, o, HttpMethod.Get, CertUrl(o) + "?pageSize=1", null, ct);
        await ConnectorHttp.EnsureAsync(r, "GCP Certificate Manager", ct);
        return true;
    }

    public override async Task DeployAsync(Certificate certificate, TargetSystem target, CancellationToken ct = default)
    {
        var o = Read(Parse(target));
        var parts = PemUtil.Split(certificate.PfxPath, certificate.PfxPassword);
        // The same body serves both PATCH and POST; pemCertificate is the leaf followed directly
        // by its chain.
        var body = new JsonObject
        {
            ["description"] = "QuavoTix " + certificate.Name,
            ["selfManaged"] = new JsonObject
            {
                ["pemCertificate"] = parts.Cert + parts.Chain,
                ["pemPrivateKey"] = parts.Key,
            },
        };
        // PATCH is blind-update: addressing a non-existent resource can 404 — fall back to create then.
        using var patch = await SendAsync(_http, o, HttpMethod.Patch,
            CertUrl(o) + "/" + o.CertificateId + "?updateMask=selfManaged,description", body, ct);
        // Only 404 switches to creation; any other status, success or failure, goes to EnsureAsync
        // as an update result.
        if (patch.StatusCode == HttpStatusCode.NotFound)
        {
            using var create = await SendAsync(_http, o, HttpMethod.Post,
                CertUrl(o) + "?certificateId=" + o.CertificateId, body, ct);
            await ConnectorHttp.EnsureAsync(create, "GCP Certificate Manager create", ct);
            return;
        }
        await ConnectorHttp.EnsureAsync(patch, "GCP Certificate Manager update", ct);
    }

    public override async Task<List<Certificate>> DiscoverAsync(TargetSystem target, CancellationToken ct = default)
    {
        var o = Read(Parse(target));
        // A single request of up to 200 certificates is read.
        using var r = await SendAsync(_http, o, HttpMethod.Get, CertUrl(o) + "?pageSize=200", null, ct);
        var n = JsonNode.Parse(await ConnectorHttp.EnsureAsync(r, "GCP Certificate Manager", ct))!;
        var list = new List<Certificate>();
        foreach (var row in n["certificates"] as JsonArray ?? [])
        {
            // Entries that are not objects or carry no pemCertificate are skipped, so they produce
            // no entity.
            if (row is not JsonObject obj) continue;
            var pem = (string?)obj["pemCertificate"];
            if (string.IsNullOrEmpty(pem)) continue;
            using var x = ConnectorHttp.FirstPem(pem);
            // The key joins the target name and the full resource name, for example
            // "prod:projects/p/locations/global/certificates/web".
            var entity = ConnectorHttp.Entity(x, "gcp", (target.Name + ":" + (string?)obj["name"]));
            // Only the last path segment is kept, so the name above becomes "web"; when the
            // resource has no name, the subject is used.
            entity.Name = ((string?)obj["name"] ?? x.Subject).Split('/').Last();
            list.Add(entity);
        }
        return list;
    }

    public override Task RemoveAsync(Certificate certificate, TargetSystem target, CancellationToken ct = default) =>
        Task.CompletedTask;

    public sealed record Options(GcpToken Token, string Project, string Location, string CertificateId);
}
