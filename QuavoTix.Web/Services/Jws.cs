using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace QuavoTix.Web.Services;

/// <summary>
/// JWS (RFC 7515) doğrulama + JWK thumbprint'i (RFC 7638).
/// Desteklenen imzalar: RS256, ES256, ES384, ES512.
/// </summary>
public static class Jws
{
    public static string B64(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding that B64 strips: a length of 22 gets 2 '=' and a length of 24 gets
        // none. A length with remainder 1 still throws FormatException, because no base64 text has
        // that length.
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }

    /// <summary>RFC 8555 §8.1 JWK thumbprint: SHA-256 üzerinde kanonik, alfabetik sıralı üye seti.</summary>
    public static string Thumbprint(JsonObject jwk)
    {
        // Members are written in lexicographic order with no whitespace, so the same key always
        // hashes to the same thumbprint.
        string canon = (string)jwk["kty"]! switch
        {
            "RSA" => $"{{\"e\":\"{jwk["e"]}\",\"kty\":\"RSA\",\"n\":\"{jwk["n"]}\"}}",
            "EC" => $"{{\"crv\":\"{jwk["crv"]}\",\"kty\":\"EC\",\"x\":\"{jwk["x"]}\",\"y\":\"{jwk["y"]}\"}}",
            _ => throw new AcmeProblem("badPublicKey", "Desteklenmeyen anahtar türü / unsupported key type"),
        };
        return B64(SHA256.HashData(Encoding.UTF8.GetBytes(canon)));
    }

    public static bool Verify(JsonObject jwk, string alg, byte[] signingInput, byte[] signature)
    {
        try
        {
            switch (alg)
            {
                case "RS256" when (string)jwk["kty"]! == "RSA":
                    {
                        using var rsa = RSA.Create(new RSAParameters
                        {
                            Modulus = FromB64((string)jwk["n"]!),
                            Exponent = FromB64((string)jwk["e"]!),
                        });
                        // An RSA modulus under 2048 bits is rejected as a failed signature, not as
                        // a problem.
                        return rsa.KeySize >= 2048 && rsa.VerifyData(signingInput, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    }
                // The curve is chosen from crv, not from alg, so an ES256 signature is checked
                // with SHA-384 when the key is on P-384.
                case "ES256" or "ES384" or "ES512" when (string)jwk["kty"]! == "EC":
                    {
                        var (curve, hash) = (string)jwk["crv"]! switch
                        {
                            "P-256" => (ECCurve.NamedCurves.nistP256, HashAlgorithmName.SHA256),
                            "P-384" => (ECCurve.NamedCurves.nistP384, HashAlgorithmName.SHA384),
                            "P-521" => (ECCurve.NamedCurves.nistP521, HashAlgorithmName.SHA512),
                            _ => throw new AcmeProblem("badPublicKey", "Desteklenmeyen eğri / unsupported curve"),
                        };
                        using var ec = ECDsa.Create(new ECParameters
                        {
                            Curve = curve,
                            Q = new ECPoint { X = FromB64((string)jwk["x"]!), Y = FromB64((string)jwk["y"]!) },
                        });
                        return ec.VerifyData(signingInput, signature, hash);
                    }
                default:
                    // An unsupported alg, or an alg whose kty does not match, falls through to
                    // here. It surfaces as a protocol problem, which the catch below lets through
                    // rather than turning it into false.
                    throw new AcmeProblem("badSignatureAlgorithm", $"Desteklenmeyen alg / unsupported alg: {alg}");
            }
        }
        catch (Exception e) when (e is not AcmeProblem) { return false; }
    }

    /// <summary>PEM üretimi için anahtarı SPKI DER olarak çıkar.</summary>
    public static byte[] Spki(JsonObject jwk)
    {
        if ((string)jwk["kty"]! == "RSA")
        {
            using var rsa = RSA.Create(new RSAParameters { Modulus = FromB64((string)jwk["n"]!), Exponent = FromB64((string)jwk["e"]!) });
            return rsa.ExportSubjectPublicKeyInfo();
        }
        // Any crv other than P-384 or P-521 is treated as P-256 without being checked.
        var curve = (string)jwk["crv"]! switch
        {
            "P-384" => ECCurve.NamedCurves.nistP384,
            "P-521" => ECCurve.NamedCurves.nistP521,
            _ => ECCurve.NamedCurves.nistP256,
        };
        using var ec = ECDsa.Create(new ECParameters
        {
            Curve = curve,
            Q = new ECPoint { X = FromB64((string)jwk["x"]!), Y = FromB64((string)jwk["y"]!) },
        });
        return ec.ExportSubjectPublicKeyInfo();
    }
}

/// <summary>RFC 7807 hata tipi.</summary>
public sealed class AcmeProblem : Exception
{
    public string Type { get; }
    public int Status { get; }
    /// <summary>
    /// Status defaults to 400 and detail becomes the exception Message.
    /// </summary>
    public AcmeProblem(string type, string detail, int status = 400) : base(detail) { Type = type; Status = status; }
}
