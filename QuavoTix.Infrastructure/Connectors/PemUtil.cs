/*
 * Converts a PKCS#12 (PFX) file into PEM text: the certificate, its issuer chain and a PKCS#8
 * private key, each in base64 between BEGIN/END label lines. BundleFromPfx and Split load the file
 * with exportable, ephemeral keys and pass the key-bearing certificate to ExportPkcs8. When the
 * platform export throws a CryptographicException, ExportPkcs8 rereads the raw file and
 * TryReadPrivateKeyPkcs8 walks the PKCS#12 ASN.1 itself. That reader decrypts the shrouded key bag
 * with either the PKCS#12 SHA-1 KDF and 3DES or PBKDF2 and AES-CBC, and turns any exception into
 * null.
 */
namespace QuavoTix.Infrastructure.Connectors;

using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

public static class PemUtil
{
    /// <summary>
    /// Base64 text is cut into 64-character lines, the last holding the remainder, so 100 base64
    /// characters give lines of 64 and 36. AppendLine ends every line, END included, with a
    /// newline, so two results can be concatenated directly.
    /// </summary>
    public static string Encode(string label, byte[] data)
    {
        var b64 = Convert.ToBase64String(data);
        var sb = new StringBuilder();
        sb.AppendLine($"-----BEGIN {label}-----");
        for (int i = 0; i < b64.Length; i += 64)
            sb.AppendLine(b64.Substring(i, Math.Min(64, b64.Length - i)));
        sb.AppendLine($"-----END {label}-----");
        return sb.ToString();
    }

    /// <summary>
    /// Returns the certificate PEM followed by the private key PEM; no chain certificates are
    /// included here, unlike Split.
    /// </summary>
    public static string BundleFromPfx(string pfxPath, string password)
    {
        using var pfx = new X509Certificate2(pfxPath, password,
            X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);

        var cert = Encode("CERTIFICATE", pfx.Export(X509ContentType.Cert));
        var key = Encode("PRIVATE KEY", ExportPkcs8(pfx, pfxPath, password));

        return cert + key;
    }

    /// <summary>
    /// All three are PEM strings; Chain holds the issuers found in the file, from the leaf's issuer
    /// upward, and is empty when none match.
    /// </summary>
    public sealed record PemParts(string Cert, string Chain, string Key)
    {
        public string FullChain => Cert + Chain;
    }

    public static PemParts Split(string pfxPath, string password)
    {
        if (string.IsNullOrEmpty(pfxPath) || !File.Exists(pfxPath))
            throw new InvalidOperationException("PFX bulunamadı / PFX not found.");

        var col = new X509Certificate2Collection();
        col.Import(pfxPath, password, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
        try
        {
            // The leaf is the first certificate in import order that carries a private key.
            var leaf = col.Cast<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey)
                ?? throw new InvalidOperationException("PFX içinde özel anahtar yok / PFX has no private key.");

            var chain = new StringBuilder();
            var current = leaf;
            // Seeding the set with the leaf's thumbprint stops a self-signed certificate, whose
            // subject equals its issuer, from matching itself forever.
            var used = new HashSet<string> { leaf.Thumbprint };
            while (true)
            {
                // Issuers match on byte-exact DER names, so two names that differ only in encoding
                // do not link.
                var issuer = col.Cast<X509Certificate2>().FirstOrDefault(c =>
                    !used.Contains(c.Thumbprint) &&
                    c.SubjectName.RawData.AsSpan().SequenceEqual(current.IssuerName.RawData));
                if (issuer == null) break;
                chain.Append(Encode("CERTIFICATE", issuer.RawData));
                used.Add(issuer.Thumbprint);
                current = issuer;
            }

            return new PemParts(
                Encode("CERTIFICATE", leaf.RawData),
                chain.ToString(),
                Encode("PRIVATE KEY", ExportPkcs8(leaf, pfxPath, password)));
        }
        finally
        {
            // Every imported certificate, the leaf included, is disposed once its key has been
            // exported; the returned record holds only strings.
            foreach (var c in col) c.Dispose();
        }
    }

