using QuavoTix.Core.Entities;

namespace QuavoTix.Core.Services;

/// <summary>What the local policy (Enterprise governance) demands of new certificates.</summary>
public class PolicyOptions
{
    public int MinValidityDays { get; set; } = 1;
    /// <summary>825 days — the long-standing CA/Browser browser-trust cap.</summary>
    public int MaxValidityDays { get; set; } = 825;
    public List<string> AllowedIssuers { get; set; } = new();   // empty = any
    public bool RequireOwner { get; set; }
}

/// <summary>
/// Evaluates a certificate against the local policy and returns the violated rules as
/// "policy.*" issue keys — the same vocabulary the rest of the product speaks, so the UI
/// can translate them like any other issue. Pure function: no I/O, deterministic.
/// </summary>
public static class PolicyEngine
{
    public static List<string> Evaluate(Certificate c, PolicyOptions o)
    {
        var v = new List<string>();
        // Fractional days are kept, so 825.5 days exceeds the 825 cap.
        var days = (c.NotAfter - c.NotBefore).TotalDays;
        // Only one validity violation is reported, and reversed or equal dates take precedence
        // over the length checks.
        if (c.NotAfter <= c.NotBefore) v.Add("policy.badDates");
        else if (days > o.MaxValidityDays) v.Add("policy.maxValidity");
        else if (days < o.MinValidityDays) v.Add("policy.minValidity");
        // An issuer passes on an exact match or when it contains an allowed entry as a substring,
        // so "R3" also admits any issuer name containing "R3".
        if (o.AllowedIssuers.Count > 0 &&
            !o.AllowedIssuers.Any(a => string.Equals(a, c.Issuer, StringComparison.OrdinalIgnoreCase)
                                       || (!string.IsNullOrEmpty(c.Issuer) && c.Issuer.Contains(a, StringComparison.OrdinalIgnoreCase))))
            v.Add("policy.issuerNotAllowed");
        // An owner made only of whitespace counts as missing.
        if (o.RequireOwner && string.IsNullOrWhiteSpace(c.Owner))
            v.Add("policy.ownerRequired");
        return v;
    }
}
