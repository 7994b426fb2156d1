using QuavoTix.Core.Enums;

namespace QuavoTix.Core.Interfaces;

public interface IConnectorFactory
{
    /// <summary>
    /// Returns the connector whose Type matches, or null when no connector serves the type.
    /// </summary>
    IConnector? Get(TargetType type);
    /// <summary>
    /// All registered connectors.
    /// </summary>
    IEnumerable<IConnector> All();
}
