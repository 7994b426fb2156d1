using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using QuavoTix.Core.Services;
using QuavoTix.Infrastructure.Data;

namespace QuavoTix.Infrastructure.Services;

/// <summary>
/// Certificate discovery: a target's own store through its connector, one live TLS endpoint graded
/// by <see cref="TlsPosture"/>, a network sweep (<see cref="NetworkScanner"/>) and a Certificate
/// Transparency search (<c>Discovery:CtSearchUrl</c>, crt.sh by default); and the import of what was found.
/// </summary>
public class DiscoveryService(QuavoTixDbContext db, IConnectorFactory connectors, IHttpClientFactory http, IConfiguration cfg) : IDiscoveryService
{
    /// <summary>How long a single endpoint probe may take to connect and hand over its certificate.</summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(10);

    public async Task<List<Certificate>> ScanAsync(TargetSystem target, CancellationToken ct = default)
    {
        var connector = connectors.Get(target.Type)
            ?? throw new InvalidOperationException($"{target.Type} için bağlayıcı yok / No connector for {target.Type}");
        return await connector.DiscoverAsync(target, ct);
    }

    public async Task<EndpointProbeResult> ProbeEndpointAsync(string host, int port, CancellationToken ct = default)
    {
        var (leaf, chain) = await NetworkScanner.FetchAsync(host, port, ProbeTimeout, ct);
        try
        {
            // Chain building may fetch revocation data for several seconds; keep it off the caller's thread.
            var r = await Task.Run(() => TlsPosture.Evaluate(leaf, host, chain), ct);
            r.Certificate = NetworkScanner.ToEntity(leaf, $"{host}:{port}");
            r.Certificate.Source = "endpoint";
            return r;
        }
        finally
        {
            leaf.Dispose();
            foreach (var c in chain) c.Dispose();
        }
    }

    public async Task<List<Certificate>> QueryCtLogAsync(string domain, CancellationToken ct = default)
    {
        var url = cfg["Discovery:CtSearchUrl"] is { Length: > 0 } u ? u : "https://crt.sh/";
        using var client = http.CreateClient();
        client.Timeout = TimeSpan.FromSeconds(60);
        var body = await client.GetStringAsync($"{url.TrimEnd('/')}/?q={Uri.EscapeDataString(domain)}&output=json", ct);
        using var doc = JsonDocument.Parse(body);
        var list = new List<Certificate>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in doc.RootElement.EnumerateArray())
        {
            string Str(string p) => e.TryGetProperty(p, out var v) ? v.GetString() ?? "" : "";
            DateTime Date(string p) => DateTime.Parse(Str(p), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            var serial = Str("serial_number").ToUpperInvariant();
            // A CT search lists a certificate and its precertificate: same issuer and serial. The serial is
            // the row's key, since a search result carries no fingerprint.
            var key = CtKey(serial);
            if (!seen.Add(key)) continue;
            var cn = Str("common_name");
            var notAfter = Date("not_after");
            list.Add(new Certificate
            {
                Name = cn.Length > 0 ? cn : domain,
                Subject = "CN=" + cn,
                Issuer = Str("issuer_name"),
                SanDomains = Str("name_value").Replace('\n', ','),
                SerialNumber = serial,
                Thumbprint = key,
                NotBefore = Date("not_before"),
                NotAfter = notAfter,
                Status = StatusOf(notAfter),
                Source = "ct",
            });
        }
        return list;
    }

    public async Task<List<Certificate>> ScanNetworkAsync(string targets, string ports, CancellationToken ct = default)
        => await NetworkScanner.SweepAsync(NetworkScanner.ExpandTargets(targets), NetworkScanner.ParsePorts(ports), ct);

    public async Task<int> ImportAsync(IEnumerable<Certificate> certs, CancellationToken ct = default)
    {
        // Every row is known by its thumbprint and by its CT key, so a certificate found both on the
        // wire and in a CT log is stored once.
        var known = (await db.Certificates.Select(c => new { c.Thumbprint, c.SerialNumber }).ToListAsync(ct))
            .SelectMany(c => new[] { c.Thumbprint, CtKey(c.SerialNumber) }).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var added = 0;
        foreach (var c in certs)
        {
            FillKeys(c);
            var serialKey = c.SerialNumber.Length > 0 ? CtKey(c.SerialNumber) : null;
            if (known.Contains(c.Thumbprint) || serialKey != null && known.Contains(serialKey)) continue;
            known.Add(c.Thumbprint);
            if (serialKey != null) known.Add(serialKey);
            c.CreatedAt = c.UpdatedAt = DateTime.UtcNow;
            db.Certificates.Add(c);
            added++;
        }
        await db.SaveChangesAsync(ct);
        return added;
    }

    /// <summary>
    /// Gives a row without a thumbprint or serial those of its certificate file where it has one;
    /// otherwise the thumbprint becomes a key made of what identifies the row (source, location,
    /// names, expiry day), so the next scan of the same certificate still deduplicates.
    /// </summary>
    private static void FillKeys(Certificate c)
    {
        if (!string.IsNullOrEmpty(c.Thumbprint) && !string.IsNullOrEmpty(c.SerialNumber)) return;
        if (c.PfxPath is { } path && File.Exists(path))
        {
            using var x = X509CertificateLoader.LoadPkcs12FromFile(path, c.PfxPassword);
            c.Thumbprint = string.IsNullOrEmpty(c.Thumbprint) ? x.Thumbprint : c.Thumbprint;
            c.SerialNumber = string.IsNullOrEmpty(c.SerialNumber) ? x.SerialNumber : c.SerialNumber;
            return;
        }
        c.SerialNumber ??= "";
        if (string.IsNullOrEmpty(c.Thumbprint))
            c.Thumbprint = $"{c.Source}:" + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(
                $"{c.Notes}|{c.Subject}|{c.Issuer}|{c.SerialNumber}|{c.NotAfter:yyyy-MM-dd}")));
    }

    /// <summary>The key of a CT search row, which carries no fingerprint: its serial.</summary>
    private static string CtKey(string serial) => $"ct:{serial}";

    private static CertificateStatus StatusOf(DateTime notAfter)
    {
        var days = (notAfter - DateTime.UtcNow).TotalDays;
        return days < 0 ? CertificateStatus.Expired : days <= 30 ? CertificateStatus.Expiring : CertificateStatus.Active;
    }
}