    /// <summary>
    /// ECDSA is tried before RSA; a key of neither type throws InvalidOperationException, which the
    /// catch below does not handle.
    /// </summary>
    private static byte[] ExportPkcs8(X509Certificate2 pfx, string pfxPath, string password)
    {
        try
        {
            using var ecdsa = pfx.GetECDsaPrivateKey();
            if (ecdsa != null) return ecdsa.ExportPkcs8PrivateKey();
            using var rsa = pfx.GetRSAPrivateKey()
                ?? throw new InvalidOperationException("PFX has no RSA or ECDSA private key.");
            return rsa.ExportPkcs8PrivateKey();
        }
        catch (CryptographicException)
        {
            // Falls back to the managed reader below, which only understands a
            // subset: PBE-SHA1-3DES and PBES2 (PBKDF2 with SHA-1/256/384/512,
            // AES-128/192/256 CBC). Any other shape yields null and an error.
            var bytes = File.ReadAllBytes(pfxPath);
            // The file is reread from disk because the managed reader parses raw PKCS#12 bytes,
            // not the loaded certificate.
            var key   = TryReadPrivateKeyPkcs8(bytes, password);
            if (key != null) return key;
            throw new CryptographicException(
                "Private key could not be exported from PFX (CNG export unavailable and managed fallback failed).");
        }
    }

    /// <summary>
    /// These are compared as dotted strings against what AsnReader.ReadObjectIdentifier returns.
    /// </summary>
    private const string OidData            = "1.2.840.113549.1.7.1";
    private const string OidEncryptedData   = "1.2.840.113549.1.7.6";
    private const string OidShroudedKeyBag  = "1.2.840.113549.1.12.10.1.2";
    private const string OidPbe3Des         = "1.2.840.113549.1.12.1.3";
    private const string OidPbes2           = "1.2.840.113549.1.5.13";
    private const string OidPbkdf2          = "1.2.840.113549.1.5.12";

