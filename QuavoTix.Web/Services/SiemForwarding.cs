using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Channels;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Interfaces;
using QuavoTix.Core.Services;

namespace QuavoTix.Web.Services;

/// <summary>SIEM settings (<c>Siem:*</c>), read live; null while forwarding is off or has no host.</summary>
public sealed record SiemSettings(string Host, int Port, string Protocol, string Format, string? Thumbprint)
{
    public static SiemSettings? Read(IConfiguration cfg)
    {
        var s = cfg.GetSection("Siem");
        if (!bool.TryParse(s["Enabled"], out var on) || !on || string.IsNullOrWhiteSpace(s["Host"])) return null;
        var protocol = (s["Protocol"] ?? "udp").Trim().ToLowerInvariant();
        var port = int.TryParse(s["Port"], out var p) && p > 0 ? p : protocol == "tls" ? 6514 : 514;
        return new(s["Host"]!.Trim(), port, protocol, (s["Format"] ?? "cef").Trim().ToLowerInvariant(), s["Thumbprint"]);
    }
}

/// <summary>
/// The audit log's SIEM sink (feature <c>siem</c>): queues each record for <see cref="SiemForwarder"/>
/// and returns at once, so <see cref="IAuditService.LogAsync"/> is never slowed or failed by the SIEM.
/// A full queue drops its oldest record.
/// </summary>
public sealed class SiemSink(ILicenseService license, IConfiguration cfg) : IAuditSink
{
    private readonly Channel<AuditLog> _queue = Channel.CreateBounded<AuditLog>(
        new BoundedChannelOptions(10_000) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });

    public ChannelReader<AuditLog> Reader => _queue.Reader;

    public void Publish(AuditLog entry)
    {
        if (SiemSettings.Read(cfg) is null || !license.Has(LicenseFeatures.Siem)) return;
        _queue.Writer.TryWrite(entry);
    }
}

/// <summary>Sends the queued audit records in the background; an unreachable SIEM is logged and the record skipped.</summary>
public sealed class SiemForwarder(SiemSink sink, IConfiguration cfg, ILogger<SiemForwarder> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var sender = new SyslogSender();
        await foreach (var entry in sink.Reader.ReadAllAsync(stoppingToken))
        {
            if (SiemSettings.Read(cfg) is not { } s) continue;
            try { await sender.SendAsync(s, entry, stoppingToken); }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                log.LogWarning(e, "SIEM {Host}:{Port} ({Protocol}) unreachable; audit record {Id} not forwarded", s.Host, s.Port, s.Protocol, entry.Id);
            }
        }
    }
}

/// <summary>
/// Syslog to a SIEM: CEF (in an RFC 3164 header) or RFC 5424, over UDP, TCP (one record per line)
/// or TLS (RFC 5425 octet counting), optionally pinned to the server certificate's thumbprint.
/// The TCP/TLS connection is kept open between records and opened again once when it has dropped.
/// </summary>
public sealed class SyslogSender : IDisposable
{
    private const int Facility = 13; // log audit
    private TcpClient? _tcp;
    private Stream? _stream;
    private SiemSettings? _connectedTo;

    public async Task SendAsync(SiemSettings s, AuditLog entry, CancellationToken ct = default)
    {
        var message = Encoding.UTF8.GetBytes(Format(s.Format, entry, Environment.MachineName));
        if (s.Protocol == "udp")
        {
            using var udp = new UdpClient();
            await udp.SendAsync(message, s.Host, s.Port, ct);
            return;
        }
        byte[] frame = s.Protocol == "tls" ? [.. Encoding.ASCII.GetBytes(message.Length + " "), .. message] : [.. message, (byte)'\n'];
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var stream = await ConnectAsync(s, ct);
                await stream.WriteAsync(frame, ct);
                await stream.FlushAsync(ct);
                return;
            }
            catch (IOException) when (attempt == 0) { Close(); } // the server closed an idle connection
        }
    }

    private async Task<Stream> ConnectAsync(SiemSettings s, CancellationToken ct)
    {
        if (_stream is not null && _connectedTo == s) return _stream;
        Close();
        var tcp = new TcpClient();
        try
        {
            await tcp.ConnectAsync(s.Host, s.Port, ct);
            Stream stream = tcp.GetStream();
            if (s.Protocol == "tls")
            {
                var ssl = new SslStream(stream, false, (_, cert, _, errors) => Trusted(cert, errors, s.Thumbprint));
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = s.Host }, ct);
                stream = ssl;
            }
            (_tcp, _stream, _connectedTo) = (tcp, stream, s);
            return stream;
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
    }

    /// <summary>With a pinned thumbprint (SHA-1 as Windows shows it, or SHA-256) only that certificate is accepted; otherwise the chain must validate.</summary>
    private static bool Trusted(X509Certificate? cert, SslPolicyErrors errors, string? pin)
    {
        if (string.IsNullOrWhiteSpace(pin)) return errors == SslPolicyErrors.None;
        var want = pin.Replace(":", "").Replace(" ", "");
        return cert is not null && (want.Equals(cert.GetCertHashString(), StringComparison.OrdinalIgnoreCase)
            || want.Equals(cert.GetCertHashString(HashAlgorithmName.SHA256), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>One audit record as a syslog line; failed actions are warnings, the rest notices.</summary>
    public static string Format(string format, AuditLog e, string host)
    {
        var warning = e.Action.Contains("fail", StringComparison.OrdinalIgnoreCase);
        var pri = Facility * 8 + (warning ? 4 : 5);
        var ts = DateTime.SpecifyKind(e.Timestamp, DateTimeKind.Utc);
        var details = (e.Details ?? "").Replace('\r', ' ').Replace('\n', ' ');
        if (format == "rfc5424")
        {
            static string Sd(string v) => v.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("]", "\\]");
            return $"<{pri}>1 {ts.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)} {host} QuavoTix - audit " +
                   $"[audit@32473 action=\"{Sd(e.Action)}\" entity=\"{Sd(e.Entity)}\" user=\"{Sd(e.User ?? "-")}\"] {details}";
        }
        static string Head(string v) => v.Replace("\\", "\\\\").Replace("|", "\\|");
        static string Ext(string v) => v.Replace("\\", "\\\\").Replace("=", "\\=");
        var version = typeof(SyslogSender).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        return $"<{pri}>{ts.ToString("MMM", CultureInfo.InvariantCulture)} {ts.Day,2} {ts.ToString("HH:mm:ss", CultureInfo.InvariantCulture)} {host} " +
               $"CEF:0|QuavoTix|QuavoTix|{version}|{Head(e.Action)}|{Head(e.Action)}|{(warning ? 7 : 3)}|" +
               $"rt={new DateTimeOffset(ts).ToUnixTimeMilliseconds()} suser={Ext(e.User ?? "")} cs1Label=entity cs1={Ext(e.Entity)} msg={Ext(details)}";
    }

    private void Close()
    {
        _stream?.Dispose();
        _tcp?.Dispose();
        (_tcp, _stream, _connectedTo) = (null, null, null);
    }

    public void Dispose() => Close();
}
