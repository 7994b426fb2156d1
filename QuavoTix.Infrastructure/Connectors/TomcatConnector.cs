using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using Renci.SshNet;
using System.Text.Json;

namespace QuavoTix.Infrastructure.Connectors;

// Apache Tomcat over SSH — shares the LinuxSshConnector key-deploy logic,
// overriding only the reload/test commands and default cert paths.
public class TomcatConnector : LinuxSshConnector
{
    public override string Name => "Apache Tomcat (SSH)";
    public override TargetType Type => TargetType.Tomcat;
    protected override string DefaultReloadCommand => "systemctl restart tomcat";
    protected override string DefaultTestCommand => ""; // Tomcat has no config-validate step
    protected override string DefaultCertPath => "/etc/tomcat/quavotix.crt";
    protected override string DefaultKeyPath => "/etc/tomcat/quavotix.key";
}
