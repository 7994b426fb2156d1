using System.Security.Cryptography;
using System.Text;

namespace QuavoTix.Infrastructure.Services;

/// <summary>
/// Minimal OpenSSH certificate authority (PROTOCOL.certkeys): signs an SSH
/// public key with a P-256 CA key producing an <c>*-cert-v01@openssh.com</c> line.
/// </summary>
public static class SshCertificate
{
    private static readonly string[] Supported = ["ssh-rsa", "ssh-ed25519",
        "ecdsa-sha2-nistp256", "ecdsa-sha2-nistp384", "ecdsa-sha2-nistp521"];

    // Extensions granted to user certificates.
    private static readonly string[] UserExtensions =
        ["permit-X11-forwarding", "permit-agent-forwarding", "permit-port-forwarding",
         "permit-pty", "permit-user-rc"];
/// <summary>"ecdsa-sha2-nistp256 &lt;base64 blob&gt; comment" — the CA public key line.</summary>
public static string PublicKeyLine(ECDsa ca, string comment)
{
    var blob = CaBlob(ca);
    return "ecdsa-sha2-nistp256 " + Convert.ToBase64String(blob) + " " + comment;
}

    /// <summary>OpenSSH certificate ECDSA format: string "nistp256" + string Q.</summary>
    private static byte[] CaBlob(ECDsa ca)
    {
        ECParameters p = ca.ExportParameters(includePrivateParameters: false);
        var w = new Writer();
        w.Str("ecdsa-sha2-nistp256");
        w.Str("nistp256");
        // OpenSSH encodes EC points in SEC1 form: 0x04 || X || Y.
        w.Bytes(new[] { (byte)0x04 }.Concat(p.Q.X!).Concat(p.Q.Y!).ToArray());
        return w.ToArray();
    }

    /// <summary>
    /// Parse and validate an OpenSSH public key line ("ssh-ed25519 AAAA... comment").
    /// Returns the key type and wire blob; throws for anything malformed or unsupported.
    /// </summary>
    public static (string Type, byte[] Wire) ParsePublicKey(string line)
    {
        var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || !Supported.Contains(parts[0]))
            throw new ArgumentException("Desteklenmeyen veya geçersiz SSH açık anahtarı / unsupported or invalid SSH public key.");
        byte[] wire;
        try { wire = Convert.FromBase64String(parts[1]); }
        catch (FormatException) { throw new ArgumentException("SSH açık anahtarı base64 değil / SSH public key is not base64."); }
        if (wire.Length < 4) throw new ArgumentException("Geçersiz SSH açık anahtarı / invalid SSH public key.");
        uint len = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(wire);
        if (len > wire.Length - 4 || Encoding.ASCII.GetString(wire, 4, (int)len) != parts[0])
            throw new ArgumentException("Anahtar türü uyuşmuyor / key type mismatch.");
        return (parts[0], wire);
    }

    /// <summary>Signs <paramref name="publicKeyLine"/> with <paramref name="ca"/>; returns the cert line.</summary>
    public static string Sign(ECDsa ca, string publicKeyLine, bool host, string keyId,
        string[] principals, DateTimeOffset validAfter, DateTimeOffset validBefore, ulong serial)
    {
        var (type, wire) = ParsePublicKey(publicKeyLine);
        var certType = type + "-cert-v01@openssh.com";
        // Reuse the key body that follows the type string verbatim, so the
        // exact key material is kept instead of being re-derived.
        var keyBody = wire.AsSpan(4 + type.Length);

        var buf = new Writer();
        buf.Str(certType);
        buf.Bytes(RandomNumberGenerator.GetBytes(32));   // nonce
        buf.Raw(keyBody);
        buf.U64(serial);
        buf.U32((uint)(host ? 2 : 1));                   // cert type: user=1 host=2
        buf.Str(keyId);
        var pw = new Writer();
        foreach (var p in principals) pw.Str(p);
        buf.Bytes(pw.ToArray());                         // valid principals
        buf.U64((ulong)validAfter.ToUnixTimeSeconds());
        buf.U64((ulong)validBefore.ToUnixTimeSeconds());
        buf.Bytes([]);                                   // critical options (not used)
        // Extensions: (name, empty-data) pairs in lexically sorted order.
        var ext = new Writer();
        if (!host)
        {
            // User certificates get the permit-* extensions so a normal login
            // gets a pty and forwarding works.
            foreach (var e in UserExtensions.OrderBy(e => e, StringComparer.Ordinal))
            {
                ext.Str(e);
                ext.Bytes([]); // each extension's data field is empty
            }
        }
        buf.Bytes(ext.ToArray());
        buf.Bytes([]);                                   // reserved
        buf.Bytes(CaBlob(ca));                           // signature key (CA)

        // ECDSA signature (SHA-256) over everything written so far.
        var sigBody = buf.ToArray();
        var rs = ca.SignData(sigBody, HashAlgorithmName.SHA256);
        var rw = new Writer();
        rw.Mpint(rs.AsSpan(0, rs.Length / 2));
        rw.Mpint(rs.AsSpan(rs.Length / 2));
        var sig = new Writer();
        sig.Str("ecdsa-sha2-nistp256");
        sig.Bytes(rw.ToArray());

        var cert = new Writer();
        cert.Raw(sigBody);                               // same bytes signed above
        cert.Bytes(sig.ToArray());
        return $"{certType} {Convert.ToBase64String(cert.ToArray())} {keyId}";
    }

    private sealed class Writer
    {
        private readonly MemoryStream _ms = new();
        public void U32(uint v) { Span<byte> b = stackalloc byte[4]; System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(b, v); _ms.Write(b); }
        public void U64(ulong v) { Span<byte> b = stackalloc byte[8]; System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(b, v); _ms.Write(b); }
        public void Bytes(ReadOnlySpan<byte> v) { U32((uint)v.Length); _ms.Write(v); }
        public void Str(string s) => Bytes(Encoding.UTF8.GetBytes(s));
        public void Raw(ReadOnlySpan<byte> v) => _ms.Write(v);
        /// <summary>string writer for an unsigned big-endian mpint (leading zeros stripped, 0x00 pad if high bit set).</summary>
        public void Mpint(ReadOnlySpan<byte> unsignedBigEndian)
        {
            int i = 0;
            while (i < unsignedBigEndian.Length && unsignedBigEndian[i] == 0) i++;
            var v = unsignedBigEndian[i..];
            if (v.Length > 0 && (v[0] & 0x80) != 0) { U32((uint)(v.Length + 1)); _ms.WriteByte(0); _ms.Write(v); }
            else Bytes(v);
        }
        public byte[] ToArray() => _ms.ToArray();
    }
}
