/*
 * Seven connectors that differ only in display Name and TargetType. Connection testing, deployment
 * and all other behaviour come from GenericHttpsConnector. Type is the key ConnectorFactory
 * indexes on, so each class must keep a distinct TargetType.
 */
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;

namespace QuavoTix.Infrastructure.Connectors;

// NAS / firewall / virtualisation / mail appliances — each exposes a device HTTPS
// UI / API and shares the GenericHttpsConnector logic.

public class SynologyConnector : GenericHttpsConnector { public override string Name => "Synology NAS"; public override TargetType Type => TargetType.SynologyNas; }
public class QnapConnector : GenericHttpsConnector { public override string Name => "QNAP NAS"; public override TargetType Type => TargetType.QnapNas; }
public class PfsenseConnector : GenericHttpsConnector { public override string Name => "pfSense"; public override TargetType Type => TargetType.Pfsense; }
public class OpnsenseConnector : GenericHttpsConnector { public override string Name => "OPNsense"; public override TargetType Type => TargetType.Opnsense; }
public class MikrotikConnector : GenericHttpsConnector { public override string Name => "MikroTik RouterOS"; public override TargetType Type => TargetType.Mikrotik; }
/// <summary>
/// Exchange OWA gets no Exchange-specific override and runs the same HTTPS logic as the NAS and
/// firewall classes here.
/// </summary>
public class ExchangeOwaConnector : GenericHttpsConnector { public override string Name => "Exchange OWA"; public override TargetType Type => TargetType.ExchangeOwa; }
public class VmwareConnector : GenericHttpsConnector { public override string Name => "VMware vSphere"; public override TargetType Type => TargetType.Vmware; }
