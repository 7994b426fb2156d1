using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using System.Text.Json;

namespace QuavoTix.Infrastructure.Connectors;

// Vendor appliance connectors — each device exposes an HTTPS management
// interface and shares the GenericHttpsConnector logic.
public class UcmConnector : GenericHttpsConnector
{
    public override string Name => "UCM PBX";
    public override TargetType Type => TargetType.UcmPbx;
}

public class SwitchConnector : GenericHttpsConnector
{
    public override string Name => "Switch";
    public override TargetType Type => TargetType.Switch;
}

public class AccessPointConnector : GenericHttpsConnector
{
    public override string Name => "Access Point";
    public override TargetType Type => TargetType.AccessPoint;
}
