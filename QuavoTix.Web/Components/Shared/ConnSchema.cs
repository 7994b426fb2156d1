using System.Text.Json;
using QuavoTix.Core.Enums;
using QuavoTix.Web.Localization;

namespace QuavoTix.Web.Components.Shared;

/// <summary>
/// Connection settings of each target type: the keys its connector reads from
/// <c>TargetSystem.ConnectionJson</c>, their labels, and the rules that turn the form into that JSON
/// (every value a JSON string; blank optional values left out so the connector's default applies;
/// stored secrets and keys outside the schema kept unless retyped).
/// </summary>
public static class ConnSchema
{
    /// <summary>One connection setting. <see cref="Kind"/> is "text" or "password" (a secret, never shown again).</summary>
    public sealed record Field(string Key, string LabelKey, string Kind = "text", bool Required = false, string? Def = null);

    private static Field Text(string key, string label, bool required = false, string? def = null) => new(key, "targets.field." + label, "text", required, def);
    private static Field Secret(string key, string label) => new(key, label, "password");

    private static readonly Field[] Ssh =
    [
        Text("Host", "host", true), Text("Port", "port", def: "22"), Text("User", "user", def: "root"),
        Secret("Password", "targets.field.password"), Text("KeyPath", "keyPath"), Text("HostKeyFingerprint", "hostKeyFingerprint"),
    ];

    private static readonly Field[] SshWeb =
    [
        .. Ssh, Text("RemoteCertPath", "remoteCertPath"), Text("RemoteKeyPath", "remoteKeyPath"),
        Text("TestCommand", "testCommand"), Text("ReloadCommand", "reloadCommand"), Text("UseSudo", "useSudo"),
    ];

    private static readonly Field[] Haproxy = [.. Ssh, Text("PemPath", "pemPath"), Text("ReloadCommand", "reloadCommand")];

    private static readonly Field[] Keystore =
    [
        .. Ssh, Text("KeystorePath", "keystorePath", def: "/etc/quavotix/keystore.p12"), Text("KeystoreType", "keystoreType", def: "PKCS12"),
        Secret("KeystorePassword", "targets.field.keystorePassword"), Text("Alias", "alias", def: "quavotix"),
        Text("KeytoolPath", "keytoolPath", def: "keytool"), Text("ReloadCommand", "reloadCommand"), Text("UseSudo", "useSudo"),
    ];

    private static readonly Field[] Https =
    [
        Text("BaseUrl", "baseUrl", true), Text("TestUrl", "testUrl"), Text("UploadUrl", "uploadUrl", true),
        Secret("AuthToken", "targets.field.authToken"), Text("TlsThumbprint", "tlsThumbprint"),
    ];

    private static readonly Field[] Fortigate = [Text("Host", "host", true), Secret("ApiToken", "targets.field.apiToken"), Text("TlsThumbprint", "tlsThumbprint")];

    private static readonly Field[] F5 =
    [
        Text("Host", "host", true), Text("User", "user", def: "admin"), Secret("Password", "targets.field.password"),
        Text("Partition", "partition", def: "Common"), Text("ClientSslProfile", "clientSslProfile"), Text("TlsThumbprint", "tlsThumbprint"),
    ];

    private static readonly Field[] NetScaler =
    [
        Text("Host", "host", true), Text("User", "user", def: "nsroot"), Secret("Password", "targets.field.password"),
        Text("CertKeyName", "certKeyName", def: "quavotix"), Text("TlsThumbprint", "tlsThumbprint"),
    ];

    private static readonly Field[] Proxmox =
    [
        Text("Host", "host", true), Secret("ApiToken", "targets.field.pveToken"), Text("Node", "node", def: "pve"), Text("TlsThumbprint", "tlsThumbprint"),
    ];

    private static readonly Field[] Kubernetes =
    [
        Text("ApiServer", "apiServer", true), Secret("Token", "targets.field.k8sToken"), Text("Namespace", "namespace", def: "default"),
        Text("SecretName", "secretName", def: "quavotix-tls"), Text("TlsThumbprint", "tlsThumbprint"),
    ];

    private static readonly Field[] Cloudflare = [Secret("ApiToken", "targets.field.apiToken"), Text("ZoneId", "zoneId", true)];

    private static readonly Field[] Azure =
    [
        Text("VaultUrl", "vaultUrl", true), new("TenantId", "integ.azure.tenant", Required: true), new("ClientId", "integ.azure.clientId", Required: true),
        Secret("ClientSecret", "integ.azure.clientSecret"), Text("CertificateName", "vaultCertName"),
    ];

