using System.Buffers.Text;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Data;

namespace QuavoTix.Infrastructure.Services;

/// <summary>
/// ACME v2 client (RFC 8555). Every request is a JWS signed with the account key, an ES256
/// (P-256) key kept as PKCS#8 PEM in <see cref="AcmeAccount.AccountKeyPem"/> (sealed at rest by
/// the DbContext). HTTP-01 tokens are answered by the app from <see cref="AcmeChallengeStore"/>;
/// DNS-01 TXT records are set by the configured <see cref="IDnsProvider"/>, or by hand when none
/// is. Issued certificates are saved here, as a PFX under the output folder and a
/// <see cref="Certificate"/> row.
/// </summary>
public class AcmeService : IAcmeService
{
    /// <summary>Name of the HttpClient the service uses (its handler is <see cref="Handler"/>).</summary>
    public const string HttpClientName = "acme";
    public const string Source = "acme";

    private readonly QuavoTixDbContext _db;
    private readonly IHttpClientFactory _http;
    private readonly AcmeChallengeStore _store;
    private readonly Func<IDnsProvider?>? _dns;

    /// <param name="dns">Returns the DNS provider chosen in the settings, or null for none.</param>
    public AcmeService(QuavoTixDbContext db, IHttpClientFactory http, AcmeChallengeStore store, Func<IDnsProvider?>? dns = null)
    {
        _db = db;
        _http = http;
        _store = store;
        _dns = dns;
    }

    /// <summary>
    /// The HTTP handler for ACME servers: the system's trust, plus the CA certificates in the PEM
    /// file <c>Acme:TrustedCaFile</c> when set, for a private ACME server (for example pebble).
    /// </summary>
    public static HttpMessageHandler Handler(IConfiguration cfg)
    {
        var handler = new SocketsHttpHandler();
        if (cfg["Acme:TrustedCaFile"] is not { Length: > 0 } file) return handler;
        var roots = new X509Certificate2Collection();
        roots.ImportFromPemFile(file);
        handler.SslOptions.RemoteCertificateValidationCallback = (_, cert, sent, errors) =>
        {
            if (errors == SslPolicyErrors.None) return true;
            // A wrong host name is never accepted; only the chain may end at the trusted file.
            if (errors != SslPolicyErrors.RemoteCertificateChainErrors || cert is not X509Certificate2 leaf) return false;
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.AddRange(roots);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            if (sent != null) foreach (var e in sent.ChainElements) chain.ChainPolicy.ExtraStore.Add(e.Certificate);
            return chain.Build(leaf);
        };
        return handler;
    }

