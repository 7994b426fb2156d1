using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Cloud;
using QuavoTix.Infrastructure.Data;
using QuavoTix.Infrastructure.Services;

namespace QuavoTix.Web.Services;

/// <summary>
/// The DNS provider that answers ACME DNS-01 challenges, chosen by <c>Dns:Provider</c>: "None"
/// (the TXT record is added by hand) or "AzureDns" (<see cref="AzureDnsProvider"/>, set by
/// <c>Dns:Azure:TenantId</c>, <c>ClientId</c>, <c>ClientSecret</c> (sealed), <c>SubscriptionId</c>,
/// <c>ResourceGroup</c> and <c>Zone</c>). Read live, so a saved setting applies at once.
/// </summary>
public static class DnsProviders
{
    public const string None = "None";

    /// <summary>The values <c>Dns:Provider</c> may take.</summary>
    public static readonly string[] Names = [None, "AzureDns"];

    /// <summary>The configured provider's name; anything unknown or unset counts as "None".</summary>
    public static string Selected(IConfiguration cfg) =>
        Names.FirstOrDefault(n => n.Equals(cfg["Dns:Provider"]?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? None;

    /// <summary>The configured provider, or null for "None".</summary>
    public static IDnsProvider? Create(IServiceProvider sp)
    {
        var cfg = sp.GetRequiredService<IConfiguration>();
        if (Selected(cfg) == None) return null;
        var az = cfg.GetSection("Dns:Azure");
        var secret = SecretValue.Open(sp.GetRequiredService<ISecretProtector>(), az["ClientSecret"] ?? "");
        return new AzureDnsProvider(sp.GetRequiredService<IHttpClientFactory>().CreateClient(),
            new AzureToken(az["TenantId"] ?? "", az["ClientId"] ?? "", secret),
            az["SubscriptionId"] ?? "", az["ResourceGroup"] ?? "", az["Zone"] ?? "");
    }
}
