using QuavoTix.Core.Enums;

namespace QuavoTix.Infrastructure.Connectors;

// Traefik over SSH — shares the LinuxSshConnector key-deploy logic; Traefik
// watches its certs directory automatically, so no explicit reload command.
public class TraefikConnector : LinuxSshConnector
{
    public override string Name => "Traefik (SSH)";
    public override TargetType Type => TargetType.Traefik;
    protected override string DefaultReloadCommand => ""; // file-watched by Traefik
    protected override string DefaultTestCommand => "";
    protected override string DefaultCertPath => "/etc/traefik/certs/quavotix.crt";
    protected override string DefaultKeyPath => "/etc/traefik/certs/quavotix.key";
}
