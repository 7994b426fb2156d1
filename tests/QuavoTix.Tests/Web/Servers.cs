using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace QuavoTix.Tests.Web;

/// <summary>Starts the outside servers and stand-ins the tests use, on 127.0.0.1.</summary>
internal static class Servers
{
    /// <summary>The repository root (the folder of QuavoTix.sln).</summary>
    public static string Repo { get; } = FindRepo();

    /// <summary>Starts a server process and waits until it accepts connections on <paramref name="port"/>.</summary>
    public static Process Start(string file, string args, int port, Dictionary<string, string>? env = null)
    {
        var psi = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var (k, v) in env ?? []) psi.Environment[k] = v;
        var p = Process.Start(psi)!;
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        for (var i = 0; i < 100; i++)
        {
            try { using var tcp = new TcpClient("127.0.0.1", port); return p; }
            catch (SocketException) when (!p.HasExited) { Thread.Sleep(100); }
        }
        p.Kill();
        throw new TimeoutException($"{file} is not listening on {port}");
    }

    /// <summary>
    /// Writes <c>ca.pem</c>, and <c>cert.pem</c>/<c>key.pem</c> for localhost and 127.0.0.1 signed by it,
    /// into <paramref name="dir"/>: the TLS certificate of a pebble the tests start.
    /// </summary>
    public static void WritePebbleTls(string dir)
    {
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caReq = new CertificateRequest("CN=QuavoTix test CA", caKey, HashAlgorithmName.SHA256);
        caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var ca = caReq.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(2));
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(System.Net.IPAddress.Loopback);
        req.CertificateExtensions.Add(san.Build());
        using var tls = req.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1), [1, 2, 3]);
        File.WriteAllText(Path.Combine(dir, "ca.pem"), ca.ExportCertificatePem());
        File.WriteAllText(Path.Combine(dir, "cert.pem"), tls.ExportCertificatePem());
        File.WriteAllText(Path.Combine(dir, "key.pem"), key.ExportPkcs8PrivateKeyPem());
    }

    /// <summary>Publishes a TXT record through pebble-challtestsrv's management API on <paramref name="managementPort"/>.</summary>
    public static async Task SetTxtAsync(int managementPort, string name, string value)
    {
        using var http = new HttpClient();
        (await http.PostAsJsonAsync($"http://127.0.0.1:{managementPort}/set-txt", new { host = name + ".", value })).EnsureSuccessStatusCode();
    }

    private static string FindRepo()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "QuavoTix.sln"))) d = d.Parent!;
        return d.FullName;
    }
}
