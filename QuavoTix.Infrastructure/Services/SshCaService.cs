using System.Buffers.Binary;
using System.Security.Cryptography;
using QuavoTix.Core.Interfaces;
using Microsoft.Extensions.Configuration;

namespace QuavoTix.Infrastructure.Services;

/// <summary>The SSH CA key and signing. The SSH CA has its own P-256 key,
/// separate from the X.509 CA. The private key is kept as a PEM file, wrapped
/// by <see cref="ISecretProtector"/> when one is configured.</summary>
public sealed class SshCaService
{
    public const int MaxUserHours = 720;
    public const int MaxHostHours = 9528;
    private readonly IConfiguration _cfg;
    private readonly ISecretProtector? _protector;

    public SshCaService(IConfiguration cfg, ISecretProtector? protector = null)
    {
        _cfg = cfg;
        _protector = protector;
    }

    private string KeyPath => _cfg["SshCa:Path"] is { Length: > 0 } path
        ? path
        : Path.Combine(_cfg["InternalCa:Path"] ?? "ca", "ssh_ca.key");

    public bool Exists => File.Exists(KeyPath);

    private ECDsa Load()
    {
        if (!File.Exists(KeyPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(KeyPath))!);
            using var fresh = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var pem = new string(PemEncoding.Write("PRIVATE KEY", fresh.ExportPkcs8PrivateKey()));
            File.WriteAllText(KeyPath, _protector?.Protect(pem) ?? pem);
        }
        var text = File.ReadAllText(KeyPath);
        var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(_protector != null && !text.StartsWith("-----", StringComparison.Ordinal) ? _protector.Unprotect(text) : text);
        return ecdsa;
    }

    /// <summary>The CA public key as an SSH public key line.</summary>
    public string PublicKeyLine()
    {
        using var key = Load();
        return SshCertificate.PublicKeyLine(key, "QuavoTix SSH CA");
    }

    /// <summary>Signs a client public key line into an OpenSSH certificate. The
    /// certificate's validity starts five minutes before <paramref name="now"/>,
    /// which defaults to the wall clock. It ends <paramref name="validHours"/>
    /// hours after <paramref name="now"/>.</summary>
    public string Sign(string publicKeyLine, bool host,
        string keyId, string[] principals, int validHours, DateTimeOffset? now = null)
    {
        if (principals.Length == 0) throw new ArgumentException("En az bir principal gerekli / at least one principal is required.");
        if (validHours < 1 || validHours > (host ? MaxHostHours : MaxUserHours))
            throw new ArgumentException($"Geçerlilik 1–{(host ? MaxHostHours : MaxUserHours)} saat / validity 1–{(host ? MaxHostHours : MaxUserHours)} hours.");
        using var key = Load();
        var start = now ?? DateTimeOffset.UtcNow;
        var expires = start.AddHours(validHours);
        return SshCertificate.Sign(key, publicKeyLine, host, keyId, principals,
            start.AddMinutes(-5), expires, BinaryPrimitives.ReadUInt64BigEndian(RandomNumberGenerator.GetBytes(8)));
    }
}
