/*
 * Gets Azure AD access tokens with the OAuth2 client-credentials grant and caches one token per
 * scope. GetAsync returns a cached token while it has more than two minutes left. Otherwise it
 * posts the client id, secret and scope to the tenant's token endpoint and stores the result with
 * its expiry.
 */
using System.Text.Json;

namespace QuavoTix.Infrastructure.Cloud;

// Client-credentials (servis sorumlusu) erişim token'ı. Kapsam başına önbellek.
public sealed class AzureToken
{
    public const string ManagementScope = "https://management.azure.com/.default";
    public const string KeyVaultScope = "https://vault.azure.net/.default";

    private readonly string _tenant, _clientId, _clientSecret;
    private readonly Dictionary<string, (string Token, DateTime Exp)> _cache = [];

    public AzureToken(string tenantId, string clientId, string clientSecret)
    {
        if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
            throw new InvalidOperationException("Azure TenantId, ClientId ve ClientSecret gerekli / Azure TenantId, ClientId and ClientSecret are required.");
        _tenant = tenantId; _clientId = clientId; _clientSecret = clientSecret;
    }

    public async Task<string> GetAsync(HttpClient http, string scope, CancellationToken ct = default)
    {
        // The lock guards only the dictionary. The HTTP request runs outside it, so two callers
        // can fetch the same scope at once, and the later write replaces the earlier one.
        lock (_cache) if (_cache.TryGetValue(scope, out var c) && c.Exp > DateTime.UtcNow.AddMinutes(2)) return c.Token;

        using var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials", ["client_id"] = _clientId,
            ["client_secret"] = _clientSecret, ["scope"] = scope,
        });
        var r = await http.PostAsync($"https://login.microsoftonline.com/{Uri.EscapeDataString(_tenant)}/oauth2/v2.0/token", form, ct);
        string body = await r.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(body);
        if (!r.IsSuccessStatusCode || !doc.RootElement.TryGetProperty("access_token", out var at))
            throw new InvalidOperationException($"Azure token alınamadı / Azure token request failed ({(int)r.StatusCode}): {(doc.RootElement.TryGetProperty("error_description", out var ed) ? ed.GetString() : body)}");

        // If expires_in is missing or not an integer, the token is treated as valid for 3000
        // seconds.
        var exp = DateTime.UtcNow.AddSeconds(doc.RootElement.TryGetProperty("expires_in", out var x) && x.TryGetInt32(out var s) ? s : 3000);
        string tok = at.GetString()!;
        lock (_cache) _cache[scope] = (tok, exp);
        return tok;
    }
}
