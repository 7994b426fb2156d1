/*
 * Kinds of system a TargetSystem can point to; IConnectorFactory.Get picks the connector for a
 * type, or returns null when none serves it.
 */
namespace QuavoTix.Core.Enums;

public enum TargetType
{
    Iis,
    LinuxNginx,
    LinuxApache,
    FortigateFirewall,
    FortigateSslVpn,
    UcmPbx,
    Switch,
    AccessPoint,
    GenericHttps,
    CloudflareCdn,
    HaproxyPem,
    Tomcat,
    KubernetesIngress,
    Traefik,
    Caddy,
    Proxmox,
    SynologyNas,
    QnapNas,
    Pfsense,
    Opnsense,
    Mikrotik,
    ExchangeOwa,
    Vmware,
    F5BigIp,
    CitrixAdc,
    AzureKeyVault,
    AwsAcm,
    JavaKeystore,
    GcpCertificateManager
}
