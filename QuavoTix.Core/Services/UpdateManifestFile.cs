using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuavoTix.Core.Services;

/// <summary>
/// İmzalı güncelleme bildirimi. İstemci bildirimi lisans anahtarıyla aynı türde bir ECDSA P-256 açık anahtarla doğrular.
/// Belge biçimi:
/// {"manifest":"&lt;B64(UTF8 manifest JSON)&gt;","signature":"&lt;B64(ECDSA, SHA256)&gt;"}
/// İmza ham baytlar üzerinde olduğu için kanonik JSON sorunu doğmaz (LicenseToken ile aynı taşıma).
///
/// Önce imza doğrulanır, sonra içerik okunur.
/// ──────
/// Signed update manifest, verified with an ECDSA P-256 public key. Format: {"manifest":...,
/// "signature":...}. Version, https URL, SHA256 and size fields are checked.
/// </summary>
public static class UpdateManifestFile
{
    /// <summary>Özel anahtarla imzalanmış güncelleme bildirimi üretir / create signed manifest with private key.</summary>
    public static string Create(UpdateManifest m, ECDsa privateKey)
    {
        // Field names here are the wire format Verify reads back; renaming one breaks every
        // manifest already signed. The hash is lowercased so signed bytes and the later 64-hex
        // check agree regardless of input case.
        var payload = new JsonObject
        {
            ["version"] = m.Version, ["url"] = m.Url, ["sha256"] = m.Sha256.ToLowerInvariant(),
            ["size"] = m.Size, ["published"] = m.Published.ToString("yyyy-MM-dd"),
            ["notesTr"] = m.NotesTr, ["notesEn"] = m.NotesEn,
        }.ToJsonString();
        // These exact UTF-8 bytes are both signed and carried base64-encoded, so the verifier
        // checks the same bytes it later parses and no JSON canonicalisation is needed.
        var bytes = Encoding.UTF8.GetBytes(payload);
        var env = new JsonObject
        {
            ["manifest"] = LicenseToken.B64(bytes),
            ["signature"] = LicenseToken.B64(privateKey.SignData(bytes, HashAlgorithmName.SHA256)),
        };
        // Indentation only affects the envelope; the signed payload is already a fixed base64
        // string inside it.
        return env.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Açık anahtar ile imzalanmış manifest'i doğrular ve okur. Şema: geçerli sürüm biçimi,
    /// https mutlak url, 64 hex SHA256, pozitif boyut — hatalı içerik reddedilir.
    /// Geçersiz imza veya bozuk belge → InvalidOperationException.
    /// <para>Verify signed manifest with public key and schema. Invalid signature or malformed content throws InvalidOperationException.</para>
    /// </summary>
    public static UpdateManifest Verify(string json, byte[] publicKeySpki)
    {
        // Any parse or base64 failure is mapped to one InvalidOperationException so callers handle
        // a single exception type.
        byte[] bytes, sig;
        try
        {
            var env = JsonNode.Parse(json) as JsonObject ?? throw new FormatException("not an object");
            // A missing field becomes an empty string, giving an empty array that fails the length
            // check below instead of throwing here.
            bytes = LicenseToken.FromB64(env["manifest"]?.GetValue<string>() ?? "");
            sig = LicenseToken.FromB64(env["signature"]?.GetValue<string>() ?? "");
        }
        catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException)
        { throw new InvalidOperationException("Güncelleme bildirimi okunamadı / update manifest is unreadable.", e); }

        // The signature is checked before the payload is parsed, so no field of an unsigned or
        // altered manifest is ever read.
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(publicKeySpki, out _);
        // An empty payload is rejected explicitly even if a signature over zero bytes would
        // verify.
        if (bytes.Length == 0 || !ecdsa.VerifyData(bytes, sig, HashAlgorithmName.SHA256))
            throw new InvalidOperationException("Güncelleme imzası geçersiz / update signature is not valid.");

        try
        {
            // Missing fields fall back to empty or zero values, which the schema check below then
            // rejects; published defaults to 2000-01-01 and is not validated.
            var obj = JsonNode.Parse(bytes) as JsonObject ?? throw new FormatException("not an object");
            var m = new UpdateManifest(
                obj["version"]?.GetValue<string>() ?? "",
                obj["url"]?.GetValue<string>() ?? "",
                (obj["sha256"]?.GetValue<string>() ?? "").ToLowerInvariant(),
                obj["size"]?.GetValue<long>() ?? 0,
                DateOnly.Parse(obj["published"]?.GetValue<string>() ?? "2000-01-01"),
                obj["notesTr"]?.GetValue<string>() ?? "",
                obj["notesEn"]?.GetValue<string>() ?? "");

            // A manifest passes only with a parseable version, an absolute https URL, exactly 64
            // hex digits of SHA-256 and a size of at least 1 byte; any failure throws
            // FormatException, rewrapped below.
            return !Version.TryParse(m.Version, out _)
                   || !Uri.TryCreate(m.Url, UriKind.Absolute, out var u)
                   || u.Scheme != Uri.UriSchemeHttps
                   || m.Sha256.Length != 64 || !m.Sha256.All(Uri.IsHexDigit)
                   || m.Size <= 0
                ? throw new FormatException("missing or invalid field")
                : m;
        }
        catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException)
        { throw new InvalidOperationException("Güncelleme bildirimi içeriği geçersiz / update manifest content is invalid.", e); }
    }
}
