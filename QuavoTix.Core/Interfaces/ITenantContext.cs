namespace QuavoTix.Core.Interfaces;

/// <summary>
/// The caller's tenancy scope. The host supplies an implementation built
/// from the signed-in identity; Core never depends on how it is derived.
/// </summary>
public interface ITenantContext
{
    /// <summary>True for full-access callers: admins, webhook/service API keys,
    /// or any caller when the instance has no tenancy configured at all.</summary>
    bool SeesAll { get; }

    /// <summary>The team certificate reads are scoped to; null = unscoped
    /// (globally visible certificates only, e.g. discovered ones).</summary>
    Guid? TeamId { get; }
}
