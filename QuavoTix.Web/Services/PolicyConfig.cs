using System.Text.Json.Nodes;
using QuavoTix.Core.Services;

namespace QuavoTix.Web.Services;

/// <summary>The certificate policy in configuration (<c>Policy:*</c>), read live.</summary>
public static class PolicyConfig
{
    public const int MaxDays = 3650;

    public static PolicyOptions FromConfig(IConfiguration cfg)
    {
        var o = new PolicyOptions();
        var s = cfg.GetSection("Policy");
        if (int.TryParse(s["MinValidityDays"], out var min)) o.MinValidityDays = min;
        if (int.TryParse(s["MaxValidityDays"], out var max)) o.MaxValidityDays = max;
        if (bool.TryParse(s["RequireOwner"], out var owner)) o.RequireOwner = owner;
        o.AllowedIssuers = s.GetSection("AllowedIssuers").GetChildren()
            .Select(c => c.Value).Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v!).ToList();
        return o;
    }

    /// <summary>A localisation key naming what is wrong, or null.</summary>
    public static string? Validate(PolicyOptions o) =>
        o.MinValidityDays < 1 ? "policy.err.min"
        : o.MaxValidityDays > MaxDays ? "policy.err.max"
        : o.MaxValidityDays < o.MinValidityDays ? "policy.err.range"
        : null;

    public static void WriteTo(JsonObject root, PolicyOptions o) =>
        root["Policy"] = new JsonObject
        {
            ["MinValidityDays"] = o.MinValidityDays,
            ["MaxValidityDays"] = o.MaxValidityDays,
            ["RequireOwner"] = o.RequireOwner,
            ["AllowedIssuers"] = new JsonArray(o.AllowedIssuers.Select(i => (JsonNode?)i).ToArray()),
        };
}
