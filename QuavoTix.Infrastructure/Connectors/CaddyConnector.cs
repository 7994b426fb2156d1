using QuavoTix.Core.Enums;

namespace QuavoTix.Infrastructure.Connectors;

// Caddy over SSH — shares the LinuxSshConnector key-deploy logic, reloading via
// systemctl and validating the Caddyfile first.
public class CaddyConnector : LinuxSshConnector
{
    public override string Name => "Caddy (SSH)";
    public override TargetType Type => TargetType.Caddy;
    protected override string DefaultReloadCommand => "systemctl reload caddy";
    protected override string DefaultTestCommand => "caddy validate --config /etc/caddy/Caddyfile";
    protected override string DefaultCertPath => "/etc/caddy/certs/quavotix.crt";
    protected override string DefaultKeyPath => "/etc/caddy/certs/quavotix.key";
}
