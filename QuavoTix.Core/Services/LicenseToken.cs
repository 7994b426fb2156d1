/*
 * Creates and checks offline license tokens. Create writes a LicenseInfo as compact JSON, signs
 * its UTF-8 bytes with ECDSA over SHA-256, and returns the prefix, then the unpadded base64url
 * payload, a dot, and the base64url signature. Verify runs the same steps backwards. It splits the
 * token, decodes both halves, and checks the signature against an SPKI public key. Only after that
 * does it parse the JSON, and it turns format, signature and content errors into
 * InvalidOperationException. Verify returns Expires and does not compare it with today's date.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace QuavoTix.Core.Services;

/// <summary>A verified license (the private fields stay inside the issuer).</summary>
public sealed record LicenseInfo(string Id, string Licensee, string Email, string Edition,
    string[] Features, DateOnly Issued, DateOnly? Expires)
{
    /// <summary>'*' grants everything; otherwise the feature id must be in the list.</summary>
    public bool Includes(string feature)
        => Features.Contains("*", StringComparer.OrdinalIgnoreCase)
           || Features.Contains(feature, StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Offline, dependency-free licensing: an ECDSA P-256 signature over a UTF-8 canonical
/// JSON payload. Token format: CPL1.base64url(payloadJson) + "." + base64url(signature).
/// The JSON (id, licensee, email, edition, features, issued, expires) IS the payload the
/// app and the issuer sign/verify — no canonicalization surprises.
/// </summary>
public static class LicenseToken
{
    public static string Create(LicenseInfo l, ECDsa privateKey)
    {
        var json = new JsonObject
        {
            ["id"] = l.Id,
            ["licensee"] = l.Licensee,
            ["email"] = l.Email,
            ["edition"] = l.Edition,
            ["features"] = new JsonArray(l.Features.Select(f => (JsonNode?)f).ToArray()),
            ["issued"] = l.Issued.ToString("yyyy-MM-dd"),
            ["expires"] = l.Expires?.ToString("yyyy-MM-dd"),
        }.ToJsonString();
        // The token carries these exact signed bytes, so Verify can check them without serializing
        // the JSON again.
        var bytes = System.Text.Encoding.UTF8.GetBytes(json);
        return Prefix + B64(bytes) + "." + B64(privateKey.SignData(bytes, HashAlgorithmName.SHA256));
    }

    public const string Prefix = "CPL1.";

    public static LicenseInfo Verify(string token, byte[] publicKeySpki)
    {
        var raw = (token ?? "").Trim();
        // Base64url output never contains '.', so a valid token splits into exactly two parts. A
        // missing prefix leaves no parts, which falls through to the format error.
        var parts = raw.StartsWith(Prefix, StringComparison.Ordinal) ? raw[Prefix.Length..].Split('.') : Array.Empty<string>();
        if (parts.Length != 2) throw new InvalidOperationException("Geçersiz lisans anahtarı biçimi / invalid license key format.");
        byte[] payload, sig;
        try { payload = FromB64(parts[0]); sig = FromB64(parts[1]); }
        catch (FormatException) { throw new InvalidOperationException("Geçersiz lisans anahtarı biçimi / invalid license key format."); }
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(publicKeySpki, out _);
        if (!ecdsa.VerifyData(payload, sig, HashAlgorithmName.SHA256))
            throw new InvalidOperationException("Lisans imzası geçersiz / license signature is not valid.");
        try
        {
            // Missing fields get defaults: edition "Enterprise", issued 2000-01-01, and no expiry
            // when expires is null or empty. Empty feature entries are dropped.
            var n = JsonNode.Parse(payload)!.AsObject();
            var exp = (string?)n["expires"];
            return new LicenseInfo(
                (string?)n["id"] ?? "", (string?)n["licensee"] ?? "", (string?)n["email"] ?? "",
                (string?)n["edition"] ?? "Enterprise",
                (n["features"] as JsonArray)?.Select(f => (string?)f ?? "").Where(f => f.Length > 0).ToArray() ?? Array.Empty<string>(),
                DateOnly.Parse((string?)n["issued"] ?? "2000-01-01"),
                string.IsNullOrEmpty(exp) ? null : DateOnly.Parse(exp));
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or FormatException or InvalidOperationException)
        { throw new InvalidOperationException("Lisans içeriği okunamadı / license content is unreadable.", ex); }
    }

    /// <summary>
    /// Example: the single byte 0 encodes to "AA==", which becomes "AA" once the padding is
    /// trimmed.
    /// </summary>
    internal static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    internal static byte[] FromB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // This restores the padding: a length of 2 adds (4-2)%4 = 2 '=' signs, and a multiple of 4
        // adds none. A length of 1 gets three, which FromBase64String rejects with
        // FormatException.
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }
}
