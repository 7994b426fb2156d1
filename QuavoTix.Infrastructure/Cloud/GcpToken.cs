/*
 * Exchanges a service-account key for a Google OAuth2 access token using the JWT-bearer grant. The
 * constructor reads client_email, private_key, an optional token_uri and project_id from the key
 * JSON. It rejects the key when the email or private key is missing, or when the JSON does not
 * parse. GetAsync signs an assertion with Assertion, posts it to the token URI, and keeps the one
 * returned token with its expiry.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuavoTix.Infrastructure.Cloud;

// Service-account JWT → OAuth2 access token (JWT-grant akışı, RS256 imzalı).
public sealed class GcpToken
{
    public const string CloudPlatformScope = "https://www.googleapis.com/auth/cloud-platform";

    private readonly string _email, _keyPem, _tokenUri;
    /// <summary>
    /// There is one cache slot because GetAsync always requests the cloud-platform scope.
    /// </summary>
    private (string Token, DateTime Exp)? _cache;
    public string ProjectId { get; }

    public GcpToken(string serviceAccountJson)
    {
        JsonNode? j;
        // A parse failure becomes null so it falls through to the missing-field error below.
        try { j = JsonNode.Parse(serviceAccountJson); } catch (JsonException) { j = null; }
        _email = (string?)j?["client_email"] ?? "";
        _keyPem = (string?)j?["private_key"] ?? "";
        if (_email.Length == 0 || _keyPem.Length == 0)
            throw new InvalidOperationException("Geçersiz servis hesabı JSON anahtarı / Invalid service account JSON key (client_email, private_key).");
        _tokenUri = (string?)j?["token_uri"] ?? "https://oauth2.googleapis.com/token";
        ProjectId = (string?)j?["project_id"] ?? "";
    }

    /// <summary>
    /// JWT segments use base64url without padding: '+' and '/' are replaced and trailing '='
    /// removed.
    /// </summary>
    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public string Assertion(DateTimeOffset now, string scope)
    {
        string header = B64(Encoding.UTF8.GetBytes("{\"alg\":\"RS256\",\"typ\":\"JWT\"}"));
        string claims = B64(Encoding.UTF8.GetBytes(new JsonObject
        {
            ["iss"] = _email, ["scope"] = scope, ["aud"] = _tokenUri,
            ["iat"] = now.ToUnixTimeSeconds(), ["exp"] = now.AddMinutes(60).ToUnixTimeSeconds(),
        }.ToJsonString()));
        using var rsa = RSA.Create();
        rsa.ImportFromPem(_keyPem);
        // This is RS256: RSA PKCS#1 v1.5 over the SHA-256 of the ASCII text "header.claims".
        byte[] sig = rsa.SignData(Encoding.ASCII.GetBytes(header + "." + claims), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return header + "." + claims + "." + B64(sig);
    }

    public async Task<string> GetAsync(HttpClient http, CancellationToken ct = default)
    {
        // The cached token is reused only while more than two minutes of validity remain.
        if (_cache is { } c && c.Exp > DateTime.UtcNow.AddMinutes(2)) return c.Token;
        using var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "urn:ietf:params:oauth:grant-type:jwt-bearer",
            ["assertion"] = Assertion(DateTimeOffset.UtcNow, CloudPlatformScope),
        });
        using var r = await http.PostAsync(_tokenUri, form, ct);
        string body = await r.Content.ReadAsStringAsync(ct);
        var at = r.IsSuccessStatusCode ? (string?)JsonNode.Parse(body)?["access_token"] : null;
        if (at == null)
            throw new InvalidOperationException($"Google token alınamadı / Google token request failed ({(int)r.StatusCode}): {(body.Length > 300 ? body[..300] : body)}");
        // The body is parsed again for expires_in; if it is absent, 3000 seconds is assumed.
        _cache = (at, DateTime.UtcNow.AddSeconds((int?)JsonNode.Parse(body)?["expires_in"] ?? 3000));
        return at;
    }
}
