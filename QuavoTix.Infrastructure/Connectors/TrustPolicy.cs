namespace QuavoTix.Infrastructure.Connectors;

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Server-identity verification for the push connectors. Verification is the default;
/// disabling it needs an explicit, named opt-in.
/// </summary>
public static class TrustPolicy
{
    /// <summary>SHA-256 thumbprint or SHA-1 thumbprint of the TLS server certificate.</summary>
    public const string TlsKey = "TlsThumbprint";

    /// <summary>SSH host-key fingerprint, in <c>ssh-keygen -l</c> form (<c>SHA256:base64</c>) or plain SHA-256 hex.</summary>
    public const string SshKey = "HostKeyFingerprint";

    public static bool IsTrue(Dictionary<string, string> c, string key)
        => bool.TryParse(c.GetValueOrDefault(key, ""), out var v) && v;

    /// <summary>
    /// Accept when the chain validated cleanly, when the operator explicitly opted out, or when
    /// the server certificate matches a pinned thumbprint (SHA-256 or SHA-1). A pin is required
    /// for self-signed / private-CA chains.
    /// </summary>
    public static bool AcceptTls(X509Certificate2? cert, SslPolicyErrors errors, string? pinnedThumbprint, bool insecure)
    {
        if (errors == SslPolicyErrors.None) return true;     // chain + name OK
        if (insecure) return true;
        if (cert is null || string.IsNullOrWhiteSpace(pinnedThumbprint)) return false;

        var pin = NormalizeHex(pinnedThumbprint!);
        return string.Equals(pin, cert.Thumbprint, StringComparison.OrdinalIgnoreCase)
            || string.Equals(pin, Sha256Hex(cert), StringComparison.OrdinalIgnoreCase);
    }

    public static string Sha256Hex(X509Certificate2 cert) =>
        Convert.ToHexString(SHA256.HashData(cert.RawData));

    /// <summary>
    /// A handler that tries the system chain first and records the SHA-256 of the certificate it
    /// declines; <see cref="UntrustedServerException"/> then carries it so the UI can offer
    /// "pin this" instead of the bare exception.
    /// </summary>
    public static TlsGuard Tls(Dictionary<string, string> c) => new(c);

    /// <summary>
    /// Compare the received SSH host key against the pinned fingerprint.
    /// </summary>
    public static bool AcceptSshHostKey(string receivedSha256, string? expected, bool insecure)
    {
        if (insecure) return true;
        if (string.IsNullOrWhiteSpace(expected)) return false;       // fail closed, no TOFU
        return string.Equals(NormalizeSsh(expected), NormalizeSsh(receivedSha256), StringComparison.Ordinal);
    }

    /// <summary>
    /// Connects a SSH.NET client with the host key checked before it sends credentials. When the
    /// host key was rejected and the connection fails, the received fingerprint is carried in an
    /// <see cref="UntrustedServerException"/> so the caller can offer to pin exactly what the
    /// server presented.
    /// </summary>
    public static void ConnectVerified(Renci.SshNet.BaseClient client, Dictionary<string, string> c)
    {
        var expected = c.GetValueOrDefault(SshKey);
        var insecure = IsTrue(c, "HostKeyInsecure");
        string? rejected = null;

        client.HostKeyReceived += (_, e) =>
        {
            e.CanTrust = AcceptSshHostKey(e.FingerPrintSHA256, expected, insecure);
            if (!e.CanTrust) rejected = e.FingerPrintSHA256;
        };

        try { client.Connect(); }
        catch (Exception ex) when (rejected != null)
        {
            throw new UntrustedServerException(SshKey, "SHA256:" + NormalizeSsh(rejected), ex);
        }
    }

    /// <summary>
    /// Strip <c>:</c>/<c>-</c>/<c> </c> separators, so <c>AA:BB</c> and <c>aabb</c> pin the same
    /// value under a case-insensitive comparison. Used for SHA-1 and SHA-256 thumbprints.
    /// </summary>
    private static string NormalizeHex(string s) =>
        s.Replace(":", "").Replace(" ", "").Replace("-", "").Trim();

    /// <summary>Accept both the <c>SHA256:</c> form QuavoTix shows and a bare hex thumbprint.</summary>
    private static string NormalizeSsh(string s)
    {
        s = s.Trim();
        if (s.StartsWith("SHA256:", StringComparison.OrdinalIgnoreCase)) s = s[7..];
        return s.TrimEnd('=');
    }

    /// <summary>
    /// Keeps a <see cref="HttpClientHandler"/> and the rejected thumbprint together, so a caller
    /// that gets <see cref="HttpRequestException"/> out of <c>HttpClient</c> can turn it into an
    /// <see cref="UntrustedServerException"/> without holding its own state.
    /// </summary>
    public sealed class TlsGuard
    {
        public HttpClientHandler Handler { get; }
        public string? RejectedSha256 { get; private set; }

        internal TlsGuard(Dictionary<string, string> c)
        {
            var pin = c.GetValueOrDefault(TlsKey);
            var insecure = IsTrue(c, "TlsInsecure");
            Handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (_, cert, _, errors) =>
                {
                    var ok = AcceptTls(cert, errors, pin, insecure);
                    if (!ok && cert != null) RejectedSha256 = Sha256Hex(cert);
                    return ok;
                },
            };
        }

        public Exception Wrap(Exception ex) =>
            RejectedSha256 is null ? ex : new UntrustedServerException(TlsKey, RejectedSha256, ex);
    }
}

/// <summary>
/// Thrown when a server's certificate is not trusted. The fingerprint is carried so the UI can
/// offer to pin it, rather than telling an operator only that "certificate not available".
/// </summary>
public sealed class UntrustedServerException : InvalidOperationException
{
    public string TrustKey { get; }
    public string Fingerprint { get; }

    public UntrustedServerException(string trustKey, string fingerprint, Exception? inner = null)
        : base(trustKey == TrustPolicy.SshKey
            ? $"SSH host anahtarı doğrulanamadı / SSH host key not trusted: {fingerprint} — {TrustPolicy.SshKey} alanına girin / set it in {TrustPolicy.SshKey}."
            : $"TLS sertifikası doğrulanamadı / TLS certificate not trusted: {fingerprint} — {TrustPolicy.TlsKey} alanına girin / pin it in {TrustPolicy.TlsKey}.",
            inner)
    {
        TrustKey = trustKey;
        Fingerprint = fingerprint;
    }
}
