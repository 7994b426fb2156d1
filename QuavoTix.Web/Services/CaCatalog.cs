namespace QuavoTix.Web.Services;

/// <summary>The issuers the certificate policy offers: well-known public CAs, then the inventory's own.</summary>
public static class CaCatalog
{
    /// <summary>A public CA: <see cref="Match"/> is text contained in its issuer names.</summary>
    public sealed record KnownCa(string Match, string Label);

    public static IReadOnlyList<KnownCa> Known { get; } =
    [
        new("Let's Encrypt", "Let's Encrypt"), new("DigiCert", "DigiCert"), new("Sectigo", "Sectigo"),
        new("GlobalSign", "GlobalSign"), new("Google Trust Services", "Google Trust Services"), new("Amazon", "Amazon"),
        new("Microsoft", "Microsoft"), new("ZeroSSL", "ZeroSSL"), new("GoDaddy", "GoDaddy"), new("Entrust", "Entrust"),
        new("Buypass", "Buypass"), new("Certum", "Certum"),
    ];

    /// <summary>
    /// The catalogue, then each inventory issuer no catalogue entry matches (labelled by its CN),
    /// then selected entries found in neither (typed by hand).
    /// </summary>
    public static List<(string Match, string Label, bool Inventory)> Options(IEnumerable<string> issuers, HashSet<string> selected)
    {
        var list = Known.Select(k => (k.Match, k.Label, false)).ToList();
        foreach (var issuer in issuers.Where(i => !string.IsNullOrWhiteSpace(i)).Distinct(StringComparer.OrdinalIgnoreCase))
            if (!list.Any(o => issuer.Contains(o.Match, StringComparison.OrdinalIgnoreCase)))
                list.Add((issuer, CommonName(issuer), true));
        foreach (var s in selected)
            if (!list.Any(o => o.Match.Equals(s, StringComparison.OrdinalIgnoreCase)))
                list.Add((s, s, false));
        return list;
    }

    private static string CommonName(string dn) =>
        dn.Split(',').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))?[3..] ?? dn;
}