    private static readonly Field[] Aws =
    [
        Text("Region", "region", true, "us-east-1"), new("AccessKeyId", "integ.aws.accessKey", Required: true),
        Secret("SecretAccessKey", "integ.aws.secretKey"), Text("CertificateArn", "certificateArn"),
    ];

    private static readonly Field[] Gcp =
    [
        Secret("ServiceAccountJson", "targets.field.gcpKey"), Text("ProjectId", "gcpProject"),
        Text("Location", "gcpLocation", def: "global"), Text("CertificateId", "gcpCertId", true),
    ];

    private static readonly Field[] Iis = [Text("SiteName", "siteName"), Text("IP", "ip"), Text("Port", "port", def: "443"), Text("HostName", "hostName")];

    /// <summary>The connection fields of <paramref name="type"/>, in form order.</summary>
    public static Field[] For(TargetType type) => type switch
    {
        TargetType.LinuxNginx or TargetType.LinuxApache or TargetType.Tomcat or TargetType.Traefik or TargetType.Caddy => SshWeb,
        TargetType.HaproxyPem => Haproxy,
        TargetType.JavaKeystore => Keystore,
        TargetType.FortigateFirewall or TargetType.FortigateSslVpn => Fortigate,
        TargetType.F5BigIp => F5,
        TargetType.CitrixAdc => NetScaler,
        TargetType.Proxmox => Proxmox,
        TargetType.KubernetesIngress => Kubernetes,
        TargetType.CloudflareCdn => Cloudflare,
        TargetType.AzureKeyVault => Azure,
        TargetType.AwsAcm => Aws,
        TargetType.GcpCertificateManager => Gcp,
        TargetType.Iis => Iis,
        _ => Https,
    };

    /// <summary>
    /// Form values for <paramref name="schema"/>: the stored value where there is one, else the
    /// field's default. Secrets always start blank; <see cref="Build"/> keeps the stored one.
    /// </summary>
    public static Dictionary<string, string> Seed(Field[] schema, Dictionary<string, string>? current = null) =>
        schema.ToDictionary(f => f.Key, f => f.Kind == "password" ? "" : current?.GetValueOrDefault(f.Key) ?? f.Def ?? "");

    /// <summary>False with the message for the first required field left blank.</summary>
    public static bool Validate(Field[] schema, Dictionary<string, string> values, out string? error)
    {
        var missing = schema.FirstOrDefault(f => f.Required && string.IsNullOrWhiteSpace(values.GetValueOrDefault(f.Key)));
        error = missing is null ? null : $"{Strings.T(missing.LabelKey)}: {Strings.T("targets.reqHint")}";
        return missing is null;
    }

