using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace QuavoTix.Web.Services;

/// <summary>
/// The REST API key: only its SHA-256 is stored (<c>Api:KeyHash</c>); callers send the key in the
/// <c>X-Api-Key</c> header. No hash, no API.
/// </summary>
public static class ApiKeys
{
    public const string Scheme = "ApiKey";
    public const string Header = "X-Api-Key";

    public static bool IsEnabled(IConfiguration cfg) => !string.IsNullOrWhiteSpace(cfg["Api:KeyHash"]);

    /// <summary>A new random key (256 bits, base64url).</summary>
    public static string Generate() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static string Hash(string key) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key)));

    /// <summary>Stores the hash, or removes it (null) to disable the API.</summary>
    public static void WriteTo(JsonObject root, string? hash)
    {
        var api = AppSettingsFile.Section(root, "Api");
        if (hash is null) api.Remove("KeyHash");
        else api["KeyHash"] = hash;
    }

    /// <summary>True when the presented key hashes to the stored hash (compared in constant time).</summary>
    public static bool Verify(IConfiguration cfg, string? key) =>
        IsEnabled(cfg) && !string.IsNullOrEmpty(key)
        && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Hash(key)), Encoding.ASCII.GetBytes(cfg["Api:KeyHash"]!.Trim().ToLowerInvariant()));
}

/// <summary>Authenticates <c>X-Api-Key</c> callers as the "api" principal, which sees every team.</summary>
public sealed class ApiKeyHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IConfiguration cfg)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!Request.Headers.TryGetValue(ApiKeys.Header, out var key)) return Task.FromResult(AuthenticateResult.NoResult());
        if (!ApiKeys.Verify(cfg, key)) return Task.FromResult(AuthenticateResult.Fail("Invalid API key"));
        var principal = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, "api")], ApiKeys.Scheme));
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, ApiKeys.Scheme)));
    }
}
