using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Connectors;
using QuavoTix.Infrastructure.Services;
using QuavoTix.Web.Components.Pages;
using QuavoTix.Web.Components.Shared;
using Bunit;
using Microsoft.Extensions.DependencyInjection;

using static QuavoTix.Tests.Web.Servers;

namespace QuavoTix.Tests.Web;

/// <summary>
/// Deployment through the connectors as Program registers them: SSH to Debian's sshd on 127.0.0.1:2228,
/// REST to the Proxmox stand-in (stubs/proxmox) on 127.0.0.1:5180.
/// </summary>
public class DeploymentTests(AppFactory app, DeploymentTests.Sshd sshd) : IClassFixture<AppFactory>, IClassFixture<DeploymentTests.Sshd>
{
    [Fact]
    public async Task SshConnectionTest_RejectsUnknownHostKey_ThenPassesOnceTrusted()
    {
        var t = await AddTargetAsync(TargetType.LinuxNginx, "ssh-trust", sshd.Settings("SHA256:bm90LXRoZS1ob3N0LWtleQ"));
        var conn = app.Services.GetRequiredService<IConnectorFactory>().Get(t.Type)!;

        var ex = await Assert.ThrowsAsync<UntrustedServerException>(() => conn.TestConnectionAsync(t));
        Assert.Equal(TrustPolicy.SshKey, ex.TrustKey);
        Assert.Equal(sshd.HostKeyFingerprint, ex.Fingerprint);

        // What "Trust this fingerprint" stores on /targets.
        var cur = ConnSchema.Parse(t.ConnectionJson);
        cur[ex.TrustKey] = ex.Fingerprint;
        t.ConnectionJson = JsonSerializer.Serialize(cur);
        await app.With<ITargetSystemService, bool>(async s => { await s.UpdateAsync(t); return true; });

        Assert.True(await conn.TestConnectionAsync((await app.With<ITargetSystemService, TargetSystem?>(s => s.GetAsync(t.Id)))!));
    }

    [Fact]
    public async Task SshDeploy_InstallsAndReloads_AndAFailedTestRestoresThePreviousCertificate()
    {
        var dir = Directory.CreateTempSubdirectory("quavotix-ssh-").FullName;
        var settings = sshd.Settings(sshd.HostKeyFingerprint);
        settings["RemoteCertPath"] = dir + "/live/site.crt";
        settings["RemoteKeyPath"] = dir + "/live/site.key";
        settings["TestCommand"] = $"openssl x509 -noout -in {dir}/live/site.crt";
        settings["ReloadCommand"] = $"touch {dir}/reloaded";
        var t = await AddTargetAsync(TargetType.LinuxNginx, "ssh-web", settings);
        var (first, firstX) = await AddCertificateAsync("first.example");

        var ok = await app.With<IDeploymentService, Deployment>(s => s.DeployAsync(first.Id, t.Id));
        Assert.Equal(DeploymentStatus.Success, ok.Status);
        Assert.Equal(firstX.Thumbprint, X509Certificate2.CreateFromPem(File.ReadAllText(dir + "/live/site.crt")).Thumbprint);
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(dir + "/live/site.key"));
        Assert.True(File.Exists(dir + "/reloaded"));

        // A signed certificate for a key that was never made on the target: the certificate is installed, the key is not.
        var csr = (ICsrCapableConnector)app.Services.GetRequiredService<IConnectorFactory>().Get(t.Type)!;
        using var unpaired = SelfSigned("unpaired.example");
        var partial = await Assert.ThrowsAsync<InvalidOperationException>(() => csr.InstallSignedAsync(t, unpaired.ExportCertificatePem(), ""));
        Assert.Contains("SSH install", partial.Message);
        Assert.Equal(firstX.Thumbprint, X509Certificate2.CreateFromPem(File.ReadAllText(dir + "/live/site.crt")).Thumbprint);

        settings["TestCommand"] = "false";
        t.ConnectionJson = JsonSerializer.Serialize(settings);
        await app.With<ITargetSystemService, bool>(async s => { await s.UpdateAsync(t); return true; });
        var (second, _) = await AddCertificateAsync("second.example");

        var failed = await app.With<IDeploymentService, Deployment>(s => s.DeployAsync(second.Id, t.Id));
        Assert.Equal(DeploymentStatus.Failed, failed.Status);
        Assert.Contains("SSH test", failed.Error);
        Assert.Equal(firstX.Thumbprint, X509Certificate2.CreateFromPem(File.ReadAllText(dir + "/live/site.crt")).Thumbprint);

