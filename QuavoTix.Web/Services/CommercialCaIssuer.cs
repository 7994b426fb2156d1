using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.EntityFrameworkCore;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using QuavoTix.Core.Services;
using QuavoTix.Infrastructure.Data;
using QuavoTix.Infrastructure.Services;

namespace QuavoTix.Web.Services;

/// <summary>
/// Certificate requests through the commercial CAs (DigiCert, Sectigo, GlobalSign): the Enterprise
/// "commercial-ca" gate in front of <see cref="CommercialCaOrders"/>.
/// </summary>
public sealed class CommercialCaIssuer(ILicenseService license, IEnumerable<ICommercialCa> cas, CommercialCaOrders orders)
{
    /// <summary>The CAs a request may choose: the configured ones, none without the licence.</summary>
    public IEnumerable<ICommercialCa> Enabled => license.Has(LicenseFeatures.CommercialCa) ? cas.Where(c => c.Enabled) : [];

    /// <summary>See <see cref="CommercialCaOrders.OrderAsync"/>.</summary>
    public Task<Certificate> IssueAsync(string issuer, string commonName, string[] domains, int validityDays,
        Guid? requestId = null, string? owner = null, Guid? teamId = null, CancellationToken ct = default) =>
        license.Has(LicenseFeatures.CommercialCa)
            ? orders.OrderAsync(issuer, commonName, domains, validityDays, requestId, owner, teamId, ct)
            : throw new InvalidOperationException("Ticari CA için lisans gerekli / a license is required for commercial CAs.");
}

/// <summary>
/// Orders at a commercial CA with a key made here, and collects the orders the CA did not issue at once
/// (<see cref="CaOrder"/>, kept with their key) once it has. Settings, read live: <c>DigiCert:BaseUrl</c>,
/// <c>ApiKey</c> (sealed), <c>OrganizationId</c>, <c>ProductNameId</c>; <c>Sectigo:BaseUrl</c>, <c>CustomerUri</c>,
/// <c>Login</c>, <c>Password</c> (sealed), <c>OrgId</c>, <c>CertType</c>, <c>Term</c>; <c>GlobalSign:BaseUrl</c>,
/// <c>ApiKey</c>, <c>ApiSecret</c> (both sealed), <c>ClientCertThumbprint</c> (the mTLS certificate in the
/// certificate store, <see cref="GlobalSignCa.CreateClient"/>).
/// </summary>
public sealed class CommercialCaOrders(QuavoTixDbContext db, IEnumerable<ICommercialCa> cas, IServiceProvider sp, IAuditService audit, IConfiguration cfg)
{
    public const string Pending = "pending", Completed = "completed", Failed = "failed";