    /// <summary>
    /// Reads the first shrouded private key out of the unencrypted data safes of a PKCS#12 file.
    /// Handles PBE-SHA1-3DES and PBES2. Returns <c>null</c> if the shape is anything else.
    /// </summary>
    public static byte[]? TryReadPrivateKeyPkcs8(byte[] pfx, string password)
    {
        // Malformed ASN.1, a failed padding check or an empty salt all end in the catch and yield
        // null.
        try
        {
            var outer = new AsnReader(pfx, AsnEncodingRules.BER);
            var contentInfo   = outer.ReadSequence();                           // PFX
            _ = contentInfo.ReadInteger();                                      // version
            var content       = contentInfo.ReadSequence();                     // authSafe ContentInfo
            if (content.ReadObjectIdentifier() != OidData) return null;         // pkcs7-data

            // The authSafe content sits inside an explicit [0] wrapper; ReadExplicitOctets returns
            // the OCTET STRING bytes, which themselves hold a SEQUENCE.
            var authSafe = new AsnReader(ReadExplicitOctets(content), AsnEncodingRules.BER);
            var values = authSafe.ReadSequence();                               // SEQUENCE OF ContentInfo
            while (values.HasData)
            {
                var safe  = values.ReadSequence();                              // ContentInfo (safe)
                var oid   = safe.ReadObjectIdentifier();
                // Non-data safes are consumed and skipped, so only plaintext SafeContents are
                // searched.
                if (oid != OidData) { while (safe.HasData) safe.ReadEncodedValue(); continue; }   // Encrypted/CMS safes
                var bags  = new AsnReader(ReadExplicitOctets(safe), AsnEncodingRules.BER);
                var list  = bags.ReadSequence();                                // SafeContents — the shroudedKeyBag lives here
                while (list.HasData)
                {
                    var bag = list.ReadSequence();                              // SafeBag
                    if (bag.ReadObjectIdentifier() != OidShroudedKeyBag) { while (bag.HasData) bag.ReadEncodedValue(); continue; }
                    // The first shrouded bag found decides the result; if it cannot be decrypted,
                    // null comes back without later bags being tried.
                    return DecryptShroudedKey(ReadExplicitSequence(bag), password);
                }
            }
            return null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// The input is the algorithm identifier followed by the ciphertext OCTET STRING; the
    /// algorithm's parameters stay unread in alg for the chosen decryptor.
    /// </summary>
    private static byte[]? DecryptShroudedKey(AsnReader epki, string password)
    {
        var alg = epki.ReadSequence();
        var oid = alg.ReadObjectIdentifier();
        var encrypted = epki.ReadOctetString();

        return oid switch
        {
            OidPbe3Des => DecryptPbe3Des(alg, encrypted, password),
            OidPbes2   => DecryptPbes2(alg, encrypted, password),
            _          => null,
        };
    }

    private static byte[]? DecryptPbe3Des(AsnReader alg, byte[] encrypted, string password)
    {
        var p = alg.ReadSequence();
        var salt = p.ReadOctetString();
        var iterations = (int)p.ReadInteger();

        var pass = ToBmpPassword(password);
        // ID 1 yields key material and ID 2 IV material: 24 bytes for a three-key 3DES key, 8
        // bytes for its block-sized IV.
        var key = Pkcs12Kdf(pass, salt, 1, iterations, 24);
        var iv  = Pkcs12Kdf(pass, salt, 2, iterations, 8);

        using var tdes = TripleDES.Create();
        tdes.Mode = CipherMode.CBC;
        tdes.Padding = PaddingMode.PKCS7;
        tdes.Key = key;
        tdes.IV = iv;
        using var dec = tdes.CreateDecryptor();
        return dec.TransformFinalBlock(encrypted, 0, encrypted.Length);
    }

    private static byte[]? DecryptPbes2(AsnReader alg, byte[] encrypted, string password)
    {
        var p = alg.ReadSequence();
        var kdf = p.ReadSequence();                                             // KDF params
        // Only PBKDF2 is handled as the key derivation function; anything else returns null.
        if (kdf.ReadObjectIdentifier() != OidPbkdf2) return null;

        var pbkdf = kdf.ReadSequence();
        var salt  = pbkdf.ReadOctetString();
        var iterations = (int)pbkdf.ReadInteger();

        int? keyLen = null;
        var prf = HashAlgorithmName.SHA1;
        // keyLength and prf are both optional, so each is recognised by its tag; any other element
        // ends the scan.
        while (pbkdf.HasData)
        {
            var tag = pbkdf.PeekTag();
            if (tag.HasSameClassAndValue(Asn1Tag.Integer))                                // INTEGER keyLength (untagged)
                keyLen = (int)pbkdf.ReadInteger();
            else if (tag.HasSameClassAndValue(Asn1Tag.Sequence))                          // AlgorithmIdentifier prf (untagged)
            {
                var prfAlg = pbkdf.ReadSequence().ReadObjectIdentifier();
                // An unrecognised PRF identifier leaves SHA-1, which is also the value when prf is
                // absent.
                prf = prfAlg switch
                {
                    "1.2.840.113549.2.9"  => HashAlgorithmName.SHA256,
                    "1.2.840.113549.2.10" => HashAlgorithmName.SHA384,
                    "1.2.840.113549.2.11" => HashAlgorithmName.SHA512,
                    _                       => prf,
                };
            }
            else break;
        }

        var enc = p.ReadSequence();                                             // encryption scheme
        var encOid = enc.ReadObjectIdentifier();
        int keyBytes = encOid switch
        {
            "2.16.840.1.101.3.4.1.2"  => 16,                                    // aes128-CBC
            "2.16.840.1.101.3.4.1.22" => 24,                                    // aes192-CBC
            "2.16.840.1.101.3.4.1.42" => 32,                                    // aes256-CBC
            _                         => 0,
        };
        // Only the three AES-CBC identifiers above are accepted.
        if (keyBytes == 0) return null;
        var iv = enc.ReadOctetString();

        // Rfc2898DeriveBytes encodes the string password as UTF-8, unlike the BMP bytes the 3DES
        // path uses; null counts as empty.
        using var derive = new Rfc2898DeriveBytes(password ?? string.Empty, salt, iterations, prf);
        // An explicit keyLength from the parameters takes precedence over the size implied by the
        // cipher.
        var aesKey = derive.GetBytes(keyLen ?? keyBytes);

        using var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = aesKey;
        aes.IV = iv;
        using var dec = aes.CreateDecryptor();
        return dec.TransformFinalBlock(encrypted, 0, encrypted.Length);
    }

    /// <summary>PKCS#12 KDF from RFC 7292 §B.2, the one every .p12/.pfx in the wild uses.</summary>
    private static byte[] Pkcs12Kdf(byte[] password, byte[] salt, byte id, int iterations, int size)
    {
        // v is SHA-1's 64-byte input block and u its 20-byte output.
        const int v = 64, u = 20;
        if (salt.Length == 0)
            throw new CryptographicException("PKCS#12 salt is empty.");

        // Salt and password are each repeated to fill whole 64-byte blocks: an 8-byte salt gives
        // 64 bytes, and the 6-byte BMP form of "ab" gives 64, so iLen is 128.
        int sLen = v * ((salt.Length + v - 1) / v);
        // pLen is zero only for zero-length password bytes, which ToBmpPassword never produces
        // since it always adds a terminator.
        int pLen = password.Length == 0 ? 0 : v * ((password.Length + v - 1) / v);
        int iLen = sLen + pLen;
        var d = new byte[v]; Array.Fill(d, id);
        var i = new byte[iLen];
        for (int k = 0; k < sLen; k++) i[k] = salt[k % salt.Length];
        for (int k = 0; k < pLen; k++) i[sLen + k] = password[k % password.Length];

        using var sha = SHA1.Create();
        var outBytes = new byte[size];
        int wrote = 0;
        while (true)
        {
            var seed = new byte[d.Length + iLen];
            Buffer.BlockCopy(d, 0, seed, 0, d.Length);
            Buffer.BlockCopy(i, 0, seed, d.Length, iLen);
            // Each round hashes D followed by I, then rehashes the digest iterations minus one
            // more times; an iteration count of 1 or less means a single hash.
            var block = sha.ComputeHash(seed);
            for (int j = 1; j < iterations; j++)
                block = sha.ComputeHash(block);

            // For size 24 the first round supplies 20 bytes and the second the remaining 4, after
            // which the loop ends.
            int take = Math.Min(u, size - wrote);
            Buffer.BlockCopy(block, 0, outBytes, wrote, take);
            wrote += take;
            if (wrote >= size) break;

            var b1 = new byte[v];
            for (int k = 0; k < v; k++) b1[k] = block[k % u];
            for (int j = 0; j < iLen; j += v)
            {
                int carry = 1;
                for (int k = v - 1; k >= 0; k--)
                {
                    int sum = i[j + k] + b1[k] + carry;
                    i[j + k] = (byte)(sum & 0xff);
                    carry = sum >> 8;
                }
            }
        }
        return outBytes;
    }

    /// <summary>
    /// Produces big-endian UTF-16 plus a two-byte zero terminator: "ab" becomes 00 61 00 62 00 00.
    /// </summary>
    private static byte[] ToBmpPassword(string password)
    {
        password ??= string.Empty;
        var pw = new byte[(password.Length + 1) * 2];
        for (int k = 0; k < password.Length; k++)
        {
            pw[k * 2]     = (byte)(password[k] >> 8);
            pw[k * 2 + 1] = (byte)password[k];
        }
        return pw;
    }

    /// <summary>
    /// The explicit wrapper's header is removed so the inner OCTET STRING can be read on its own.
    /// </summary>
    private static byte[] ReadExplicitOctets(AsnReader r)
        => new AsnReader(StripHeader(r.ReadEncodedValue()), AsnEncodingRules.BER).ReadOctetString();

    private static AsnReader ReadExplicitSequence(AsnReader r)
        => new AsnReader(StripHeader(r.ReadEncodedValue()), AsnEncodingRules.BER).ReadSequence();

    private static byte[] StripHeader(ReadOnlyMemory<byte> tlv)
    {
        // tag byte + length byte(s) + contents — OctetString/Sequence only accept the contents.
        var span = tlv.Span;
        // The tag is taken as one byte. A length byte below 0x80 means content starts at offset 2;
        // 0x82 means two more length bytes follow, so content starts at offset 4.
        int o = 1;
        int lenByte = span[o++];
        if ((lenByte & 0x80) != 0) o += lenByte & 0x7f;
        return span.Slice(o).ToArray();
    }
}