    /// <summary>
    /// The ConnectionJson for <paramref name="values"/> on top of the <paramref name="existing"/> stored
    /// ones: typed values replace them, a blank text field removes its key, a blank secret keeps the
    /// stored secret, and keys outside the schema (other types' settings, opt-ins) stay.
    /// </summary>
    public static string Build(Field[] schema, Dictionary<string, string> values, Dictionary<string, string> existing)
    {
        var json = new Dictionary<string, string>(existing);
        foreach (var f in schema)
        {
            var v = values.GetValueOrDefault(f.Key) ?? "";
            if (!string.IsNullOrWhiteSpace(v)) json[f.Key] = f.Kind == "password" ? v : v.Trim();
            else if (f.Kind != "password") json.Remove(f.Key);
        }
        return JsonSerializer.Serialize(json, Indented);
    }

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>
    /// The stored settings as strings (a number or bool written by hand becomes its text); empty
    /// when the JSON cannot be read.
    /// </summary>
    public static Dictionary<string, string> Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            return doc.RootElement.EnumerateObject().ToDictionary(p => p.Name,
                p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()! : p.Value.GetRawText());
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            return new Dictionary<string, string>();
        }
    }

    /// <summary>The stored settings for display, with the keys that any target type keeps as a secret left out.</summary>
    public static string WithoutSecrets(string connectionJson) =>
        JsonSerializer.Serialize(Parse(connectionJson).Where(p => !SecretKeys.Contains(p.Key)).ToDictionary(), Indented);

    private static readonly HashSet<string> SecretKeys =
        Enum.GetValues<TargetType>().SelectMany(For).Where(f => f.Kind == "password").Select(f => f.Key).ToHashSet();

    /// <summary>Where the target lives, for the card: its host, or the host of its URL, or the cloud setting that names it.</summary>
    public static string HostOf(string connectionJson)
    {
        var c = Parse(connectionJson);
        if (c.Count == 0 && connectionJson.Trim() is not ("" or "{}")) return Strings.T("targets.badJson");
        foreach (var key in (string[])["Host", "ApiServer", "BaseUrl", "VaultUrl", "UploadUrl", "TestUrl", "ZoneId", "Region", "ProjectId", "SiteName"])
        {
            if (!c.TryGetValue(key, out var v) || string.IsNullOrWhiteSpace(v)) continue;
            return v.Contains("://") && Uri.TryCreate(v, UriKind.Absolute, out var u) ? u.Authority : v;
        }
        return "—";
    }

    /// <summary>The types in the order and groups of the type select; Item2 is the group's label key.</summary>
    public static IReadOnlyList<(TargetType, string)> TypeGroups { get; } =
    [
        (TargetType.LinuxNginx, "targets.cat.web"), (TargetType.LinuxApache, "targets.cat.web"), (TargetType.Iis, "targets.cat.web"),
        (TargetType.Tomcat, "targets.cat.web"), (TargetType.Caddy, "targets.cat.web"), (TargetType.Traefik, "targets.cat.web"),
        (TargetType.HaproxyPem, "targets.cat.web"), (TargetType.JavaKeystore, "targets.cat.web"),
        (TargetType.FortigateFirewall, "targets.cat.network"), (TargetType.FortigateSslVpn, "targets.cat.network"),
        (TargetType.F5BigIp, "targets.cat.network"), (TargetType.CitrixAdc, "targets.cat.network"), (TargetType.Pfsense, "targets.cat.network"),
        (TargetType.Opnsense, "targets.cat.network"), (TargetType.Mikrotik, "targets.cat.network"), (TargetType.Switch, "targets.cat.network"),
        (TargetType.AccessPoint, "targets.cat.network"),
        (TargetType.UcmPbx, "targets.cat.voice"), (TargetType.ExchangeOwa, "targets.cat.voice"),
        (TargetType.KubernetesIngress, "targets.cat.cloud"), (TargetType.CloudflareCdn, "targets.cat.cloud"), (TargetType.AzureKeyVault, "targets.cat.cloud"),
        (TargetType.AwsAcm, "targets.cat.cloud"), (TargetType.GcpCertificateManager, "targets.cat.cloud"),
        (TargetType.Proxmox, "targets.cat.storage"), (TargetType.Vmware, "targets.cat.storage"), (TargetType.SynologyNas, "targets.cat.storage"),
        (TargetType.QnapNas, "targets.cat.storage"),
        (TargetType.GenericHttps, "targets.cat.other"),
    ];

    /// <summary>The localised name of <paramref name="type"/> (<c>target.type.*</c>).</summary>
    public static string TypeLabel(TargetType type) => Strings.T("target.type." + type switch
    {
        TargetType.FortigateFirewall => "fortigate",
        TargetType.FortigateSslVpn => "fortigateVpn",
        _ => char.ToLowerInvariant(type.ToString()[0]) + type.ToString()[1..],
    });

    /// <summary>The Bootstrap Icons name (without <c>bi-</c>) for the target card.</summary>
    public static string IconFor(TargetType type) => type switch
    {
        TargetType.Iis => "windows",
        TargetType.JavaKeystore => "key",
        TargetType.FortigateFirewall or TargetType.FortigateSslVpn or TargetType.Pfsense or TargetType.Opnsense => "shield-lock",
        TargetType.F5BigIp or TargetType.CitrixAdc => "diagram-3",
        TargetType.Mikrotik => "router",
        TargetType.Switch => "hdd-network",
        TargetType.AccessPoint => "wifi",
        TargetType.UcmPbx => "telephone",
        TargetType.ExchangeOwa => "envelope",
        TargetType.KubernetesIngress => "boxes",
        TargetType.CloudflareCdn or TargetType.AzureKeyVault or TargetType.AwsAcm or TargetType.GcpCertificateManager => "cloud",
        TargetType.Proxmox or TargetType.Vmware => "pc-display",
        TargetType.SynologyNas or TargetType.QnapNas => "device-hdd",
        TargetType.GenericHttps => "globe",
        _ => "server",
    };
}
