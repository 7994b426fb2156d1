using QuavoTix.Core.Interfaces;

namespace QuavoTix.Infrastructure.Data;

/// <summary>
/// At-rest protection for provider secrets: a configured secret column is stored as
/// <c>"enc:v1:" + data-protection base64</c>, opaque in the database, readable only through
/// <see cref="QuavoTix.Core.Interfaces.ISecretProtector"/>. Values without the prefix pass through unchanged.
/// </summary>
public static class SecretValue
{
    /// <summary>Envelope marker for a protected secret.</summary>
    public const string Prefix = "enc:v1:";

    /// <summary>Protects a secret for storage (idempotent: already-enveloped values are returned as-is).</summary>
    public static string Seal(ISecretProtector p, string value)
        => value.StartsWith(Prefix, StringComparison.Ordinal) ? value : Prefix + p.Protect(value);

    /// <summary>Opens a stored secret (values without the envelope prefix are returned as-is).</summary>
    public static string Open(ISecretProtector p, string value)
        => value.StartsWith(Prefix, StringComparison.Ordinal) ? p.Unprotect(value[Prefix.Length..]) : value;
}
