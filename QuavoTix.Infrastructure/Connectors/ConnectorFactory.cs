/*
 * Indexes the injected connectors by their TargetType so a connector can be looked up per target.
 */
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;

namespace QuavoTix.Infrastructure.Connectors;

public class ConnectorFactory : IConnectorFactory
{
    private readonly Dictionary<TargetType, IConnector> _map;

    /// <summary>
    /// ToDictionary throws if two connectors report the same Type, so each TargetType may be
    /// registered only once.
    /// </summary>
    public ConnectorFactory(IEnumerable<IConnector> connectors) => _map = connectors.ToDictionary(c => c.Type);

    /// <summary>
    /// Returns null for a type that has no registered connector.
    /// </summary>
    public IConnector? Get(TargetType type) => _map.TryGetValue(type, out var c) ? c : null;
    public IEnumerable<IConnector> All() => _map.Values;
}
