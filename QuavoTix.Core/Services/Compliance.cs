/*
 * Classifies a certificate by compliance properties such as lifetime, key strength, weak signature
 * hashes, self-signing, wildcard names and quantum exposure. Findings turns these checks into
 * string codes and appends the results of PolicyEngine.Evaluate. Summarize drops removed and
 * superseded certificates, then counts each property and groups the rest by issuer, key, validity
 * bucket and source. The current time is passed in as an argument, and no state is kept between
 * calls.
 */
using QuavoTix.Core.Entities;

namespace QuavoTix.Core.Services;

/// <summary>
/// Compliance property calculations. Pure functions over the certificate.
/// </summary>
public static class Compliance
{
    /// <summary>
    /// Labels run from shortest to longest lifetime; ValidityBucket returns these entries and
    /// Summarize iterates them, so they must stay in step with the thresholds.
    /// </summary>
    public static readonly string[] ValidityBuckets = new[] { "≤47", "48–100", "101–200", "201–398", ">398" };

    public static string ValidityBucket(Certificate c)
    {
        // Lifetime in fractional days, so 90 days lands in "48–100" while 398.5 days passes every
        // check and gets ">398".
        var d = (c.NotAfter - c.NotBefore).TotalDays;
        if (d <= 47) return ValidityBuckets[0];
        if (d <= 100) return ValidityBuckets[1];
        if (d <= 200) return ValidityBuckets[2];
        if (d <= 398) return ValidityBuckets[3];
        return ValidityBuckets[4];
    }

    /// <summary>
    /// A null KeySize fails the `is &lt;` pattern, so an unknown size is never weak.
    /// </summary>
    public static bool IsWeakKey(Certificate c) =>
        (c.KeyAlgorithm == "RSA" && c.KeySize is < 2048) ||
        (c.KeyAlgorithm == "ECDSA" && c.KeySize is < 256);

    /// <summary>
    /// MD5 counts here too; a null algorithm name gives false.
    /// </summary>
    public static bool IsSha1(Certificate c) =>
        c.SignatureAlgorithm?.Contains("sha1", StringComparison.OrdinalIgnoreCase) == true ||
        c.SignatureAlgorithm?.Contains("md5", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Parts are trimmed before comparison, so "CN=a, O=b" matches "CN=a,O=b"; an empty issuer is
    /// never self-signed.
    /// </summary>
    public static bool IsSelfSigned(Certificate c) =>
        !string.IsNullOrEmpty(c.Issuer) && string.Equals(Normalize(c.Issuer), Normalize(c.Subject), StringComparison.OrdinalIgnoreCase);

    /// <summary>RSA, ECDSA, and DSA are vulnerable to quantum attacks.</summary>
    public static bool IsQuantumVulnerable(Certificate c) =>
        c.KeyAlgorithm is "RSA" or "ECDSA" or "DSA";

    public static bool IsWildcard(Certificate c) =>
        c.Subject.Contains("CN=*.", StringComparison.OrdinalIgnoreCase)
        || c.SanDomains?.Contains("*.", StringComparison.Ordinal) == true;

    /// <summary>Non-empty compliance findings.</summary>
    public static List<string> Findings(Certificate c, PolicyOptions policy, DateTime utcNow)
    {
        var f = new List<string>();
        // Days remaining against the supplied clock; a negative value is expired, otherwise up to
        // 30 days, e.g. 12.5, is expiring, so both codes never appear together.
        var days = (c.NotAfter - utcNow).TotalDays;
        if (days < 0) f.Add("comp.expired");
        else if (days <= 30) f.Add("comp.expiring");
        if (IsWeakKey(c)) f.Add("comp.weakKey");
        if (IsSha1(c)) f.Add("comp.sha1");
        // Self-signed certificates and the "internalca" and "adcs" sources are exempt from the
        // 398-day limit.
        if ((c.NotAfter - c.NotBefore).TotalDays > 398 && !IsSelfSigned(c) && c.Source != "internalca" && c.Source != "adcs")
            f.Add("comp.longValidity");
        if (IsSelfSigned(c)) f.Add("comp.selfSigned");
        f.AddRange(PolicyEngine.Evaluate(c, policy));
        return f;
    }

    public sealed record Summary(
        int Total, int Expired, int Expiring30, int WithFindings,
        int WeakKey, int Sha1, int LongValidity, int SelfSigned, int Wildcard, int NoOwner,
        int PolicyViolations, int KeyKnown, int QuantumVulnerable,
        IReadOnlyList<(string Issuer, int Count)> ByIssuer,
        IReadOnlyList<(string Key, int Count)> ByKey,
        IReadOnlyList<(string Bucket, int Count)> ByValidity,
        IReadOnlyList<(string Source, int Count)> BySource);

    public static Summary Summarize(IReadOnlyCollection<Certificate> all, PolicyOptions policy, DateTime utcNow)
    {
        // Every count and grouping below sees only this filtered list.
        var certs = all.Where(c => c.Status != Enums.CertificateStatus.Removed && c.Status != Enums.CertificateStatus.Superseded).ToList();
        return new Summary(
            certs.Count,
            certs.Count(c => c.NotAfter < utcNow),
            certs.Count(c => c.NotAfter >= utcNow && (c.NotAfter - utcNow).TotalDays <= 30),
            certs.Count(c => Findings(c, policy, utcNow).Count > 0),
            certs.Count(IsWeakKey),
            certs.Count(IsSha1),
            certs.Count(c => Findings(c, policy, utcNow).Contains("comp.longValidity")),
            certs.Count(IsSelfSigned),
            certs.Count(IsWildcard),
            certs.Count(c => string.IsNullOrWhiteSpace(c.Owner)),
            certs.Count(c => PolicyEngine.Evaluate(c, policy).Count > 0),
            certs.Count(c => c.KeyAlgorithm != null),
            certs.Count(IsQuantumVulnerable),
            Buckets(certs.Select(c => IssuerName(c.Issuer))).Take(10).ToList(),
            Buckets(certs.Select(c => c.KeyAlgorithm == null ? "?" : $"{c.KeyAlgorithm} {c.KeySize}")),
            ValidityBuckets.Select(b => (b, certs.Count(c => ValidityBucket(c) == b))).ToList(),
            Buckets(certs.Select(c => string.IsNullOrEmpty(c.Source) ? "manual" : c.Source)));
    }

    /// <summary>
    /// Most frequent key first; ties are ordered by the key itself.
    /// </summary>
    internal static IReadOnlyList<(string Key, int Count)> Buckets(IEnumerable<string> keys) =>
        keys.GroupBy(k => k).OrderByDescending(g => g.Count()).ThenBy(g => g.Key)
            .Select(g => (g.Key, g.Count())).ToList();

    /// <summary>
    /// For "CN=Root X, O=Example Org, C=US" this returns "Example Org"; without O= or CN= the whole
    /// DN is returned.
    /// </summary>
    public static string IssuerName(string issuer)
    {
        if (string.IsNullOrWhiteSpace(issuer)) return "?";
        return Part(issuer, "O") ?? Part(issuer, "CN") ?? issuer;
    }

    private static string? Part(string dn, string key)
    {
        // Takes the first comma-separated component whose key matches case-insensitively.
        var part = dn.Split(',').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase));
        return part == null ? null : part[(key.Length + 1)..].Trim('"');
    }

    private static string Normalize(string dn) => string.Join(",", dn.Split(',').Select(p => p.Trim()));
}
