namespace QuavoTix.Web.Services;

/// <summary>OpenID Connect single sign-on settings (<c>Auth:Oidc:*</c>).</summary>
public static class OidcLogin
{
    /// <summary>On once <c>Auth:Oidc:Enabled</c> is true and an authority and client id are set.</summary>
    public static bool Enabled(IConfiguration cfg) =>
        bool.TryParse(cfg["Auth:Oidc:Enabled"], out var on) && on
        && !string.IsNullOrWhiteSpace(cfg["Auth:Oidc:Authority"])
        && !string.IsNullOrWhiteSpace(cfg["Auth:Oidc:ClientId"]);

    /// <summary>The provider's name on the sign-in button.</summary>
    public static string ButtonText(IConfiguration cfg) =>
        string.IsNullOrWhiteSpace(cfg["Auth:Oidc:DisplayName"]) ? "SSO" : cfg["Auth:Oidc:DisplayName"]!;
}
