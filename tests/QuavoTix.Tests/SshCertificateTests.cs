using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using QuavoTix.Infrastructure.Services;

namespace QuavoTix.Tests;

public class SshCertificateTests
{
    private static readonly string[] UserExtensions =
        ["permit-X11-forwarding", "permit-agent-forwarding", "permit-port-forwarding", "permit-pty", "permit-user-rc"];

    [Theory]
    [InlineData(false, 1u)]
    [InlineData(true, 2u)]
    public void Sign_ProducesCertificateSignedByCa(bool host, uint certType)
    {
        using var ca = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var userKey = RandomNumberGenerator.GetBytes(32);
        var keyLine = "ssh-ed25519 " + Convert.ToBase64String([.. Str("ssh-ed25519"), .. Str(userKey)]) + " alice@laptop";
        var after = DateTimeOffset.FromUnixTimeSeconds(1_760_000_000);

        var line = SshCertificate.Sign(ca, keyLine, host, "alice-42", ["alice", "deploy"], after, after.AddHours(8), 42);

        var parts = line.Split(' ');
        Assert.Equal(["ssh-ed25519-cert-v01@openssh.com", "alice-42"], [parts[0], parts[2]]);
        var r = new Reader(Convert.FromBase64String(parts[1]));
        Assert.Equal(parts[0], r.Text());
        Assert.Equal(32, r.Bytes().Length);                                   // nonce
        Assert.Equal(userKey, r.Bytes());
        Assert.Equal((42ul, certType, "alice-42"), (r.U64(), r.U32(), r.Text()));
        var principals = new Reader(r.Bytes());
        Assert.Equal(["alice", "deploy"], new[] { principals.Text(), principals.Text() });
        Assert.False(principals.HasData);
        Assert.Equal((1_760_000_000ul, 1_760_028_800ul), (r.U64(), r.U64()));
        Assert.Empty(r.Bytes());                                              // critical options
        var extensions = new Reader(r.Bytes());
        var names = new List<string>();
        while (extensions.HasData) { names.Add(extensions.Text()); Assert.Empty(extensions.Bytes()); }
        Assert.Equal(host ? [] : UserExtensions.Order(StringComparer.Ordinal), names);
        Assert.Empty(r.Bytes());                                              // reserved
        var caKey = new Reader(r.Bytes());
        var q = ca.ExportParameters(false).Q;
        Assert.Equal(("ecdsa-sha2-nistp256", "nistp256"), (caKey.Text(), caKey.Text()));
        Assert.Equal([0x04, .. q.X!, .. q.Y!], caKey.Bytes());
        var signed = r.Consumed;
        var sig = new Reader(r.Bytes());
        Assert.False(r.HasData);
        Assert.Equal("ecdsa-sha2-nistp256", sig.Text());
        var rs = new Reader(sig.Bytes());
        byte[] signature = [.. Fixed32(rs.Bytes()), .. Fixed32(rs.Bytes())];
        Assert.True(ca.VerifyData(signed, signature, HashAlgorithmName.SHA256));
    }

    private static byte[] Str(string s) => Str(Encoding.UTF8.GetBytes(s));

    private static byte[] Str(byte[] b)
    {
        var len = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(len, (uint)b.Length);
        return [.. len, .. b];
    }

    // An SSH mpint has no leading zero unless the high bit is set; r and s are 32 bytes each.
    private static byte[] Fixed32(byte[] mpint)
    {
        var v = mpint.SkipWhile(b => b == 0).ToArray();
        Assert.True(v.Length <= 32 && (mpint.Length == v.Length || v[0] >= 0x80) && mpint.Length - v.Length <= 1);
        return [.. new byte[32 - v.Length], .. v];
    }

    private sealed class Reader(byte[] data)
    {
        private int _pos;

        public bool HasData => _pos < data.Length;
        public byte[] Consumed => data[.._pos];
        public uint U32() { var v = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(_pos)); _pos += 4; return v; }
        public ulong U64() { var v = BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(_pos)); _pos += 8; return v; }
        public byte[] Bytes() { var n = (int)U32(); var v = data[_pos..(_pos + n)]; _pos += n; return v; }
        public string Text() => Encoding.UTF8.GetString(Bytes());
    }
}
