/*
 * Abstract base for the connectors. Subclasses supply Name, Type, and the test, deploy and remove
 * operations. Parse reads a target's ConnectionJson as a flat map of strings, and DiscoverAsync
 * returns an empty list unless a subclass overrides it.
 */
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using System.Text.Json;

namespace QuavoTix.Infrastructure.Connectors;

public abstract class ConnectorBase : IConnector
{
    public abstract string Name { get; }
    public abstract TargetType Type { get; }

    public abstract Task<bool> TestConnectionAsync(TargetSystem target, CancellationToken ct = default);
    public abstract Task DeployAsync(Certificate certificate, TargetSystem target, CancellationToken ct = default);
    public abstract Task RemoveAsync(Certificate certificate, TargetSystem target, CancellationToken ct = default);

    /// <summary>
    /// Any failure gives an empty dictionary, so callers see every setting as missing and fall back
    /// to their defaults. Failures include invalid JSON, a null result, or any non-string value:
    /// {"Port":22} yields an empty map.
    /// </summary>
    protected static Dictionary<string, string> Parse(TargetSystem t)
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(t.ConnectionJson) ?? new Dictionary<string, string>(); }
        catch { return new Dictionary<string, string>(); }
    }

    // Default: no discovery. Connectors that can list deployed certificates
    // override this.
    public virtual Task<List<Certificate>> DiscoverAsync(TargetSystem target, CancellationToken ct = default)
        => Task.FromResult(new List<Certificate>());
}
