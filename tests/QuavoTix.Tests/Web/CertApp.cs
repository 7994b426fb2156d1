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

    public Task InitializeAsync()
    {
        Servers.WritePebbleTls(dir);
        File.WriteAllText(Path.Combine(dir, "pebble.json"), $$"""
            {"pebble": {"listenAddress": "127.0.0.1:14100", "managementListenAddress": "127.0.0.1:14101",
              "certificate": "{{dir}}/cert.pem", "privateKey": "{{dir}}/key.pem", "httpPort": 14180, "tlsPort": 14181, "ocspResponderURL": ""} }
            """);
        pebble = Servers.Start("pebble", $"-config {dir}/pebble.json", 14100,
            new() { ["PEBBLE_VA_ALWAYS_VALID"] = "1", ["PEBBLE_WFE_NONCEREJECT"] = "0" });
        return Task.CompletedTask;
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