        var log = await app.With<IDeploymentService, List<Deployment>>(s => s.ListAsync());
        Assert.Contains(log, d => d.Id == failed.Id && d.Error == failed.Error && d.TargetSystem.Name == "ssh-web");
    }

    [Fact]
    public async Task RestDeploy_ToProxmox_FailsOnUntrustedTls_ThenUploadsOncePinned()
    {
        var data = Directory.CreateTempSubdirectory("quavotix-pve-").FullName;
        using var tls = SelfSigned("127.0.0.1");
        File.WriteAllText(data + "/tls.crt", tls.ExportCertificatePem());
        File.WriteAllText(data + "/tls.key", tls.GetRSAPrivateKey()!.ExportPkcs8PrivateKeyPem());
        var standIn = Start("node", Path.Combine(Repo, "stubs/proxmox/server.js"), 5180, new()
        {
            ["PORT"] = "5180", ["TLS_CERT"] = data + "/tls.crt", ["TLS_KEY"] = data + "/tls.key",
            ["TOKEN"] = "root@pam!quavotix=6f1d", ["DATA_DIR"] = data,
        });
        try
        {
            var settings = new Dictionary<string, string> { ["Host"] = "127.0.0.1:5180", ["ApiToken"] = "root@pam!quavotix=6f1d", ["Node"] = "pve" };
            var t = await AddTargetAsync(TargetType.Proxmox, "pve", settings);
            var (cert, x) = await AddCertificateAsync("pve.example");

            var refused = await app.With<IDeploymentService, Deployment>(s => s.DeployAsync(cert.Id, t.Id));
            Assert.Equal(DeploymentStatus.Failed, refused.Status);
            Assert.Contains(TrustPolicy.Sha256Hex(tls), refused.Error);
            Assert.False(File.Exists(data + "/pve/pveproxy-ssl.pem"));

            settings[TrustPolicy.TlsKey] = TrustPolicy.Sha256Hex(tls);
            t.ConnectionJson = JsonSerializer.Serialize(settings);
            await app.With<ITargetSystemService, bool>(async s => { await s.UpdateAsync(t); return true; });

            var done = await app.With<IDeploymentService, Deployment>(s => s.DeployAsync(cert.Id, t.Id));
            Assert.Equal(DeploymentStatus.Success, done.Status);
            Assert.Equal(x.Thumbprint, X509Certificate2.CreateFromPem(File.ReadAllText(data + "/pve/pveproxy-ssl.pem")).Thumbprint);
        }
        finally { standIn.Kill(); standIn.WaitForExit(); }
    }

    [Fact]
    public async Task KeystoreDeploy_ImportsAnEcCertificateUnderItsAlias()
    {
        var dir = Directory.CreateTempSubdirectory("quavotix-jks-").FullName;
        var settings = sshd.Settings(sshd.HostKeyFingerprint);
        settings["KeystorePath"] = dir + "/keystore.p12";
        settings["KeystorePassword"] = "changeit";
        var t = await AddTargetAsync(TargetType.JavaKeystore, "jks", settings);
        var (cert, x) = await AddCertificateAsync("ec.example", ec: true);

        var d = await app.With<IDeploymentService, Deployment>(s => s.DeployAsync(cert.Id, t.Id));

        Assert.True(d.Status == DeploymentStatus.Success, d.Error);
        using var stored = X509CertificateLoader.LoadPkcs12FromFile(dir + "/keystore.p12", "changeit");
        Assert.Equal((x.Thumbprint, true), (stored.Thumbprint, stored.HasPrivateKey));
    }

    [Fact]
    public void PfxFallbackReader_OpensAKeyUnderPbes2WithHmacSha256()
    {
        using var x = SelfSigned("pbes2.example");
        var pfx = x.ExportPkcs12(Pkcs12ExportPbeParameters.Pbes2Aes256Sha256, "pfx-pass"); // as OpenSSL 3 writes it

        using var key = RSA.Create();
        key.ImportPkcs8PrivateKey(PemUtil.TryReadPrivateKeyPkcs8(pfx, "pfx-pass"), out _);

        Assert.Equal(x.GetRSAPublicKey()!.ExportRSAPublicKey(), key.ExportRSAPublicKey());
    }

    [Fact]
    public async Task HttpsUpload_OfACertificateWithoutItsPfx_FailsAndSendsNothing()
    {
        using var sink = new HttpSink();
        var t = await AddTargetAsync(TargetType.GenericHttps, "upload", new() { ["UploadUrl"] = sink.Url + "upload" });
        var manual = await app.With<ICertificateService, Certificate>(s => s.CreateAsync(new Certificate
        { Name = "nopfx.example", Subject = "CN=nopfx.example", Issuer = "Manual", SerialNumber = "n1", Thumbprint = "n1", NotBefore = DateTime.UtcNow, NotAfter = DateTime.UtcNow.AddDays(90) }));

        var d = await app.With<IDeploymentService, Deployment>(s => s.DeployAsync(manual.Id, t.Id));

        Assert.Equal(DeploymentStatus.Failed, d.Status);
        Assert.Empty(sink.Received);
    }

    [Fact]
    public async Task TargetsPage_ShowsTheHost_AndNoStoredSecret()
    {
        await AddTargetAsync(TargetType.LinuxNginx, "secret-web", new() { ["Host"] = "web01.example", ["Password"] = "s3cret-pw" });
        using var host = new PageHost(app, "Operator");
        var page = host.Render<Targets>();
        page.WaitForAssertion(() => Assert.Contains("web01.example", page.Markup));
        Assert.DoesNotContain("s3cret-pw", page.Markup);
    }

    [Fact]
    public void Build_KeepsStoredSecretsAndOtherKeys_DropsBlankOptionals_WritesStrings()
    {
        var schema = ConnSchema.For(TargetType.LinuxNginx);
        var stored = ConnSchema.Parse("""{"Host":"old","Port":2222,"Password":"s3cret","ReloadCommand":"x","HostKeyInsecure":"true"}""");
        var form = ConnSchema.Seed(schema, stored);
        Assert.Equal("", form["Password"]);
        Assert.Equal("2222", form["Port"]);

        form["Host"] = " web01 ";
        form["ReloadCommand"] = "";
        var json = ConnSchema.Parse(ConnSchema.Build(schema, form, stored));

        Assert.Equal(new Dictionary<string, string>
        {
            ["Host"] = "web01", ["Port"] = "2222", ["Password"] = "s3cret", ["HostKeyInsecure"] = "true", ["User"] = "root",
        }, json);
        Assert.False(ConnSchema.Validate(schema, new() { ["Host"] = " " }, out var err));
        Assert.NotNull(err);
    }

    private async Task<TargetSystem> AddTargetAsync(TargetType type, string name, Dictionary<string, string> settings) =>
        await app.With<ITargetSystemService, TargetSystem>(s =>
            s.CreateAsync(new TargetSystem { Name = name, Type = type, ConnectionJson = JsonSerializer.Serialize(settings) }));

    private async Task<(Certificate, X509Certificate2)> AddCertificateAsync(string cn, bool ec = false)
    {
        var x = SelfSigned(cn, ec);
        var pfx = Path.Combine(app.Root, cn + ".pfx");
        File.WriteAllBytes(pfx, x.Export(X509ContentType.Pfx, "pfx-pass"));
        var cert = CertificateFacts.Fill(new Certificate { Name = cn, Subject = x.Subject, Issuer = x.Issuer, PfxPath = pfx, PfxPassword = "pfx-pass" }, x);
        return (await app.With<ICertificateService, Certificate>(s => s.CreateAsync(cert)), x);
    }

    private static X509Certificate2 SelfSigned(string cn, bool ec = false)
    {
        using var rsa = RSA.Create(2048);
        using var p256 = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = ec ? new CertificateRequest("CN=" + cn, p256, HashAlgorithmName.SHA256)
            : new CertificateRequest("CN=" + cn, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        if (System.Net.IPAddress.TryParse(cn, out var ip)) san.AddIpAddress(ip); else san.AddDnsName(cn);
        req.CertificateExtensions.Add(san.Build());
        return req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(90));
    }

    private static string Run(string file, params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true })!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return output;
    }


    /// <summary>Debian's sshd on 127.0.0.1:2228 (or the given port) with its own host key, accepting this user's test key only.</summary>
    public class Sshd : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory("quavotix-sshd-").FullName;
        private readonly Process process;
        private readonly int port;

        public string HostKeyFingerprint { get; }

        public Sshd() : this(2228) { }

        protected Sshd(int port)
        {
            this.port = port;
            Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", dir + "/host_key");
            Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", dir + "/client_key");
            File.Copy(dir + "/client_key.pub", dir + "/authorized_keys");
            HostKeyFingerprint = Run("ssh-keygen", "-l", "-f", dir + "/host_key.pub").Split(' ')[1];
            File.WriteAllText(dir + "/sshd_config", $"""
                ListenAddress 127.0.0.1
                Port {port}
                HostKey {dir}/host_key
                AuthorizedKeysFile {dir}/authorized_keys
                PidFile {dir}/sshd.pid
                StrictModes no
                UsePAM no
                PasswordAuthentication no
                PermitRootLogin prohibit-password
                Subsystem sftp internal-sftp
                """);
            if (Environment.UserName == "root") Directory.CreateDirectory("/run/sshd");
            process = Start("/usr/sbin/sshd", $"-D -e -f {dir}/sshd_config", port);
        }

        /// <summary>Connection settings for a target on this sshd, pinned to <paramref name="fingerprint"/>.</summary>
        public Dictionary<string, string> Settings(string fingerprint) => new()
        {
            ["Host"] = "127.0.0.1", ["Port"] = port.ToString(), ["User"] = Environment.UserName,
            ["KeyPath"] = dir + "/client_key", [TrustPolicy.SshKey] = fingerprint,
        };

        public void Dispose()
        {
            process.Kill(true);
            process.WaitForExit();
            Directory.Delete(dir, true);
        }
    }
}
