using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Interfaces;
using QuavoTix.Web.Services;

namespace QuavoTix.Tests.Web;

public class SiemTests
{
    private static readonly AuditLog Entry = new() { Action = "auth.fail", Entity = "AppUser", User = "mallory", Details = "from=10.0.0.9" };

    [Fact]
    public async Task FreeEdition_ForwardsNothing_WhileTheSenderDeliversRfc5424OverUdp()
    {
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)listener.Client.LocalEndPoint!).Port;
        using var app = new AppFactory();
        foreach (var (k, v) in new Dictionary<string, string> { ["Enabled"] = "true", ["Host"] = "127.0.0.1", ["Port"] = port.ToString(), ["Protocol"] = "udp" })
            app.Settings["Siem:" + k] = v;

        await app.With<IAuditService, bool>(async a => { await a.LogAsync("auth.login", "AppUser", null, "admin"); return true; });
        var gated = listener.ReceiveAsync();
        Assert.NotSame(gated, await Task.WhenAny(gated, Task.Delay(1500)));

        using var sender = new SyslogSender();
        await sender.SendAsync(new SiemSettings("127.0.0.1", port, "udp", "rfc5424", null), Entry);
        var line = Encoding.UTF8.GetString((await gated).Buffer);
        Assert.StartsWith("<108>1 ", line);
        Assert.EndsWith(" QuavoTix - audit [audit@32473 action=\"auth.fail\" entity=\"AppUser\" user=\"mallory\"] from=10.0.0.9", line);
    }

    [Fact]
    public async Task Sender_DeliversCefOverTls_ToThePinnedCertificateOnly()
    {
        using var key = RSA.Create(2048);
        using var cert = new CertificateRequest("CN=siem.test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var settings = new SiemSettings("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "tls", "cef", cert.GetCertHashString(HashAlgorithmName.SHA256));

        var received = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            await using var ssl = new SslStream(client.GetStream());
            await ssl.AuthenticateAsServerAsync(cert);
            var buf = new byte[4096];
            for (var n = 0; ;)
            {
                n += await ssl.ReadAsync(buf.AsMemory(n));
                var text = Encoding.UTF8.GetString(buf, 0, n);
                if (text.IndexOf(' ') is > 0 and var sp && n >= sp + 1 + int.Parse(text[..sp])) return text;
            }
        });
        using (var sender = new SyslogSender()) await sender.SendAsync(settings, Entry);
        var frame = await received;

        var space = frame.IndexOf(' ');
        Assert.Equal(int.Parse(frame[..space]), Encoding.UTF8.GetByteCount(frame[(space + 1)..]));
        Assert.StartsWith("<108>", frame[(space + 1)..]);
        Assert.Contains("CEF:0|QuavoTix|QuavoTix|", frame);
        Assert.Contains("|auth.fail|auth.fail|7|rt=", frame);
        Assert.Contains("suser=mallory cs1Label=entity cs1=AppUser msg=from\\=10.0.0.9", frame);

        var refused = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            await using var ssl = new SslStream(client.GetStream());
            try { await ssl.AuthenticateAsServerAsync(cert); } catch (IOException) { } catch (AuthenticationException) { }
        });
        using (var sender = new SyslogSender())
            await Assert.ThrowsAsync<AuthenticationException>(() => sender.SendAsync(settings with { Thumbprint = "00112233" }, Entry));
        await refused;
        listener.Stop();
    }
}
