using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace QuavoTix.Tests.Web;

/// <summary>
/// The app with its internal CA and output folder in the content root, the expiry warning sent to a
/// loopback chat webhook, direct issuance behind approval (Admins only), and Debian's pebble on
/// 127.0.0.1:14100 as the ACME CA, told to treat every challenge as valid.
/// </summary>
public sealed class CertApp : AppFactory, IAsyncLifetime
{
    public const string AcmeDirectory = "https://127.0.0.1:14100/dir";
    public HttpSink Chat { get; } = new();
    private readonly string dir = Directory.CreateTempSubdirectory("quavotix-pebble-").FullName;
    private Process? pebble;

    public CertApp()
    {
        Settings["InternalCa:Path"] = Path.Combine(Root, "ca");
        Settings["Certificates:OutputPath"] = Path.Combine(Root, "certs");
        Settings["Notifications:SlackWebhookUrl"] = Chat.Url;
        Settings["Workflow:RequireApproval"] = "true";
        Settings["Acme:TrustedCaFile"] = Path.Combine(dir, "ca.pem");
    }

    public async Task InitializeAsync()
    {
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caReq = new CertificateRequest("CN=QuavoTix renewal test CA", caKey, HashAlgorithmName.SHA256);
        caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var ca = caReq.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(2));
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(System.Net.IPAddress.Loopback);
        req.CertificateExtensions.Add(san.Build());
        using var tls = req.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1), [7]);
        File.WriteAllText(Path.Combine(dir, "ca.pem"), ca.ExportCertificatePem());
        File.WriteAllText(Path.Combine(dir, "cert.pem"), tls.ExportCertificatePem());
        File.WriteAllText(Path.Combine(dir, "key.pem"), key.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(Path.Combine(dir, "pebble.json"), $$"""
            {"pebble": {"listenAddress": "127.0.0.1:14100", "managementListenAddress": "127.0.0.1:14101",
              "certificate": "{{dir}}/cert.pem", "privateKey": "{{dir}}/key.pem", "httpPort": 14180, "tlsPort": 14181, "ocspResponderURL": ""} }
            """);
        var psi = new ProcessStartInfo("pebble", $"-config {dir}/pebble.json") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.Environment["PEBBLE_VA_ALWAYS_VALID"] = "1";
        psi.Environment["PEBBLE_WFE_NONCEREJECT"] = "0";
        pebble = Process.Start(psi)!;
        pebble.OutputDataReceived += (_, _) => { };
        pebble.ErrorDataReceived += (_, _) => { };
        pebble.BeginOutputReadLine();
        pebble.BeginErrorReadLine();
        for (var i = 0; ; i++)
        {
            try { using var c = new TcpClient(); await c.ConnectAsync("127.0.0.1", 14100); return; }
            catch (SocketException) when (i < 100) { await Task.Delay(100); }
        }
    }

    public Task DisposeAsync()
    {
        pebble?.Kill(true);
        pebble?.WaitForExit();
        Chat.Dispose();
        Dispose();
        Directory.Delete(dir, true);
        return Task.CompletedTask;
    }
}

/// <summary>The certificate, renewal and pages tests share one <see cref="CertApp"/> (one pebble on its port).</summary>
[CollectionDefinition(Name)]
public class CertAppCollection : ICollectionFixture<CertApp>
{
    public const string Name = "certificates";
}
