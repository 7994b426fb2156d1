using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Interfaces;
using QuavoTix.Core.Services;
using QuavoTix.Infrastructure.Data;
using QuavoTix.Infrastructure.Services;
using QuavoTix.Web.Localization;

namespace QuavoTix.Web.Services;

/// <summary>
/// The built-in ACME server (RFC 8555) issuing from the internal CA: accounts (with External
/// Account Binding when <c>AcmeServer:EabKid</c> is set), orders for names under
/// <c>AcmeServer:AllowedDomains</c>, http-01 / dns-01 authorizations checked by
/// <see cref="IAcmeChallengeValidator"/>, finalize with a CSR and the certificate chain. Each public
/// method answers one route of <see cref="AcmeServerEndpoints.MapAcmeServer"/>; the licence and the
/// enabled setting are checked before them, by the app's route group.
/// </summary>
public sealed class AcmeServer(QuavoTixDbContext db, IInternalCaService ca, IAcmeChallengeValidator validator,
    IConfiguration cfg, ISecretProtector protector)
{
    /// <summary>Where the routes live under the public URL.</summary>
    public const string Prefix = "/acme";
    /// <summary>Validity of the certificates issued (days).</summary>
    public const int ValidityDays = 90;
    private static readonly TimeSpan Lifetime = TimeSpan.FromDays(7);

    /// <summary>True when <c>AcmeServer:Enabled</c> is true.</summary>
    public static bool Enabled(IConfiguration cfg) => bool.TryParse(cfg["AcmeServer:Enabled"], out var on) && on;

    /// <summary>An RFC 7807 answer of type <c>urn:ietf:params:acme:error:*</c>.</summary>
    public static IResult Problem(AcmeProblem p) =>
        Results.Json(ProblemJson(p.Type, p.Message, p.Status), statusCode: p.Status, contentType: "application/problem+json");

    private static JsonObject ProblemJson(string type, string? detail, int status) =>
        new() { ["type"] = "urn:ietf:params:acme:error:" + type, ["detail"] = detail, ["status"] = status };

    /// <summary>The server's URLs: <c>InternalCa:PublicUrl</c> when set, else as the request reached the app.</summary>
    private string Root(HttpContext ctx) => cfg["InternalCa:PublicUrl"] is { Length: > 0 } u
        ? u.TrimEnd('/') : $"{ctx.Request.Scheme}://{ctx.Request.Host}{ctx.Request.PathBase}";

    private string Url(HttpContext ctx, string path) => Root(ctx) + Prefix + "/" + path;

    private static string Time(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

    public IResult Directory(HttpContext ctx) => Results.Json(new JsonObject
    {
        ["newNonce"] = Url(ctx, "new-nonce"),
        ["newAccount"] = Url(ctx, "new-account"),
        ["newOrder"] = Url(ctx, "new-order"),
        ["meta"] = new JsonObject { ["externalAccountRequired"] = !string.IsNullOrWhiteSpace(cfg["AcmeServer:EabKid"]) },
    });

    /// <summary>HEAD answers 200, GET 204; the nonce itself comes with every answer.</summary>
    public static IResult NewNonce(HttpContext ctx) => HttpMethods.IsHead(ctx.Request.Method) ? Results.Ok() : Results.NoContent();

    // ---------------- accounts ----------------

    public async Task<IResult> NewAccountAsync(HttpContext ctx)
    {
        var r = await ReadAsync(ctx, newAccount: true);
        var thumbprint = Jws.Thumbprint(r.Jwk);
        var account = await db.AcmeServerAccounts.FirstOrDefaultAsync(a => a.KeyThumbprint == thumbprint);
        if (account is not null) return Account(ctx, account, StatusCodes.Status200OK);
        if (r.Payload?["onlyReturnExisting"]?.GetValue<bool>() == true)
            throw new AcmeProblem("accountDoesNotExist", "Bu anahtarla hesap yok / no account for this key");
        var eabKid = cfg["AcmeServer:EabKid"];
        if (!string.IsNullOrWhiteSpace(eabKid)) CheckEab(r.Payload?["externalAccountBinding"] as JsonObject, eabKid.Trim(), r.Jwk, r.Url);
        var contact = (r.Payload?["contact"] as JsonArray)?.Select(c => (string?)c).Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
        account = new AcmeServerAccount
        {
            KeyThumbprint = thumbprint,
            JwkJson = r.Jwk.ToJsonString(),
            Contact = contact is { Count: > 0 } ? string.Join(",", contact) : null,
            EabKid = string.IsNullOrWhiteSpace(eabKid) ? null : eabKid.Trim(),
        };
        db.AcmeServerAccounts.Add(account);
        await db.SaveChangesAsync();
        return Account(ctx, account, StatusCodes.Status201Created);
    }

    /// <summary>POST to the account URL: the account signing it, as it stands.</summary>
    public async Task<IResult> AccountAsync(HttpContext ctx, Guid id)
    {
        var r = await ReadAsync(ctx);
        if (r.Account!.Id != id) throw new AcmeProblem("unauthorized", "Başka bir hesap / not this account's URL", 403);
        return Account(ctx, r.Account, StatusCodes.Status200OK);
    }

    private IResult Account(HttpContext ctx, AcmeServerAccount a, int status)
    {
        ctx.Response.Headers.Location = Url(ctx, "account/" + a.Id);
        var o = new JsonObject { ["status"] = a.Status };
        if (a.Contact is not null) o["contact"] = new JsonArray(a.Contact.Split(',').Select(c => (JsonNode)c).ToArray());
        return Results.Json(o, statusCode: status);
    }

    /// <summary>RFC 8555 §7.3.4: the account JWK, HMAC-signed with the configured EAB key under its key id, for this URL.</summary>
    private void CheckEab(JsonObject? eab, string kid, JsonObject jwk, string url)
    {
        if (eab is null) throw new AcmeProblem("externalAccountRequired", "Harici hesap bağlama gerekli / external account binding is required");
        var prot = (string)eab["protected"]!;
        var payload = (string)eab["payload"]!;
        var header = JsonNode.Parse(Jws.FromB64(prot))!.AsObject();
        Func<byte[], byte[], byte[]> mac = (string?)header["alg"] switch
        {
            "HS256" => HMACSHA256.HashData,
            "HS384" => HMACSHA384.HashData,
            "HS512" => HMACSHA512.HashData,
            var alg => throw new AcmeProblem("badSignatureAlgorithm", $"Desteklenmeyen EAB alg / unsupported EAB alg: {alg}"),
        };
        var key = Jws.FromB64(SecretValue.Open(protector, cfg["AcmeServer:EabHmacKey"] ?? "").Trim());
        var expected = mac(key, Encoding.ASCII.GetBytes(prot + "." + payload));
        if ((string?)header["kid"] != kid || (string?)header["url"] != url || header["nonce"] is not null
            || Jws.Thumbprint(JsonNode.Parse(Jws.FromB64(payload))!.AsObject()) != Jws.Thumbprint(jwk)
            || !CryptographicOperations.FixedTimeEquals(expected, Jws.FromB64((string)eab["signature"]!)))
            throw new AcmeProblem("unauthorized", "Harici hesap bağlama geçersiz / external account binding is not valid", 403);
    }

    // ---------------- orders and authorizations ----------------

    public async Task<IResult> NewOrderAsync(HttpContext ctx)
    {
        var r = await ReadAsync(ctx);
        if (r.Payload?["identifiers"] is not JsonArray { Count: > 0 } ids)
            throw new AcmeProblem("malformed", "Tanımlayıcı yok / no identifiers");
        var names = new List<string>();
        foreach (var id in ids)
        {
            if ((string?)id?["type"] != "dns") throw new AcmeProblem("unsupportedIdentifier", "Yalnız dns tanımlayıcıları / dns identifiers only");
            var name = ((string?)id["value"] ?? "").Trim().TrimEnd('.').ToLowerInvariant();
            if (!Allowed(name)) throw new AcmeProblem("rejectedIdentifier", $"İzin verilmeyen alan adı / name not allowed: {name}");
            if (!names.Contains(name)) names.Add(name);
        }
        var order = new AcmeServerOrder
        {
            AccountId = r.Account!.Id, Identifiers = JsonSerializer.Serialize(names), Expires = DateTime.UtcNow + Lifetime,
        };
        db.AcmeServerOrders.Add(order);
        foreach (var name in names)
        {
            var wildcard = name.StartsWith("*.", StringComparison.Ordinal);
            db.AcmeServerAuthzs.Add(new AcmeServerAuthz
            {
                OrderId = order.Id, Domain = wildcard ? name[2..] : name, Wildcard = wildcard,
                Token = Jws.B64(RandomNumberGenerator.GetBytes(32)), Expires = order.Expires,
            });
        }
        await db.SaveChangesAsync();
        return await OrderAsync(ctx, order, StatusCodes.Status201Created);
    }

    /// <summary>A name (a wildcard by its base) equal to or under one of <c>AcmeServer:AllowedDomains</c>.</summary>
    private bool Allowed(string name)
    {
        var b = name.StartsWith("*.", StringComparison.Ordinal) ? name[2..] : name;
        if (b.Length == 0 || b.Contains('*')) return false;
        return (cfg["AcmeServer:AllowedDomains"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(d => d.TrimStart('*', '.').ToLowerInvariant())
            .Any(d => d.Length > 0 && (b == d || b.EndsWith("." + d, StringComparison.Ordinal)));
    }

    public async Task<IResult> OrderAsync(HttpContext ctx, Guid id) =>
        await OrderAsync(ctx, await OwnOrderAsync(await ReadAsync(ctx), id), StatusCodes.Status200OK);

    private async Task<IResult> OrderAsync(HttpContext ctx, AcmeServerOrder o, int status)
    {
        var authz = await db.AcmeServerAuthzs.Where(a => a.OrderId == o.Id).Select(a => a.Id).ToListAsync();
        var j = new JsonObject
        {
            ["status"] = o.Status,
            ["expires"] = Time(o.Expires),
            ["identifiers"] = new JsonArray(Names(o).Select(n => (JsonNode)new JsonObject { ["type"] = "dns", ["value"] = n }).ToArray()),
            ["authorizations"] = new JsonArray(authz.Select(a => (JsonNode)Url(ctx, "authz/" + a)).ToArray()),
            ["finalize"] = Url(ctx, $"order/{o.Id}/finalize"),
        };
        if (o.Status == "valid") j["certificate"] = Url(ctx, "cert/" + o.Id);
        if (o.Error is not null) j["error"] = ProblemJson("unauthorized", o.Error, 403);
        ctx.Response.Headers.Location = Url(ctx, "order/" + o.Id);
        return Results.Json(j, statusCode: status);
    }

    private static List<string> Names(AcmeServerOrder o) => JsonSerializer.Deserialize<List<string>>(o.Identifiers) ?? [];

    /// <summary>The order when it belongs to the signing account; a pending or ready one past its lifetime turns invalid.</summary>
    private async Task<AcmeServerOrder> OwnOrderAsync(Signed r, Guid id)
    {
        var o = await db.AcmeServerOrders.FirstOrDefaultAsync(x => x.Id == id && x.AccountId == r.Account!.Id)
            ?? throw new AcmeProblem("malformed", "Sipariş bulunamadı / order not found", 404);
        if (o.Status is "pending" or "ready" && o.Expires < DateTime.UtcNow)
        {
            (o.Status, o.Error) = ("invalid", "Sipariş süresi doldu / order expired");
            await db.SaveChangesAsync();
        }
        return o;
    }

    public async Task<IResult> AuthzAsync(HttpContext ctx, Guid id)
    {
        var (a, _) = await OwnAuthzAsync(await ReadAsync(ctx), id);
        ctx.Response.Headers.Location = Url(ctx, "authz/" + a.Id);
        var o = new JsonObject
        {
            ["status"] = a.Status,
            ["expires"] = Time(a.Expires),
            ["identifier"] = new JsonObject { ["type"] = "dns", ["value"] = a.Domain },
            ["challenges"] = new JsonArray(Types(a).Select(t => (JsonNode)Challenge(ctx, a, t)).ToArray()),
        };
        if (a.Wildcard) o["wildcard"] = true;
        return Results.Json(o);
    }

    private async Task<(AcmeServerAuthz, AcmeServerOrder)> OwnAuthzAsync(Signed r, Guid id)
    {
        var a = await db.AcmeServerAuthzs.FindAsync(id) ?? throw new AcmeProblem("malformed", "Yetkilendirme bulunamadı / authorization not found", 404);
        return (a, await OwnOrderAsync(r, a.OrderId));
    }

    /// <summary>A wildcard is proven over DNS only.</summary>
    private static string[] Types(AcmeServerAuthz a) => a.Wildcard ? ["dns-01"] : ["http-01", "dns-01"];

    private JsonObject Challenge(HttpContext ctx, AcmeServerAuthz a, string type)
    {
        var status = a.Status == "valid" && a.ValidatedBy != type ? "pending" : a.Status;
        var c = new JsonObject { ["type"] = type, ["url"] = Url(ctx, $"chall/{a.Id}/{type}"), ["token"] = a.Token, ["status"] = status };
        if (status == "valid" && a.Validated is { } at) c["validated"] = Time(at);
        if (status == "invalid") c["error"] = ProblemJson("incorrectResponse", a.Error, 403);
        return c;
    }

    /// <summary>
    /// A POST with a payload ({}) asks for the check: the validator runs at once, the authorization
    /// becomes valid or invalid, and the order ready once all its authorizations are valid (invalid
    /// when one fails). A POST-as-GET only reads the challenge.
    /// </summary>
    public async Task<IResult> ChallengeAsync(HttpContext ctx, Guid id, string type)
    {
        var r = await ReadAsync(ctx);
        var (a, order) = await OwnAuthzAsync(r, id);
        if (!Types(a).Contains(type)) throw new AcmeProblem("malformed", $"Sunulmayan sınama / challenge not offered: {type}", 404);
        if (r.Payload is not null && a.Status == "pending" && order.Status == "pending")
        {
            var keyAuth = a.Token + "." + Jws.Thumbprint(r.Jwk);
            var error = type == "http-01"
                ? await validator.HttpAsync(a.Domain, a.Token, keyAuth)
                : await validator.DnsAsync(a.Domain, Jws.B64(SHA256.HashData(Encoding.ASCII.GetBytes(keyAuth))));
            var all = await db.AcmeServerAuthzs.Where(x => x.OrderId == order.Id).ToListAsync();
            if (error.Length == 0)
            {
                (a.Status, a.ValidatedBy, a.Validated) = ("valid", type, DateTime.UtcNow);
                if (all.All(x => x.Status == "valid")) order.Status = "ready";
            }
            else
            {
                (a.Status, a.Error) = ("invalid", error);
                (order.Status, order.Error) = ("invalid", $"{a.Domain}: {error}");
            }
            await db.SaveChangesAsync();
        }
        ctx.Response.Headers.Link = $"<{Url(ctx, "authz/" + a.Id)}>;rel=\"up\"";
        return Results.Json(Challenge(ctx, a, type));
    }

    // ---------------- finalize and download ----------------

    /// <summary>
    /// Signs the CSR with the internal CA when its names are exactly the order's (the common name,
    /// if any, among them), keeps the chain on the order and the certificate in the inventory.
    /// </summary>
    public async Task<IResult> FinalizeAsync(HttpContext ctx, Guid id)
    {
        var r = await ReadAsync(ctx);
        var order = await OwnOrderAsync(r, id);
        if (order.Status != "ready") throw new AcmeProblem("orderNotReady", $"Sipariş hazır değil / order is {order.Status}", 403);
        var der = Jws.FromB64((string?)r.Payload?["csr"] ?? throw new AcmeProblem("malformed", "CSR yok / no csr"));
        CertificateRequest req;
        try
        {
            req = CertificateRequest.LoadSigningRequest(der, HashAlgorithmName.SHA256,
                CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions, RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException e) { throw new AcmeProblem("badCSR", "CSR okunamadı / unreadable CSR: " + e.Message); }
        var names = Names(order);
        var san = req.CertificateExtensions.Where(e => e.Oid?.Value == "2.5.29.17")
            .SelectMany(e => new X509SubjectAlternativeNameExtension(e.RawData).EnumerateDnsNames())
            .Select(n => n.ToLowerInvariant()).ToHashSet();
        var cn = req.SubjectName.EnumerateRelativeDistinguishedNames()
            .FirstOrDefault(n => n.GetSingleElementType().Value == "2.5.4.3")?.GetSingleElementValue();
        if (!san.SetEquals(names) || cn is not null && !names.Contains(cn.ToLowerInvariant()))
            throw new AcmeProblem("badCSR", "CSR adları siparişle aynı değil / CSR names do not match the order: " + string.Join(", ", names));

        var signed = await ca.SignCsrAsync(PemEncoding.WriteString("CERTIFICATE REQUEST", der), ValidityDays);
        using var leaf = X509Certificate2.CreateFromPem(signed.CertPem);
        var cert = CertificateFacts.Fill(new Certificate
        {
            Name = names[0], Subject = leaf.Subject, Issuer = leaf.Issuer, SanDomains = string.Join(",", names),
            Source = ca.Source, Notes = "ACME " + Url(ctx, "order/" + order.Id),
        }, leaf);
        db.Certificates.Add(cert);
        (order.CertPem, order.CertificateId, order.Status) = (signed.CertPem + signed.ChainPem, cert.Id, "valid");
        await db.SaveChangesAsync();
        return await OrderAsync(ctx, order, StatusCodes.Status200OK);
    }

    public async Task<IResult> CertificateAsync(HttpContext ctx, Guid id)
    {
        var order = await OwnOrderAsync(await ReadAsync(ctx), id);
        return order.CertPem is { } pem ? Results.Text(pem, "application/pem-certificate-chain")
            : throw new AcmeProblem("malformed", "Sertifika yok / no certificate", 404);
    }

    // ---------------- JWS requests ----------------

    /// <summary>A verified request: the signing key, the payload (null for POST-as-GET), the account unless it is new-account.</summary>
    private sealed record Signed(JsonObject Jwk, JsonNode? Payload, AcmeServerAccount? Account, string Url);

    /// <summary>
    /// Reads the flattened JWS of RFC 8555 §6.2: one unused nonce, the URL of this request, a
    /// <c>jwk</c> for new-account and a <c>kid</c> (the account URL) for everything else, and a
    /// valid signature.
    /// </summary>
    private async Task<Signed> ReadAsync(HttpContext ctx, bool newAccount = false)
    {
        if (ctx.Request.ContentType?.StartsWith("application/jose+json", StringComparison.OrdinalIgnoreCase) != true)
            throw new AcmeProblem("malformed", "İçerik türü application/jose+json olmalı / Content-Type must be application/jose+json", 415);
        var url = Root(ctx) + ctx.Request.Path;
        try
        {
            var body = (await JsonNode.ParseAsync(ctx.Request.Body))!.AsObject();
            var (prot, payload, sig) = ((string)body["protected"]!, (string)body["payload"]!, (string)body["signature"]!);
            var header = JsonNode.Parse(Jws.FromB64(prot))!.AsObject();
            if (!ctx.RequestServices.GetRequiredService<AcmeNonces>().Use((string?)header["nonce"]))
                throw new AcmeProblem("badNonce", "Geçersiz nonce / invalid or used nonce");
            if ((string?)header["url"] != url) throw new AcmeProblem("unauthorized", "JWS url bu istek değil / JWS url does not match the request", 401);

            JsonObject jwk;
            AcmeServerAccount? account = null;
            if (newAccount)
                jwk = header["jwk"] as JsonObject ?? throw new AcmeProblem("malformed", "new-account jwk ile imzalanır / new-account needs a jwk");
            else
            {
                var kid = (string?)header["kid"] ?? throw new AcmeProblem("malformed", "kid gerekli / kid required");
                var prefix = Url(ctx, "account/");
                if (kid.StartsWith(prefix, StringComparison.Ordinal) && Guid.TryParse(kid[prefix.Length..], out var accountId))
                    account = await db.AcmeServerAccounts.FindAsync(accountId);
                if (account is null) throw new AcmeProblem("accountDoesNotExist", "Hesap yok / no such account");
                if (account.Status != "valid") throw new AcmeProblem("unauthorized", "Hesap geçerli değil / account is " + account.Status, 403);
                jwk = JsonNode.Parse(account.JwkJson)!.AsObject();
            }
            if (!Jws.Verify(jwk, (string?)header["alg"] ?? "", Encoding.ASCII.GetBytes(prot + "." + payload), Jws.FromB64(sig)))
                throw new AcmeProblem("malformed", "JWS imzası geçersiz / JWS signature is invalid");
            return new Signed(PublicJwk(jwk), payload.Length == 0 ? null : JsonNode.Parse(Jws.FromB64(payload)), account, url);
        }
        catch (Exception e) when (e is not AcmeProblem)
        {
            throw new AcmeProblem("malformed", "JWS okunamadı / unreadable JWS: " + e.Message);
        }
    }

    /// <summary>Only the public members of a JWK are kept.</summary>
    private static JsonObject PublicJwk(JsonObject jwk)
    {
        var o = new JsonObject();
        foreach (var m in (string?)jwk["kty"] == "RSA" ? new[] { "e", "kty", "n" } : ["crv", "kty", "x", "y"])
            o[m] = (string?)jwk[m];
        return o;
    }
}

/// <summary>The server's nonces (RFC 8555 §7.2): each one is good for a single request within an hour.</summary>
public sealed class AcmeNonces
{
    private readonly ConcurrentDictionary<string, DateTime> issued = new();

    public string New()
    {
        if (issued.Count > 10_000)
            foreach (var (n, at) in issued) if (at < DateTime.UtcNow.AddHours(-1)) issued.TryRemove(n, out _);
        var nonce = Jws.B64(RandomNumberGenerator.GetBytes(16));
        issued[nonce] = DateTime.UtcNow;
        return nonce;
    }

    public bool Use(string? nonce) =>
        nonce is not null && issued.TryRemove(nonce, out var at) && at > DateTime.UtcNow.AddHours(-1);
}

/// <summary>The ACME server's routes under <see cref="AcmeServer.Prefix"/>.</summary>
public static class AcmeServerEndpoints
{
    /// <summary>The app's routes: each request passes the <c>acme-server</c> licence and <c>AcmeServer:Enabled</c> first.</summary>
    public static void MapAcmeServerEndpoints(this WebApplication app) =>
        app.MapGroup(AcmeServer.Prefix).AddEndpointFilter(GateAsync).MapAcmeServer();

    private static async ValueTask<object?> GateAsync(EndpointFilterInvocationContext c, EndpointFilterDelegate next)
    {
        var sp = c.HttpContext.RequestServices;
        if (!sp.GetRequiredService<ILicenseService>().Has(LicenseFeatures.AcmeServer))
            return AcmeServer.Problem(new AcmeProblem("unauthorized", Strings.T("lic.locked"), 403));
        if (!AcmeServer.Enabled(sp.GetRequiredService<IConfiguration>()))
            return AcmeServer.Problem(new AcmeProblem("unauthorized", "ACME sunucusu kapalı / the ACME server is disabled", 403));
        return await next(c);
    }

    /// <summary>
    /// The protocol routes on a group mapped at <see cref="AcmeServer.Prefix"/>, each handled by
    /// <see cref="AcmeServer"/>; every answer carries a fresh <c>Replay-Nonce</c>, and a refused
    /// request an ACME problem document.
    /// </summary>
    public static RouteGroupBuilder MapAcmeServer(this RouteGroupBuilder g)
    {
        g.AllowAnonymous();
        g.AddEndpointFilter(async (c, next) =>
        {
            var ctx = c.HttpContext;
            ctx.Response.Headers["Replay-Nonce"] = ctx.RequestServices.GetRequiredService<AcmeNonces>().New();
            ctx.Response.Headers.CacheControl = "no-store";
            try { return await next(c); }
            catch (AcmeProblem p) { return AcmeServer.Problem(p); }
        });
        g.MapGet("/directory", (HttpContext ctx, AcmeServer s) => s.Directory(ctx));
        g.MapMethods("/new-nonce", [HttpMethods.Head, HttpMethods.Get], AcmeServer.NewNonce);
        g.MapPost("/new-account", (HttpContext ctx, AcmeServer s) => s.NewAccountAsync(ctx));
        g.MapPost("/account/{id:guid}", (HttpContext ctx, Guid id, AcmeServer s) => s.AccountAsync(ctx, id));
        g.MapPost("/new-order", (HttpContext ctx, AcmeServer s) => s.NewOrderAsync(ctx));
        g.MapPost("/order/{id:guid}", (HttpContext ctx, Guid id, AcmeServer s) => s.OrderAsync(ctx, id));
        g.MapPost("/order/{id:guid}/finalize", (HttpContext ctx, Guid id, AcmeServer s) => s.FinalizeAsync(ctx, id));
        g.MapPost("/authz/{id:guid}", (HttpContext ctx, Guid id, AcmeServer s) => s.AuthzAsync(ctx, id));
        g.MapPost("/chall/{id:guid}/{type}", (HttpContext ctx, Guid id, string type, AcmeServer s) => s.ChallengeAsync(ctx, id, type));
        g.MapPost("/cert/{id:guid}", (HttpContext ctx, Guid id, AcmeServer s) => s.CertificateAsync(ctx, id));
        return g;
    }
}
