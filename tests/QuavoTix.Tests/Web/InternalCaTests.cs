using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Services;
using QuavoTix.Web.Services;
using Microsoft.Extensions.DependencyInjection;

namespace QuavoTix.Tests.Web;

/// <summary>
/// The Internal CA and its endpoints as Program joins them. Enterprise jobs (SSH CA, code signing,
/// SCEP/EST) begin behind their gates: their endpoints refuse, their classes are called directly.
/// Key on target runs against Debian's sshd on 127.0.0.1:2232.
/// </summary>
public class InternalCaTests(InternalCaTests.PkiApp app, InternalCaTests.Sshd2232 sshd)
    : IClassFixture<InternalCaTests.PkiApp>, IClassFixture<InternalCaTests.Sshd2232>
{
    private const string ApiKey = "test-api-key";

    public sealed class PkiApp : AppFactory
    {
        public PkiApp()
        {
            Settings["InternalCa:Path"] = Path.Combine(Root, "ca");
            Settings["Api:KeyHash"] = ApiKeys.Hash(ApiKey);
            Settings["SshCa:Enabled"] = Settings["CodeSigning:Enabled"] = Settings["Scep:Enabled"] = Settings["Est:Enabled"] = "true";
            Settings["Scep:ChallengePassword"] = "scep-secret";
            Settings["Est:Username"] = "router";
            Settings["Est:Password"] = "est-secret";
        }
    }

    public sealed class Sshd2232() : DeploymentTests.Sshd(2232);

    [Fact]
    public async Task EnsuredCa_IsPublished_AndIssuesServerCertificateIntoInventory()
    {
        var ca = await app.With<IInternalCaService, X509Certificate2>(async s => { await s.EnsureCaAsync(); return await s.LoadCaAsync(); });
        var published = await app.Browser().GetByteArrayAsync("/pki/ca.cer");
        Assert.Equal(ca.RawData, published);

        var (cert, pfx) = await IssueAsync("web.internal");

        Assert.Equal("internalca", cert.Source);
        Assert.Equal(CertificateStatus.Active, (await app.With<ICertificateService, Certificate?>(s => s.GetAsync(cert.Id)))!.Status);
        Assert.True(pfx.HasPrivateKey);
        Assert.True(Chains(pfx, ca));
    }

    [Fact]
    public async Task KeyOnTarget_MakesKeyOnSshTarget_InstallsSignedCertificate_AndRecordsIt()
    {
        var dir = Directory.CreateTempSubdirectory("quavotix-kot-").FullName;
        var settings = sshd.Settings(sshd.HostKeyFingerprint);
        settings["RemoteCertPath"] = dir + "/live/site.crt";
        settings["RemoteKeyPath"] = dir + "/live/site.key";
        settings["TestCommand"] = $"openssl x509 -noout -in {dir}/live/site.crt";
        settings["ReloadCommand"] = $"touch {dir}/reloaded";
        var target = await app.With<ITargetSystemService, TargetSystem>(s =>
            s.CreateAsync(new TargetSystem { Name = "kot-web", Type = TargetType.LinuxNginx, ConnectionJson = JsonSerializer.Serialize(settings) }));

        // AD CS is an Enterprise issuer: refused before anything runs on the target.
        var locked = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            app.With<KeyOnTargetIssuer, Certificate>(k => k.IssueAsync(target.Id, "kot.example", ["www.kot.example"], "adcs", 30, "admin")));
        Assert.Contains("licensed", locked.Message);
        Assert.False(Directory.Exists(dir + "/live"));

        var cert = await app.With<KeyOnTargetIssuer, Certificate>(k => k.IssueAsync(target.Id, "kot.example", ["www.kot.example"], "internalca", 30, "admin"));

        var installed = X509Certificate2.CreateFromPem(File.ReadAllText(dir + "/live/site.crt"));
        using var key = RSA.Create();
        key.ImportFromPem(File.ReadAllText(dir + "/live/site.key"));
        Assert.Equal(installed.GetRSAPublicKey()!.ExportSubjectPublicKeyInfo(), key.ExportSubjectPublicKeyInfo());
        Assert.True(File.Exists(dir + "/reloaded"));
        Assert.Equal(installed.Thumbprint, cert.Thumbprint);
        Assert.Equal(["www.kot.example", "kot.example"], installed.Extensions.OfType<X509SubjectAlternativeNameExtension>().Single().EnumerateDnsNames());
        Assert.True(cert.KeyOnTarget);
        Assert.Null(cert.PfxPath);
        Assert.Equal(target.Id, cert.CsrTargetId);
        Assert.Contains(await Audit(), a => a.Action == "kot.issue" && a.User == "admin" && a.Details!.Contains("kot-web"));

        // Renewing makes a new key on the target and installs the new certificate there.
        await app.With<IRenewalService, string>(r => r.ForceRenewAsync(cert.Id));
        var renewed = X509Certificate2.CreateFromPem(File.ReadAllText(dir + "/live/site.crt"));
        Assert.NotEqual(installed.GetRSAPublicKey()!.ExportSubjectPublicKeyInfo(), renewed.GetRSAPublicKey()!.ExportSubjectPublicKeyInfo());
    }

    [Fact]
    public async Task SshCa_RefusedWithoutLicence_SignsUserKeyBehindTheGate()
    {
        Assert.Equal(HttpStatusCode.Forbidden, (await app.Browser().GetAsync("/pki/ssh_ca.pub")).StatusCode);
        var api = app.Browser();
        var body = JsonContent(new { publicKey = "x", principals = new[] { "deploy" } });
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.PostAsync("/api/v1/ssh/sign", body)).StatusCode);
        api.DefaultRequestHeaders.Add(ApiKeys.Header, ApiKey);
        Assert.Equal(HttpStatusCode.Forbidden, (await api.PostAsync("/api/v1/ssh/sign", body)).StatusCode);

        var dir = Directory.CreateTempSubdirectory("quavotix-sshca-").FullName;
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", dir + "/id");
        var ssh = app.Services.GetRequiredService<SshCaService>();
        File.WriteAllText(dir + "/ca.pub", ssh.PublicKeyLine() + "\n");
        File.WriteAllText(dir + "/id-cert.pub", await app.With<IAuditService, string>(audit => PkiEndpoints.SignSshAsync(ssh, audit,
            new(File.ReadAllText(dir + "/id.pub"), "user", ["deploy", " ops "], null, 2), "api")));

        var shown = Run("ssh-keygen", "-L", "-f", dir + "/id-cert.pub");
        Assert.Contains("user certificate", shown);
        Assert.Contains("Key ID: \"api:deploy\"", shown);
        Assert.Contains(Run("ssh-keygen", "-l", "-f", dir + "/ca.pub").Split(' ')[1], shown);
        Assert.Contains(await Audit(), a => a.Action == "ssh.sign" && a.Details == "user api:deploy [deploy,ops]");
    }

    [Fact]
    public async Task CodeSigning_RefusedWithoutLicence_SignsDigestAndDetachedCmsBehindTheGate()
    {
        var cert = await app.With<IInternalCaService, Certificate>(s => s.IssueCodeSigningAsync("CN=Build Signing", 30, app.Root, "pfx-pass"));
        await app.With<ICertificateService, Certificate>(s => s.CreateAsync(cert));
        var api = app.Browser();
        api.DefaultRequestHeaders.Add(ApiKeys.Header, ApiKey);
        var refused = await api.PostAsync($"/api/v1/codesign/{cert.Id}/cms", new ByteArrayContent([1, 2, 3]));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);

        var content = Encoding.UTF8.GetBytes("release-1.0.zip contents");
        var digest = SHA256.HashData(content);
        var sig = await Sign(cert.Id, digest, cms: false);
        var cms = await Sign(cert.Id, content, cms: true);

        using var pub = X509CertificateLoader.LoadPkcs12CollectionFromFile(cert.PfxPath!, "pfx-pass").First(c => c.HasPrivateKey);
        Assert.True(pub.GetRSAPublicKey()!.VerifyHash(digest, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var signed = new SignedCms(new ContentInfo(content), detached: true);
        signed.Decode(cms);
        signed.CheckSignature(verifySignatureOnly: true);
        Assert.Equal(pub.Thumbprint, signed.SignerInfos[0].Certificate!.Thumbprint);
        await Assert.ThrowsAsync<ArgumentException>(() => Sign(cert.Id, [1, 2, 3], cms: false));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => Sign(Guid.NewGuid(), digest, cms: false));
        var audit = await Audit();
        Assert.Contains(audit, a => a.Action == "codesign.digest" && a.Details!.EndsWith(Convert.ToHexString(digest)));
        Assert.Contains(audit, a => a.Action == "codesign.cms" && a.User == "ci");

        Task<byte[]> Sign(Guid id, byte[] input, bool cms) =>
            app.With<IServiceProvider, byte[]>(sp => CodeSigning.SignAsync(sp.GetRequiredService<ICertificateService>(),
                sp.GetRequiredService<IAuditService>(), id, input, cms, "ci"));
    }

    [Fact]
    public async Task CrlAndOcsp_ReadBackByOpenssl_ListTheRevokedAndPassTheGood()
    {
        var (good, goodX) = await IssueAsync("good.internal");
        var (revoked, revokedX) = await IssueAsync("revoked.internal");
        await app.With<ICertificateService, bool>(async s => { await s.RevokeAsync(revoked.Id, "keyCompromise"); return true; });
        var dir = Directory.CreateTempSubdirectory("quavotix-pki-").FullName;
        var c = app.Browser();
        File.WriteAllBytes(dir + "/ca.cer", await c.GetByteArrayAsync("/pki/ca.cer"));
        File.WriteAllText(dir + "/good.pem", goodX.ExportCertificatePem());
        File.WriteAllText(dir + "/revoked.pem", revokedX.ExportCertificatePem());
        Run("openssl", "x509", "-inform", "DER", "-in", dir + "/ca.cer", "-out", dir + "/ca.pem");

        File.WriteAllBytes(dir + "/ca.crl", await c.GetByteArrayAsync("/pki/crl"));
        var crl = Run("openssl", "crl", "-inform", "DER", "-in", dir + "/ca.crl", "-CAfile", dir + "/ca.pem", "-text");
        Assert.Contains("verify OK", crl);
        Assert.Contains("Serial Number: " + CaPublication.NormalizeSerial(revoked.SerialNumber), crl);
        Assert.DoesNotContain(CaPublication.NormalizeSerial(good.SerialNumber), crl);
        Assert.Contains("Key Compromise", crl);

        Run("openssl", "ocsp", "-issuer", dir + "/ca.pem", "-cert", dir + "/good.pem", "-cert", dir + "/revoked.pem", "-reqout", dir + "/req.der");
        var req = File.ReadAllBytes(dir + "/req.der");
        var post = await c.PostAsync("/pki/ocsp", new ByteArrayContent(req) { Headers = { ContentType = new("application/ocsp-request") } });
        File.WriteAllBytes(dir + "/post.der", await post.Content.ReadAsByteArrayAsync());
        File.WriteAllBytes(dir + "/get.der", await c.GetByteArrayAsync("/pki/ocsp/" + Uri.EscapeDataString(Convert.ToBase64String(req))));
        foreach (var resp in new[] { "post.der", "get.der" })
        {
            var text = Run("openssl", "ocsp", "-respin", dir + "/" + resp, "-no_nonce", "-issuer", dir + "/ca.pem",
                "-CAfile", dir + "/ca.pem", "-cert", dir + "/good.pem", "-cert", dir + "/revoked.pem");
            Assert.Contains("Response verify OK", text);
            Assert.Contains(dir + "/good.pem: good", text);
            Assert.Contains(dir + "/revoked.pem: revoked", text);
            Assert.Contains("Reason: keyCompromise", text);
        }
    }

    [Fact]
    public async Task Scep_RefusedWithoutLicence_IssuesToDeviceWithTheChallengeBehindTheGate()
    {
        Assert.Equal(HttpStatusCode.Forbidden, (await app.Browser().GetAsync("/scep?operation=GetCACaps")).StatusCode);
        var caDer = await app.With<DeviceEnrollment, byte[]>(e => e.CaCertAsync());
        using var ca = X509CertificateLoader.LoadCertificate(caDer);
        using var deviceKey = RSA.Create(2048);

        var (status, issued) = await ScepEnroll("wrong", deviceKey, ca);
        Assert.Equal("2", status);
        Assert.Null(issued);

        (status, issued) = await ScepEnroll("scep-secret", deviceKey, ca);
        Assert.Equal("0", status);
        Assert.Equal("CN=printer01", issued!.Subject);
        Assert.Equal(deviceKey.ExportSubjectPublicKeyInfo(), issued.GetRSAPublicKey()!.ExportSubjectPublicKeyInfo());
        Assert.True(Chains(issued, ca));
        var row = (await app.With<ICertificateService, List<Certificate>>(s => s.ListAsync())).Single(x => x.Thumbprint == issued.Thumbprint);
        Assert.Equal("scep", row.Tags);
        Assert.Contains(await Audit(), a => a.Action == "enroll.scep" && a.Details!.Contains(issued.Thumbprint));
        Assert.Contains(await Audit(), a => a.Action == "enroll.scep.fail");
    }

    [Fact]
    public async Task Est_RefusedWithoutLicence_EnrollsAndReenrollsWithBasicAuthBehindTheGate()
    {
        Assert.Equal(HttpStatusCode.Forbidden, (await app.Browser().GetAsync("/.well-known/est/cacerts")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await app.Browser().PostAsync("/.well-known/est/simpleenroll", new StringContent(""))).StatusCode);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var csr = Convert.ToBase64String(new CertificateRequest("CN=router01", key, HashAlgorithmName.SHA256).CreateSigningRequest());

        var user = await app.With<DeviceEnrollment, string?[]>(e => Task.FromResult(new[]
        {
            e.EstUser("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("router:est-secret"))),
            e.EstUser("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("router:wrong"))),
        }));
        Assert.Equal(["router", null], user);
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.With<DeviceEnrollment, byte[]>(e => e.EstEnrollAsync(csr, reenroll: true, "router")));

        var first = Certs(await app.With<DeviceEnrollment, byte[]>(e => e.EstEnrollAsync(csr, reenroll: false, "router")));
        var renewed = Certs(await app.With<DeviceEnrollment, byte[]>(e => e.EstEnrollAsync(csr, reenroll: true, "router")));
        var caCerts = Certs(await app.With<DeviceEnrollment, byte[]>(e => e.CaCertsAsync()));

        Assert.Equal("CN=router01", renewed.Subject);
        Assert.NotEqual(first.SerialNumber, renewed.SerialNumber);
        Assert.True(Chains(renewed, caCerts));
        var audit = await Audit();
        Assert.Contains(audit, a => a.Action == "enroll.est" && a.User == "router" && a.Details!.Contains(first.Thumbprint));
        Assert.Contains(audit, a => a.Action == "enroll.est.reenroll" && a.Details!.Contains(renewed.Thumbprint));

        static X509Certificate2 Certs(byte[] p7)
        {
            var cms = new SignedCms();
            cms.Decode(p7);
            return cms.Certificates.Single();
        }
    }

    /// <summary>A SCEP client: a PKCSReq (challenge in the CSR, enveloped to the CA, signed by a
    /// self-signed certificate of the device key) and the reading of the CA's CertRep.</summary>
    private async Task<(string? Status, X509Certificate2? Issued)> ScepEnroll(string challenge, RSA deviceKey, X509Certificate2 ca)
    {
        var req = new CertificateRequest("CN=printer01", deviceKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.OtherRequestAttributes.Add(ScepServer.Printable("1.2.840.113549.1.9.7", challenge));
        using var self = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
        var envelope = new EnvelopedCms(new ContentInfo(req.CreateSigningRequest()), new AlgorithmIdentifier(new Oid("2.16.840.1.101.3.4.1.42")));
        envelope.Encrypt(new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, ca));
        var message = new SignedCms(new ContentInfo(envelope.Encode()));
        var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, self) { DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1") };
        signer.SignedAttributes.Add(ScepServer.Printable(ScepServer.MessageTypeOid, "19"));
        signer.SignedAttributes.Add(ScepServer.Printable(ScepServer.TransactionIdOid, Guid.NewGuid().ToString("N")));
        signer.SignedAttributes.Add(ScepServer.OctetString(ScepServer.SenderNonceOid, RandomNumberGenerator.GetBytes(16)));
        message.ComputeSignature(signer);

        var rep = new SignedCms();
        rep.Decode(await app.With<DeviceEnrollment, byte[]>(e => e.ScepAsync(message.Encode())));
        rep.CheckSignature(new X509Certificate2Collection(ca), verifySignatureOnly: true);
        var status = ScepServer.Text(rep.SignerInfos[0], ScepServer.PkiStatusOid);
        if (status != "0") return (status, null);
        var reply = new EnvelopedCms();
        reply.Decode(rep.ContentInfo.Content);
        reply.Decrypt(new X509Certificate2Collection(self));
        var certs = new SignedCms();
        certs.Decode(reply.ContentInfo.Content);
        return (status, certs.Certificates.Single());
    }

    private async Task<(Certificate, X509Certificate2)> IssueAsync(string name)
    {
        var cert = await app.With<IInternalCaService, Certificate>(s => s.IssueAsync("CN=" + name, [name], 90, app.Root, "pfx-pass"));
        await app.With<ICertificateService, Certificate>(s => s.CreateAsync(cert));
        return (cert, X509CertificateLoader.LoadPkcs12FromFile(cert.PfxPath!, "pfx-pass"));
    }

    private Task<List<AuditLog>> Audit() => app.With<IAuditService, List<AuditLog>>(a => a.ListAsync(500));

    private static bool Chains(X509Certificate2 leaf, X509Certificate2 ca)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(leaf);
    }

    private static StringContent JsonContent(object body) => new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    private static string Run(string file, params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"{file} failed: {error}");
        return output.Result + error;
    }
}