    public async Task<AcmeAccount> CreateAccountAsync(string email, string serverUrl, string? eabKid = null, string? eabKey = null, CancellationToken ct = default)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var account = new AcmeAccount
        {
            Email = email.Trim(), ServerUrl = serverUrl.Trim(), AccountKeyPem = key.ExportPkcs8PrivateKeyPem(),
            EabKid = eabKid, EabKey = eabKey,
        };
        using var s = await OpenAsync(account, ct);
        var url = s.Url("newAccount");
        var payload = new JsonObject { ["termsOfServiceAgreed"] = true, ["contact"] = new JsonArray("mailto:" + account.Email) };
        if (eabKid != null && eabKey != null) payload["externalAccountBinding"] = s.Eab(eabKid, eabKey, url);
        using (await s.PostAsync(url, payload, ct)) { }
        _db.AcmeAccounts.Add(account);
        await _db.SaveChangesAsync(ct);
        return account;
    }

    public async Task<Certificate> IssueAsync(AcmeAccount account, string[] domains, string outputDir, string pfxPassword, CancellationToken ct = default)
    {
        domains = domains.Select(d => d.Trim()).Where(d => d.Length > 0).ToArray();
        using var s = await SignInAsync(account, ct);
        var (orderUrl, order) = await NewOrderAsync(s, domains, ct);
        foreach (var node in order["authorizations"]!.AsArray())
        {
            var authzUrl = (string)node!;
            var authz = await s.GetAsync(authzUrl, ct);
            if ((string?)authz["status"] == "valid") continue;
            // A wildcard is offered no http-01: its record goes through the DNS provider, as on DNS-01.
            if (Find(authz, "http-01") is not { } ch) { await DnsValidateAsync(s, authz, authzUrl, ct); continue; }
            var token = (string)ch["token"]!;
            _store.Http[token] = token + "." + s.Thumbprint;
            try { await ValidateAsync(s, (string)ch["url"]!, authzUrl, ct); }
            finally { _store.Http.TryRemove(token, out _); }
        }
        return await FinishAsync(s, account, orderUrl, domains, outputDir, pfxPassword, ct);
    }

    public async Task<DnsChallengeInfo> PrepareDnsChallengeAsync(AcmeAccount account, string domain, CancellationToken ct = default)
    {
        domain = domain.Trim();
        using var s = await SignInAsync(account, ct);
        var (orderUrl, order) = await NewOrderAsync(s, [domain], ct);
        var authzUrl = (string)order["authorizations"]![0]!;
        var authz = await s.GetAsync(authzUrl, ct);
        var ch = Challenge(authz, "dns-01");
        var info = new DnsChallengeInfo
        {
            Handle = Guid.NewGuid().ToString("N"),
            Domain = domain,
            RecordName = RecordName(authz),
            TxtValue = TxtValue(s, ch),
        };
        var auto = false;
        // A provider that is misconfigured or fails leaves the record to be added by hand.
        try
        {
            if (_dns?.Invoke() is { } provider) { await provider.CreateTxtRecordAsync(info.RecordName, info.TxtValue, ct); auto = true; }
        }
        catch (Exception e) { info.AutoDnsError = e.Message; }
        _store.Dns[info.Handle] = new(account.Id, orderUrl, authzUrl, (string)ch["url"]!, domain, info.RecordName, info.TxtValue, auto);
        return info;
    }

    public async Task<Certificate> CompleteDnsChallengeAsync(string handle, string outputDir, string pfxPassword, CancellationToken ct = default)
    {
        if (!_store.Dns.TryGetValue(handle, out var p))
            throw new InvalidOperationException("DNS sınaması bulunamadı, yeniden hazırlayın / DNS challenge not found, prepare it again.");
        var account = await _db.AcmeAccounts.FindAsync([p.AccountId], ct)
            ?? throw new InvalidOperationException("ACME hesabı bulunamadı / ACME account not found.");
        using var s = await SignInAsync(account, ct);
        if ((string?)(await s.GetAsync(p.AuthzUrl, ct))["status"] != "valid")
        {
            try { await ValidateAsync(s, p.ChallengeUrl, p.AuthzUrl, ct); }
            finally
            {
                // The record has served its purpose, valid or not; a failed clean-up does not undo the result.
                if (p.AutoDns)
                    try { if (_dns?.Invoke() is { } provider) await provider.DeleteTxtRecordAsync(p.RecordName, p.TxtValue, ct); }
                    catch (Exception) { }
            }
        }
        var cert = await FinishAsync(s, account, p.OrderUrl, [p.Domain], outputDir, pfxPassword, ct);
        _store.Dns.TryRemove(handle, out _);
        return cert;
    }

    public Task<List<AcmeAccount>> ListAccountsAsync(CancellationToken ct = default)
        => _db.AcmeAccounts.OrderBy(a => a.CreatedAt).ToListAsync(ct);

    public async Task DeleteAccountAsync(Guid id, CancellationToken ct = default)
    {
        // Certificates issued under the account stay; loading them (of every team) lets EF clear
        // their AcmeAccountId, so the foreign key does not refuse the delete.
        var account = await _db.AcmeAccounts.IgnoreQueryFilters().Include(a => a.Certificates)
            .FirstOrDefaultAsync(a => a.Id == id, ct);
        if (account is null) return;
        _db.AcmeAccounts.Remove(account);
        await _db.SaveChangesAsync(ct);
    }

    // ---------------- protocol steps ----------------

    private async Task<Session> OpenAsync(AcmeAccount account, CancellationToken ct)
    {
        var key = ECDsa.Create();
        key.ImportFromPem(account.AccountKeyPem);
        var s = new Session(_http.CreateClient(HttpClientName), key);
        try { s.Dir = await s.Http.GetFromJsonAsync<JsonObject>(account.ServerUrl, ct) ?? throw new InvalidOperationException("ACME directory is empty"); }
        catch { s.Dispose(); throw; }
        return s;
    }

    /// <summary>Opens the directory and looks up the account URL (the JWS "kid") for the account key.</summary>
    private async Task<Session> SignInAsync(AcmeAccount account, CancellationToken ct)
    {
        var s = await OpenAsync(account, ct);
        try
        {
            using var r = await s.PostAsync(s.Url("newAccount"), new JsonObject { ["onlyReturnExisting"] = true }, ct);
            s.Kid = r.Headers.Location?.ToString() ?? throw new InvalidOperationException("ACME account URL missing");
            return s;
        }
        catch { s.Dispose(); throw; }
    }

    private static async Task<(string Url, JsonObject Order)> NewOrderAsync(Session s, string[] domains, CancellationToken ct)
    {
        var ids = new JsonArray(domains.Select(d => (JsonNode)new JsonObject { ["type"] = "dns", ["value"] = d }).ToArray());
        using var r = await s.PostAsync(s.Url("newOrder"), new JsonObject { ["identifiers"] = ids }, ct);
        var url = r.Headers.Location?.ToString() ?? throw new InvalidOperationException("ACME order URL missing");
        return (url, (await r.Content.ReadFromJsonAsync<JsonObject>(ct))!);
    }

    /// <summary>
    /// Answers the authorization's dns-01 challenge through the configured DNS provider: the TXT record is added,
    /// the CA checks it, and the record is removed again (a failed removal does not undo the result).
    /// </summary>
    private async Task DnsValidateAsync(Session s, JsonObject authz, string authzUrl, CancellationToken ct)
    {
        var ch = Challenge(authz, "dns-01");
        var provider = _dns?.Invoke() ?? throw new InvalidOperationException(
            $"ACME: {authz["identifier"]?["value"]}: http-01 sunulmadı, DNS-01 için DNS sağlayıcısı (Dns:Provider) gerekli / no http-01 offered; dns-01 needs a DNS provider (Dns:Provider)");
        var (name, value) = (RecordName(authz), TxtValue(s, ch));
        await provider.CreateTxtRecordAsync(name, value, ct);
        try { await ValidateAsync(s, (string)ch["url"]!, authzUrl, ct); }
        finally
        {
            try { await provider.DeleteTxtRecordAsync(name, value, ct); }
            catch (Exception) { }
        }
    }

    /// <summary>Where the TXT record goes: a wildcard's authorization names the base domain.</summary>
    private static string RecordName(JsonObject authz) => "_acme-challenge." + (string)authz["identifier"]!["value"]!;

    /// <summary>The TXT value: the base64url SHA-256 of the key authorization.</summary>
    private static string TxtValue(Session s, JsonObject ch) =>
        Base64Url.EncodeToString(SHA256.HashData(Encoding.UTF8.GetBytes((string)ch["token"]! + "." + s.Thumbprint)));

    private static JsonObject? Find(JsonObject authz, string type) =>
        authz["challenges"]!.AsArray().Select(c => c!.AsObject()).FirstOrDefault(c => (string?)c["type"] == type);

    private static JsonObject Challenge(JsonObject authz, string type) => Find(authz, type)
        ?? throw new InvalidOperationException($"ACME: {type} sunulmadı / not offered for {authz["identifier"]?["value"]}");

    /// <summary>Tells the CA the challenge is ready and waits for the authorization's verdict.</summary>
    private static async Task ValidateAsync(Session s, string challengeUrl, string authzUrl, CancellationToken ct)
    {
        using (await s.PostAsync(challengeUrl, new JsonObject(), ct)) { }
        var authz = await PollAsync(s, authzUrl, ct, "pending");
        if ((string?)authz["status"] == "valid") return;
        var error = authz["challenges"]?.AsArray().Select(c => c?["error"]?["detail"]).FirstOrDefault(d => d != null);
        throw new InvalidOperationException($"ACME {authz["identifier"]?["value"]}: {authz["status"]} {error}".Trim());
    }

    /// <summary>Finalizes the order with a CSR for a new RSA key, downloads the chain and saves PFX and row.</summary>
    private async Task<Certificate> FinishAsync(Session s, AcmeAccount account, string orderUrl, string[] domains,
        string outputDir, string pfxPassword, CancellationToken ct)
    {
        var order = await PollAsync(s, orderUrl, ct, "pending");
        if ((string?)order["status"] != "ready") throw new InvalidOperationException($"ACME order {order["status"]}");
        using var key = RSA.Create(2048);
        var req = new CertificateRequest("CN=" + domains[0], key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        foreach (var d in domains) san.AddDnsName(d);
        req.CertificateExtensions.Add(san.Build());
        using (await s.PostAsync((string)order["finalize"]!, new JsonObject { ["csr"] = Base64Url.EncodeToString(req.CreateSigningRequest()) }, ct)) { }
        order = await PollAsync(s, orderUrl, ct, "ready", "processing");
        if ((string?)order["status"] != "valid") throw new InvalidOperationException($"ACME order {order["status"]}");
        using var r = await s.PostAsync((string)order["certificate"]!, null, ct);
        var signed = CaBundle.FromPem(await r.Content.ReadAsStringAsync(ct));

        using var leaf = X509Certificate2.CreateFromPem(signed.CertPem);
        using var withKey = leaf.CopyWithPrivateKey(key);
        var coll = new X509Certificate2Collection { withKey };
        if (signed.ChainPem.Length > 0) coll.ImportFromPem(signed.ChainPem);
        Directory.CreateDirectory(outputDir);
        var pfxPath = Path.Combine(outputDir, $"{domains[0].Replace('*', '_')}_{DateTime.UtcNow:yyyyMMddHHmmss}.pfx");
        await File.WriteAllBytesAsync(pfxPath, coll.Export(X509ContentType.Pfx, pfxPassword)!, ct);

        var cert = CertificateFacts.Fill(new Certificate
        {
            Name = domains[0],
            Subject = leaf.Subject,
            Issuer = leaf.Issuer,
            SanDomains = string.Join(",", domains),
            IsAcme = true,
            AcmeAccountId = account.Id,
            PfxPath = pfxPath,
            PfxPassword = pfxPassword,
            Source = Source,
        }, leaf);
        _db.Certificates.Add(cert);
        await _db.SaveChangesAsync(ct);
        return cert;
    }

    /// <summary>POST-as-GET until the resource's status leaves <paramref name="waiting"/> (at most about two minutes).</summary>
    private static async Task<JsonObject> PollAsync(Session s, string url, CancellationToken ct, params string[] waiting)
    {
        for (var i = 0; ; i++)
        {
            var o = await s.GetAsync(url, ct);
            if (!waiting.Contains((string?)o["status"]) || i == 120) return o;
            await Task.Delay(1000, ct);
        }
    }

    /// <summary>One conversation with an ACME server: directory, nonce and the signing key.</summary>
    private sealed class Session(HttpClient http, ECDsa key) : IDisposable
    {
        public HttpClient Http { get; } = http;
        public JsonObject Dir { get; set; } = null!;
        public string? Kid { get; set; }
        private string? _nonce;

        /// <summary>The public key as a JWK, members in the order RFC 7638 hashes them.</summary>
        private JsonObject Jwk()
        {
            var p = key.ExportParameters(false);
            return new JsonObject { ["crv"] = "P-256", ["kty"] = "EC", ["x"] = Base64Url.EncodeToString(p.Q.X), ["y"] = Base64Url.EncodeToString(p.Q.Y) };
        }

        /// <summary>RFC 7638 JWK thumbprint, the second half of every key authorization.</summary>
        public string Thumbprint => Base64Url.EncodeToString(SHA256.HashData(Encoding.UTF8.GetBytes(Jwk().ToJsonString())));

        public string Url(string name) => (string?)Dir[name] ?? throw new InvalidOperationException($"ACME directory has no {name}");

        /// <summary>External Account Binding (RFC 8555 §7.3.4): the account JWK signed HS256 with the CA's key.</summary>
        public JsonObject Eab(string kid, string macKey, string url)
        {
            var prot = B64Json(new JsonObject { ["alg"] = "HS256", ["kid"] = kid, ["url"] = url });
            var payload = B64Json(Jwk());
            var mac = HMACSHA256.HashData(Base64Url.DecodeFromChars(macKey.Trim()), Encoding.ASCII.GetBytes(prot + "." + payload));
            return new JsonObject { ["protected"] = prot, ["payload"] = payload, ["signature"] = Base64Url.EncodeToString(mac) };
        }

        public async Task<JsonObject> GetAsync(string url, CancellationToken ct)
        {
            using var r = await PostAsync(url, null, ct);
            return (await r.Content.ReadFromJsonAsync<JsonObject>(ct))!;
        }

        /// <summary>Signed POST; a null payload is a POST-as-GET. A problem document is thrown, after one retry on badNonce.</summary>
        public async Task<HttpResponseMessage> PostAsync(string url, JsonNode? payload, CancellationToken ct, bool retry = true)
        {
            if (_nonce is null)
            {
                using var head = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Head, Url("newNonce")), ct);
                _nonce = head.Headers.TryGetValues("Replay-Nonce", out var v) ? v.First() : throw new InvalidOperationException("ACME nonce missing");
            }
            var header = new JsonObject { ["alg"] = "ES256", ["nonce"] = _nonce, ["url"] = url };
            if (Kid is null) header["jwk"] = Jwk(); else header["kid"] = Kid;
            _nonce = null;
            var prot = B64Json(header);
            var body = payload is null ? "" : B64Json(payload);
            var sig = key.SignData(Encoding.ASCII.GetBytes(prot + "." + body), HashAlgorithmName.SHA256);
            var content = new StringContent(new JsonObject { ["protected"] = prot, ["payload"] = body, ["signature"] = Base64Url.EncodeToString(sig) }.ToJsonString());
            content.Headers.ContentType = new MediaTypeHeaderValue("application/jose+json");
            var r = await Http.PostAsync(url, content, ct);
            if (r.Headers.TryGetValues("Replay-Nonce", out var n)) _nonce = n.First();
            if (r.IsSuccessStatusCode) return r;
            using (r)
            {
                var text = await r.Content.ReadAsStringAsync(ct);
                JsonNode? problem = null;
                try { problem = JsonNode.Parse(text); } catch (System.Text.Json.JsonException) { }
                if (retry && (string?)problem?["type"] == "urn:ietf:params:acme:error:badNonce") return await PostAsync(url, payload, ct, false);
                throw new InvalidOperationException($"ACME {(int)r.StatusCode}: {(string?)problem?["detail"] ?? text}");
            }
        }

        private static string B64Json(JsonNode n) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(n.ToJsonString()));

        public void Dispose() { key.Dispose(); Http.Dispose(); }
    }
}
