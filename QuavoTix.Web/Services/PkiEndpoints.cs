using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Authorization;
using QuavoTix.Core.Interfaces;
using QuavoTix.Core.Services;
using QuavoTix.Infrastructure.Services;
using QuavoTix.Web.Localization;

namespace QuavoTix.Web.Services;

/// <summary>
/// The Internal CA's public endpoints: CA certificate, CRL and OCSP (<c>/pki/*</c>), the SSH CA key,
/// SCEP and EST enrollment, and the API-key signing endpoints (<c>/api/v1/ssh/sign</c>,
/// <c>/api/v1/codesign/{id}/digest|cms</c>). Each Enterprise endpoint checks its licence first and
/// answers 403 without it, then 404 while its setting is off.
/// </summary>
public static class PkiEndpoints
{
    public static void MapPkiEndpoints(this WebApplication app)
    {
        app.MapGet(CaPublication.CaCertPath, async (IInternalCaService ca) =>
        {
            if (!await ca.IsConfiguredAsync()) return Results.NotFound();
            using var caCert = await ca.LoadCaAsync();
            return Results.File(caCert.RawData, "application/pkix-cert", "ca.cer");
        });
        app.MapGet(CaPublication.CrlPath, async (IInternalCaService ca, ICertificateService certs, IConfiguration cfg) =>
        {
            if (!await ca.IsConfiguredAsync()) return Results.NotFound();
            using var caCert = await ca.LoadCaAsync();
            var revoked = (await IssuedAsync(certs, caCert)).Values.OfType<CaPublication.Revoked>();
            var days = int.TryParse(cfg["InternalCa:CrlDays"], out var d) && d > 0 ? d : 7;
            return Results.File(CaPublication.BuildCrl(caCert, revoked, DateTimeOffset.UtcNow, days), "application/pkix-crl", "ca.crl");
        });
        app.MapPost(CaPublication.OcspPath, async (HttpContext ctx, IInternalCaService ca, ICertificateService certs) =>
        {
            using var body = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(body);
            return await OcspAsync(ca, certs, body.ToArray());
        });
        // RFC 6960 A.1: GET {url}/{url-encoding of base64 of the DER OCSPRequest}.
        app.MapGet(CaPublication.OcspPath + "/{**request}", async (HttpContext ctx, IInternalCaService ca, ICertificateService certs) =>
        {
            byte[] der;
            try { der = Convert.FromBase64String(Uri.UnescapeDataString(ctx.Request.Path.Value![(CaPublication.OcspPath.Length + 1)..])); }
            catch (FormatException) { return Results.BadRequest(); }
            return await OcspAsync(ca, certs, der);
        });

        app.MapGet("/pki/ssh_ca.pub", (ILicenseService lic, IConfiguration cfg, SshCaService ssh) =>
            !lic.Has(LicenseFeatures.SshCa) ? Locked()
            : !CodeSigning.SshCaEnabled(cfg) ? Results.NotFound()
            : Results.Text(ssh.PublicKeyLine() + "\n"));

        var api = app.MapGroup("/api/v1").RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = ApiKeys.Scheme });
        api.MapPost("/ssh/sign", async (SshSignRequest body, ILicenseService lic, IConfiguration cfg, SshCaService ssh, IAuditService audit) =>
        {
            if (!lic.Has(LicenseFeatures.SshCa)) return Locked();
            if (!CodeSigning.SshCaEnabled(cfg)) return Results.NotFound();
            try { return Results.Text(await SignSshAsync(ssh, audit, body, "api") + "\n"); }
            catch (ArgumentException e) { return Results.BadRequest(e.Message); }
        });
        api.MapPost("/codesign/{id:guid}/digest", (HttpContext ctx, Guid id) => CodeSignAsync(ctx, id, cms: false));
        api.MapPost("/codesign/{id:guid}/cms", (HttpContext ctx, Guid id) => CodeSignAsync(ctx, id, cms: true));

        app.MapMethods("/scep", ["GET", "POST"], async (HttpContext ctx, ILicenseService lic, IConfiguration cfg, DeviceEnrollment enroll) =>
        {
            if (!lic.Has(LicenseFeatures.Enrollment)) return Locked();
            if (!DeviceEnrollment.ScepEnabled(cfg)) return Results.NotFound();
            switch (ctx.Request.Query["operation"].ToString())
            {
                case "GetCACaps": return Results.Text(ScepServer.Capabilities);
                case "GetCACert": return Results.Bytes(await enroll.CaCertAsync(), "application/x-x509-ca-cert");
                case "PKIOperation":
                    byte[] message;
                    if (HttpMethods.IsPost(ctx.Request.Method))
                    {
                        using var body = new MemoryStream();
                        await ctx.Request.Body.CopyToAsync(body);
                        message = body.ToArray();
                    }
                    else
                        try { message = Convert.FromBase64String(ctx.Request.Query["message"].ToString().Replace(' ', '+')); }
                        catch (FormatException) { return Results.BadRequest(); }
                    try { return Results.Bytes(await enroll.ScepAsync(message), "application/x-pki-message"); }
                    catch (CryptographicException e) { return Results.BadRequest(e.Message); }
                default: return Results.BadRequest("operation");
            }
        });

        var est = app.MapGroup("/.well-known/est");
        est.MapGet("/cacerts", async (HttpContext ctx, ILicenseService lic, IConfiguration cfg, DeviceEnrollment enroll) =>
            !lic.Has(LicenseFeatures.Enrollment) ? Locked()
            : !DeviceEnrollment.EstEnabled(cfg) ? Results.NotFound()
            : Base64Mime(ctx, await enroll.CaCertsAsync(), "application/pkcs7-mime"));
        est.MapPost("/simpleenroll", (HttpContext ctx, DeviceEnrollment enroll) => EstEnrollAsync(ctx, enroll, reenroll: false));
        est.MapPost("/simplereenroll", (HttpContext ctx, DeviceEnrollment enroll) => EstEnrollAsync(ctx, enroll, reenroll: true));
    }

    /// <summary>The body of <c>POST /api/v1/ssh/sign</c>: an OpenSSH public key line, "user" or "host", principals, optional key id and hours.</summary>
    public sealed record SshSignRequest(string PublicKey, string? Type, string[]? Principals, string? KeyId, int? Hours);

    /// <summary>Signs an SSH key as the page does (key id defaults to "&lt;user&gt;:&lt;first principal&gt;", 8 hours) and audits it.</summary>
    public static async Task<string> SignSshAsync(SshCaService ssh, IAuditService audit, SshSignRequest r, string user)
    {
        var principals = (r.Principals ?? []).Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
        var type = r.Type == "host" ? "host" : "user";
        var kid = !string.IsNullOrWhiteSpace(r.KeyId) ? r.KeyId.Trim() : $"{user}:{principals.FirstOrDefault()}";
        var cert = ssh.Sign(r.PublicKey ?? "", type == "host", kid, principals, r.Hours ?? 8);
        await audit.LogAsync("ssh.sign", "SshCa", $"{type} {kid} [{string.Join(",", principals)}]", user);
        return cert;
    }

    /// <summary>The certificates this CA issued, by serial: null when good, the revocation when revoked.</summary>
    private static async Task<Dictionary<string, CaPublication.Revoked?>> IssuedAsync(ICertificateService certs, X509Certificate2 caCert)
    {
        var map = new Dictionary<string, CaPublication.Revoked?>();
        foreach (var c in (await certs.ListAsync()).Where(c => c.Issuer == caCert.Subject && !string.IsNullOrEmpty(c.SerialNumber)))
        {
            var serial = CaPublication.NormalizeSerial(c.SerialNumber);
            map[serial] = map.GetValueOrDefault(serial) ?? (c.RevokedAt is { } at
                ? new CaPublication.Revoked(serial, new DateTimeOffset(DateTime.SpecifyKind(at, DateTimeKind.Utc)), CaPublication.ParseReason(c.RevokeReason))
                : null);
        }
        return map;
    }

    private static async Task<IResult> OcspAsync(IInternalCaService ca, ICertificateService certs, byte[] request)
    {
        if (!await ca.IsConfiguredAsync()) return Results.NotFound();
        using var caCert = await ca.LoadCaAsync();
        var known = await IssuedAsync(certs, caCert);
        return Results.Bytes(OcspResponder.Respond(request, caCert, known, DateTimeOffset.UtcNow), "application/ocsp-response");
    }

    private static async Task<IResult> CodeSignAsync(HttpContext ctx, Guid id, bool cms)
    {
        var sp = ctx.RequestServices;
        if (!sp.GetRequiredService<ILicenseService>().Has(LicenseFeatures.CodeSigning)) return Locked();
        if (!CodeSigning.Enabled(sp.GetRequiredService<IConfiguration>())) return Results.NotFound();
        using var body = new MemoryStream();
        await ctx.Request.Body.CopyToAsync(body);
        try
        {
            var signature = await CodeSigning.SignAsync(sp.GetRequiredService<ICertificateService>(), sp.GetRequiredService<IAuditService>(),
                id, body.ToArray(), cms, ctx.User.Identity?.Name);
            return Results.Bytes(signature, cms ? "application/pkcs7-signature" : "application/octet-stream");
        }
        catch (KeyNotFoundException e) { return Results.NotFound(e.Message); }
        catch (ArgumentException e) { return Results.BadRequest(e.Message); }
    }

    private static async Task<IResult> EstEnrollAsync(HttpContext ctx, DeviceEnrollment enroll, bool reenroll)
    {
        var sp = ctx.RequestServices;
        if (!sp.GetRequiredService<ILicenseService>().Has(LicenseFeatures.Enrollment)) return Locked();
        if (!DeviceEnrollment.EstEnabled(sp.GetRequiredService<IConfiguration>())) return Results.NotFound();
        if (enroll.EstUser(ctx.Request.Headers.Authorization) is not { } user)
        {
            ctx.Response.Headers.WWWAuthenticate = "Basic realm=\"EST\"";
            return Results.Unauthorized();
        }
        var csr = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
        try { return Base64Mime(ctx, await enroll.EstEnrollAsync(csr, reenroll, user), "application/pkcs7-mime; smime-type=certs-only"); }
        catch (Exception e) when (e is FormatException or CryptographicException or InvalidOperationException) { return Results.BadRequest(e.Message); }
    }

    /// <summary>EST answers in base64 (RFC 7030 §4.1.3, §4.2.3).</summary>
    private static IResult Base64Mime(HttpContext ctx, byte[] der, string type)
    {
        ctx.Response.Headers["Content-Transfer-Encoding"] = "base64";
        return Results.Text(Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks) + "\n", type);
    }

    private static IResult Locked() => Results.Text(Strings.T("lic.locked"), statusCode: StatusCodes.Status403Forbidden);
}