    /// <summary>
    /// Orders <paramref name="domains"/> from the CA whose Source is <paramref name="issuer"/> and returns the
    /// certificate (not yet saved) when issued at once; otherwise stores the order for the poller and throws
    /// <see cref="CaOrderPendingException"/>.
    /// </summary>
    public async Task<Certificate> OrderAsync(string issuer, string commonName, string[] domains, int validityDays,
        Guid? requestId, string? owner, Guid? teamId, CancellationToken ct = default)
    {
        var ca = cas.FirstOrDefault(c => c.Source == issuer && c.Enabled)
                 ?? throw new InvalidOperationException($"{issuer}: CA yapılandırılmamış / the CA is not configured.");
        using var key = RSA.Create(2048);
        var req = new CertificateRequest("CN=" + commonName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        foreach (var d in domains) san.AddDnsName(d);
        req.CertificateExtensions.Add(san.Build());

        var status = await ca.SubmitAsync(req.CreateSigningRequestPem(), commonName, domains, validityDays, ct);
        if (status.Signed is { } signed) return await ToCertificateAsync(ca, signed, key, domains, ct);

        db.CaOrders.Add(new CaOrder
        {
            Provider = ca.Source, OrderRef = status.OrderRef, CommonName = commonName, Sans = string.Join(",", domains),
            KeyPem = key.ExportPkcs8PrivateKeyPem(), RequestId = requestId, Owner = owner, TeamId = teamId,
        });
        await db.SaveChangesAsync(ct);
        throw new CaOrderPendingException(ca.DisplayName, status.OrderRef);
    }

    /// <summary>
    /// Asks the CA about every pending order; an issued one is stored as a certificate and finishes its request
    /// (deployed to the request's target, noted on its ticket); one the CA refused fails it. An unreachable CA
    /// is asked again next time.
    /// </summary>
    public async Task CollectAsync(CancellationToken ct = default)
    {
        foreach (var o in await db.CaOrders.Where(o => o.Status == Pending).ToListAsync(ct))
        {
            var r = o.RequestId is Guid id ? await db.CertRequests.FindAsync([id], ct) : null;
            var ca = cas.FirstOrDefault(c => c.Source == o.Provider);
            string note;
            o.CheckedAt = DateTime.UtcNow;
            try
            {
                var status = await (ca ?? throw new InvalidOperationException(o.Provider + ": unknown CA")).CheckAsync(o.OrderRef, ct);
                if (status.Signed is not { } signed) { await db.SaveChangesAsync(ct); continue; }
                using var key = RSA.Create();
                key.ImportFromPem(o.KeyPem);
                var cert = await ToCertificateAsync(ca, signed, key, (o.Sans ?? o.CommonName).Split(','), ct);
                cert.Owner = o.Owner; cert.TeamId = o.TeamId;
                await sp.GetRequiredService<ICertificateService>().CreateAsync(cert, ct);
                o.Status = Completed; o.CertificateId = cert.Id; o.Error = null;
                note = $"{ca.DisplayName}: {CertRequestStatus.Issued} {cert.Thumbprint}";
                if (r is not null)
                {
                    r.Status = CertRequestStatus.Issued; r.CertificateId = cert.Id; r.Error = null;
                    if (r.TargetId is Guid target)
                    {
                        var dep = await sp.GetRequiredService<IDeploymentService>().DeployAsync(cert.Id, target, ct);
                        if (dep.Status != DeploymentStatus.Success)
                        {
                            r.Error = "Dağıtım başarısız / Deployment failed: " + dep.Error;
                            note += " — " + r.Error;
                        }
                    }
                }
                await audit.LogAsync("request.issued", "CaOrder", $"{o.CommonName} -> {o.Provider} {o.OrderRef} -> {cert.Thumbprint}");
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
            {
                await db.SaveChangesAsync(ct);
                continue;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                o.Status = Failed; o.Error = ex.Message;
                if (r is not null) { r.Status = CertRequestStatus.Failed; r.Error = ex.Message; }
                note = $"{ca?.DisplayName ?? o.Provider}: {CertRequestStatus.Failed} — {ex.Message}";
                await audit.LogAsync("request.failed", "CaOrder", $"{o.CommonName} ({o.Provider} {o.OrderRef}): {ex.Message}");
            }
            if (r is not null) await ItsmProviders.TrackAsync(sp, r, note, ct);
            await db.SaveChangesAsync(ct);
        }
    }

    /// <summary>The signed certificate with its key as a PFX in <c>Certificates:OutputPath</c>, as an inventory record.</summary>
    private async Task<Certificate> ToCertificateAsync(ICommercialCa ca, SignedCertificate signed, RSA key, string[] domains, CancellationToken ct)
    {
        using var leaf = X509Certificate2.CreateFromPem(signed.CertPem);
        using var withKey = leaf.CopyWithPrivateKey(key);
        var all = new X509Certificate2Collection { withKey };
        if (signed.ChainPem.Length > 0) all.ImportFromPem(signed.ChainPem);
        var dir = CertRequestService.OutputDirOf(cfg);
        Directory.CreateDirectory(dir);
        var pwd = SecretGenerator.NewPassword(24);
        var pfxPath = Path.Combine(dir, $"{domains[0]}_{DateTime.UtcNow:yyyyMMddHHmmss}.pfx");
        await File.WriteAllBytesAsync(pfxPath, all.Export(X509ContentType.Pfx, pwd)!, ct);
        return CertificateFacts.Fill(new Certificate
        {
            Name = domains[0], Subject = leaf.Subject, Issuer = leaf.Issuer, PfxPath = pfxPath, PfxPassword = pwd,
            SanDomains = string.Join(",", domains), Source = ca.Source,
        }, leaf);
    }

    public static DigiCertCa DigiCert(IServiceProvider sp)
    {
        var (s, open) = Section(sp, "DigiCert");
        return new(Http(sp), new(s["BaseUrl"] ?? "", open("ApiKey"), s["OrganizationId"] ?? "", s["ProductNameId"] ?? ""));
    }

    public static SectigoCa Sectigo(IServiceProvider sp)
    {
        var (s, open) = Section(sp, "Sectigo");
        return new(Http(sp), new(s["BaseUrl"] ?? "", s["CustomerUri"] ?? "", s["Login"] ?? "", open("Password"),
            s["OrgId"] ?? "", s["CertType"] ?? "", s["Term"] ?? ""));
    }

    public static GlobalSignCa GlobalSign(IServiceProvider sp)
    {
        var (s, open) = Section(sp, "GlobalSign");
        var thumbprint = s["ClientCertThumbprint"] ?? "";
        return new(thumbprint.Length > 0 ? GlobalSignCa.CreateClient(thumbprint) : Http(sp),
            new(s["BaseUrl"] ?? "", open("ApiKey"), open("ApiSecret"), thumbprint));
    }

    private static HttpClient Http(IServiceProvider sp) => sp.GetRequiredService<IHttpClientFactory>().CreateClient();

    private static (IConfigurationSection, Func<string, string>) Section(IServiceProvider sp, string name)
    {
        var s = sp.GetRequiredService<IConfiguration>().GetSection(name);
        var protector = sp.GetRequiredService<ISecretProtector>();
        return (s, key => SecretValue.Open(protector, s[key] ?? ""));
    }
}

/// <summary>
/// Collects pending commercial-CA orders every few minutes (<see cref="CommercialCaOrders.CollectAsync"/>) under the
/// <c>JobStates</c> lease <see cref="Job"/>, so that one instance of several asks the CA.
/// </summary>
public sealed class CaOrderPoller(IServiceScopeFactory scopes, ILogger<CaOrderPoller> log) : BackgroundService
{
    public const string Job = "ca-orders";

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(5));
        while (await timer.WaitForNextTickAsync(stop))
        {
            try { await RunOnceAsync(stop); }
            catch (Exception ex) when (!stop.IsCancellationRequested) { log.LogError(ex, "CA order poll failed"); }
        }
    }

    /// <summary>One pass when orders are pending and no other instance holds the lease; true when it ran.</summary>
    public async Task<bool> RunOnceAsync(CancellationToken ct = default)
    {
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<QuavoTixDbContext>();
        if (!await db.CaOrders.AnyAsync(o => o.Status == CommercialCaOrders.Pending, ct)
            || !await JobGate.TryAcquireAsync(db, Job, TimeSpan.FromMinutes(10), ct)) return false;
        await scope.ServiceProvider.GetRequiredService<CommercialCaOrders>().CollectAsync(ct);
        await JobGate.CompleteAsync(db, Job, ct);
        return true;
    }
}
