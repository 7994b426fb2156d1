/*
 * Handles a plain HTTPS appliance in three ways: it checks reachability, reads the certificate the
 * endpoint serves, and posts a PFX as multipart form data. The test and upload paths go through a
 * TrustPolicy handler. When that policy has recorded a rejected certificate, a failure is rethrown
 * through guard.Wrap. Discovery opens its own TCP and TLS connection and accepts whatever
 * certificate it is shown.
 */
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using QuavoTix.Core.Entities;

namespace QuavoTix.Infrastructure.Connectors;

/// <summary>Generic HTTPS connector: reachability test, discovery of the served certificate,
/// and PFX upload to a configured URL.</summary>
public class GenericHttpsConnector : ConnectorBase
{
    public override string Name => "Generic HTTPS";
    public override QuavoTix.Core.Enums.TargetType Type => QuavoTix.Core.Enums.TargetType.GenericHttps;

    public override async Task<bool> TestConnectionAsync(TargetSystem target, CancellationToken ct = default)
    {
        var c = Parse(target);
        // TestUrl takes precedence; BaseUrl is used only when TestUrl is absent.
        var url = c.GetValueOrDefault("TestUrl", c.GetValueOrDefault("BaseUrl", ""));
        if (string.IsNullOrEmpty(url)) return false;
        var guard = TrustPolicy.Tls(c);
        // Any status below 500 counts as reachable, so a 404 or 401 returns true and a 503 returns
        // false.
        try { using var http = new HttpClient(guard.Handler); var r = await http.GetAsync(url, ct); return r.IsSuccessStatusCode || (int)r.StatusCode < 500; }
        // A pin mismatch fails the TLS handshake and surfaces as an HttpRequestException;
        // when the guard recorded a rejected certificate, rethrow it wrapped.
        catch (HttpRequestException ex) when (guard.RejectedSha256 is not null) { throw guard.Wrap(ex); }
        catch { return false; }
    }

    public override async Task<List<Certificate>> DiscoverAsync(TargetSystem target, CancellationToken ct = default)
    {
        // Live endpoint probe — open TLS to the host, extract the served leaf cert.
        var c = Parse(target);
        var raw = c.GetValueOrDefault("TestUrl", c.GetValueOrDefault("BaseUrl", ""));
        if (string.IsNullOrWhiteSpace(raw)) return [];

        if (!Uri.TryCreate(raw.Contains("://") ? raw : "https://" + raw, UriKind.Absolute, out var uri)) return [];
        var host = uri.Host;
        var port = uri.Port == 80 ? 443 : uri.Port;

        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The probe stops after 10 seconds or when the caller cancels, whichever comes first.
            timeout.CancelAfter(TimeSpan.FromSeconds(10));

            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, port, timeout.Token);
            await using var stream = tcp.GetStream();

            // Validation callback returns true so we land the cert even on deliberately-untrusted endpoints.
            using var ssl = new SslStream(stream, leaveInnerStreamOpen: false, (_, _, _, _) => true);
            // SslProtocols.None leaves the protocol choice to the operating system.
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = host,
                EnabledSslProtocols = SslProtocols.None // negotiate highest
            }, timeout.Token);

            var leaf = ssl.RemoteCertificate;
            if (leaf is null) return [];

            using var x509 = new X509Certificate2(leaf);
            var notAfter = x509.NotAfter.ToUniversalTime();
            var sans = x509.Extensions["2.5.29.17"]?.Format(false).Replace("\r", "").Replace("\n", ",").Trim(',');

            return
            [
                new Certificate
                {
                    Name           = x509.GetNameInfo(X509NameType.SimpleName, false),
                    Subject        = x509.SubjectName.Name,
                    SanDomains     = sans,
                    Issuer         = x509.IssuerName.Name,
                    SerialNumber   = x509.SerialNumber,
                    Thumbprint     = x509.Thumbprint,
                    NotBefore      = x509.NotBefore.ToUniversalTime(),
                    NotAfter       = notAfter,
                    Status         = notAfter < DateTime.UtcNow ? QuavoTix.Core.Enums.CertificateStatus.Expired : QuavoTix.Core.Enums.CertificateStatus.Active,
                    Source         = "endpoint"
                }
            ];
        }
        catch
        {
            // TLS handshake/DNS/connect errors are non-fatal — the appliance may legitimately
            // sit behind a different control mechanism (mTLS, IP allowlist, etc.). Just yield nothing.
            return [];
        }
    }

    public override async Task DeployAsync(Certificate certificate, TargetSystem target, CancellationToken ct = default)
    {
        // Missing UploadUrl fails before any connection is opened.
        var c = Parse(target); var url = c.GetValueOrDefault("UploadUrl", ""); if (string.IsNullOrEmpty(url)) throw new InvalidOperationException("UploadUrl not configured");
        var guard = TrustPolicy.Tls(c);
        using var http = new HttpClient(guard.Handler);
        // The bearer header is sent only when AuthToken is present and non-empty.
        if (c.TryGetValue("AuthToken", out var t) && !string.IsNullOrEmpty(t)) http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", t);
        using var form = new MultipartFormDataContent();
        if (!string.IsNullOrEmpty(certificate.PfxPath) && File.Exists(certificate.PfxPath))
        {
            var bytes = await File.ReadAllBytesAsync(certificate.PfxPath, ct);
            var bc = new ByteArrayContent(bytes); bc.Headers.ContentType = new MediaTypeHeaderValue("application/x-pkcs12");
            // The PFX is sent as the form field "file" with its original file name and type
            // application/x-pkcs12.
            form.Add(bc, "file", Path.GetFileName(certificate.PfxPath));
        }
        else throw new InvalidOperationException("PFX not found.");
        // The password field is added only when a password is set.
        if (!string.IsNullOrEmpty(certificate.PfxPassword)) form.Add(new StringContent(certificate.PfxPassword), "password");
        HttpResponseMessage resp;
        try { resp = await http.PostAsync(url, form, ct); }
        catch (HttpRequestException ex) when (guard.RejectedSha256 is not null) { throw guard.Wrap(ex); }
        // Any non-success status throws an HttpRequestException here, outside the pin-mismatch
        // wrapping.
        resp.EnsureSuccessStatusCode();
    }

    public override Task RemoveAsync(Certificate certificate, TargetSystem target, CancellationToken ct = default) => Task.CompletedTask;
}
