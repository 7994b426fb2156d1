using QuavoTix.Core.Interfaces;
using QuavoTix.Core.Services;
using QuavoTix.Infrastructure.Data;

namespace QuavoTix.Web.Services;

/// <summary>
/// One setting on an integration card. <see cref="Key"/> is the configuration key its reader uses;
/// <see cref="Kind"/> is "text", "number", "bool", "select" or "password" (sealed at rest).
/// <see cref="ShowWhen"/> ("Key=value1,value2") hides the field unless another field of the card
/// holds one of those values.
/// </summary>
public sealed record IntegrationField(string Key, string LabelKey, string Kind = "text", string[]? Options = null,
    string? Placeholder = null, string? Default = null, string? ShowWhen = null);

/// <summary>A card on Settings → Integrations; <see cref="Features"/> names the licence features it needs (null: none).</summary>
public sealed record IntegrationSection(string Id, string Icon, string TitleKey, string NoteKey,
    IntegrationField[] Fields, string[]? Features = null);

/// <summary>The integration settings the code reads, grouped as cards, with the keys of their readers.</summary>
public static class IntegrationCatalog
{
    private static IntegrationField Text(string key, string label, string? placeholder = null, string? showWhen = null)
        => new(key, label, Placeholder: placeholder, ShowWhen: showWhen);
    private static IntegrationField Number(string key, string label, string? placeholder = null)
        => new(key, label, "number", Placeholder: placeholder);
    private static IntegrationField Bool(string key, string label, string? def = null)
        => new(key, label, "bool", Default: def);
    private static IntegrationField Secret(string key, string label, string? showWhen = null)
        => new(key, label, "password", ShowWhen: showWhen);
    private static IntegrationField Select(string key, string label, string def, params string[] options)
        => new(key, label, "select", options, Default: def);

    public static IEnumerable<IntegrationSection> Sections { get; } =
    [
        new("workflow", "person-check", "integ.workflow.title", "integ.workflow.note",
        [
            Bool("Workflow:RequireApproval", "integ.workflow.require"),
            Bool("Workflow:OperatorsCanApprove", "integ.workflow.operators", "true"),
            Bool("Workflow:AllowSelfApproval", "integ.workflow.self"),
        ]),
        new("dns", "globe2", "integ.dns.title", "integ.dns.note",
        [
            Select("Dns:Provider", "integ.dns.provider", DnsProviders.None, DnsProviders.Names),
            Text("Dns:Azure:TenantId", "integ.azure.tenant", null, "Dns:Provider=AzureDns"),
            Text("Dns:Azure:ClientId", "integ.azure.clientId", null, "Dns:Provider=AzureDns"),
            Secret("Dns:Azure:ClientSecret", "integ.azure.clientSecret", "Dns:Provider=AzureDns"),
            Text("Dns:Azure:SubscriptionId", "integ.azure.subscription", null, "Dns:Provider=AzureDns"),
            Text("Dns:Azure:ResourceGroup", "integ.azure.resourceGroup", null, "Dns:Provider=AzureDns"),
            Text("Dns:Azure:Zone", "integ.zoneName", "example.com", "Dns:Provider=AzureDns"),
        ]),
        new("chat", "chat-dots", "integ.chat.title", "integ.chat.note",
        [
            Text("Notifications:SlackWebhookUrl", "notify.slack", "https://hooks.slack.com/services/…"),
            Text("Notifications:TeamsWebhookUrl", "notify.teams", "https://…"),
        ]),
        new("smtp", "envelope", "integ.smtp.title", "integ.smtp.note",
        [
            Text("Smtp:Host", "targets.field.host", "smtp.example.com"),
            Number("Smtp:Port", "integ.port", "25"),
            Bool("Smtp:EnableSsl", "integ.smtp.ssl"),
            Text("Smtp:User", "targets.field.user"),
            Secret("Smtp:Password", "targets.field.password"),
            Text("Smtp:From", "integ.smtp.from", "quavotix@localhost"),
            Text("Notifications:Email", "integ.smtp.to", "pki-team@example.com, ops@example.com"),
            Text("Notifications:ComplianceEmail", "integ.smtp.compliance", "security@example.com"),
        ]),
        new("ldap", "diagram-3", "integ.ldap.title", "integ.ldap.note",
        [
            Bool("Auth:Ldap:Enabled", "integ.enabled"),
            Text("Auth:Ldap:Server", "integ.ldap.server", "dc01.corp.example.com:389"),
            Bool("Auth:Ldap:UseSsl", "integ.ldap.useSsl"),
            Text("Auth:Ldap:BindFormat", "integ.ldap.bindFormat", "{0}@corp.example.com"),
            Text("Auth:Ldap:SearchBase", "integ.ldap.searchBase", "DC=corp,DC=example,DC=com"),
            Text("Auth:Ldap:UserFilter", "integ.ldap.userFilter", "(sAMAccountName={0})"),
            Text("Auth:Ldap:AdminGroups", "integ.group.admin", "PKI-Admins"),
            Text("Auth:Ldap:OperatorGroups", "integ.group.operator", "PKI-Operators"),
            Text("Auth:Ldap:ViewerGroups", "integ.group.viewer", "Domain Users"),
        ], [LicenseFeatures.Sso]),
        new("oidc", "person-badge", "integ.oidc.title", "integ.oidc.note",
        [
            Bool("Auth:Oidc:Enabled", "integ.enabled"),
            Text("Auth:Oidc:DisplayName", "integ.oidc.displayName", "SSO"),
            Text("Auth:Oidc:Authority", "integ.oidc.authority", "https://login.microsoftonline.com/<tenant>/v2.0"),
            Text("Auth:Oidc:ClientId", "integ.azure.clientId"),
            Secret("Auth:Oidc:ClientSecret", "integ.azure.clientSecret"),
            Text("Auth:Oidc:Scopes", "integ.oidc.scopes", "openid profile email"),
            Text("Auth:Oidc:UsernameClaim", "integ.oidc.usernameClaim", "preferred_username"),
            Text("Auth:Oidc:RoleClaim", "integ.oidc.roleClaim", "groups"),
            Text("Auth:Oidc:AdminGroups", "integ.group.admin"),
            Text("Auth:Oidc:OperatorGroups", "integ.group.operator"),
            Text("Auth:Oidc:ViewerGroups", "integ.group.viewer"),
        ], [LicenseFeatures.Sso]),
        new("cakey", "safe", "integ.cakey.title", "integ.cakey.note",
        [
            Select("InternalCa:KeyStorage", "integ.cakey.storage", "pfx", "pfx", "cng"),
            Text("InternalCa:CngProvider", "integ.cakey.provider", "Microsoft Software Key Storage Provider", "InternalCa:KeyStorage=cng"),
            Text("InternalCa:CngKeyName", "integ.cakey.keyName", "QuavoTix-InternalCA", "InternalCa:KeyStorage=cng"),
        ]),
        new("pki", "patch-check", "integ.pki.title", "integ.pki.note",
        [
            Text("InternalCa:PublicUrl", "integ.pki.publicUrl", "https://pki.example.com"),
            Number("InternalCa:CrlDays", "integ.pki.crlDays", "7"),
        ]),
        new("adcs", "building", "adcs.title", "integ.adcs.note",
        [
            Bool("AdCs:Enabled", "integ.enabled"),
            Text("AdCs:CaConfig", "integ.adcs.caConfig", "ca01.corp.local\\Corp-Issuing-CA"),
            Text("AdCs:Template", "integ.adcs.template", "WebServer"),
        ], [LicenseFeatures.Adcs]),
        new("digicert", "bag-check", "integ.cca.digicert", "integ.cca.note",
        [
            Secret("DigiCert:ApiKey", "integ.cca.apiKey"),
            Text("DigiCert:OrganizationId", "integ.cca.orgId"),
            Text("DigiCert:ProductNameId", "integ.cca.product", "ssl_basic"),
            Text("DigiCert:BaseUrl", "integ.cca.baseUrl", "https://www.digicert.com/services/v2"),
        ], [LicenseFeatures.CommercialCa]),
        new("sectigo", "bag-check", "integ.cca.sectigo", "integ.cca.sectigoNote",
        [
            Text("Sectigo:CustomerUri", "integ.cca.customerUri"),
            Text("Sectigo:Login", "integ.cca.login"),
            Secret("Sectigo:Password", "integ.cca.password"),
            Text("Sectigo:OrgId", "integ.cca.orgId"),
            Text("Sectigo:CertType", "integ.cca.certType"),
            Number("Sectigo:Term", "integ.cca.term", "365"),
            Text("Sectigo:BaseUrl", "integ.cca.baseUrl", "https://cert-manager.com/api"),
        ], [LicenseFeatures.CommercialCa]),
        new("globalsign", "bag-check", "integ.cca.globalsign", "integ.cca.globalsignNote",
        [
            Secret("GlobalSign:ApiKey", "integ.cca.apiKey"),
            Secret("GlobalSign:ApiSecret", "integ.cca.apiSecret"),
            Text("GlobalSign:ClientCertThumbprint", "integ.cca.mtls"),
            Text("GlobalSign:BaseUrl", "integ.cca.baseUrl", "https://emea.api.hvca.globalsign.com:8443/v2"),
        ], [LicenseFeatures.CommercialCa]),
        new("acmesrv", "hdd-network", "integ.acmesrv.title", "integ.acmesrv.note",
        [
            Bool("AcmeServer:Enabled", "integ.acmesrv.enabled"),
            Text("AcmeServer:AllowedDomains", "integ.acmesrv.domains", "corp.example.com, lab.example.com"),
            Text("AcmeServer:EabKid", "integ.acmesrv.eabKid"),
            Secret("AcmeServer:EabHmacKey", "integ.acmesrv.eabKey"),
            Text("AcmeServer:DnsServer", "integ.acmesrv.dnsServer", "10.0.0.53"),
        ], [LicenseFeatures.AcmeServer]),
        new("enroll", "router", "integ.enroll.title", "integ.enroll.note",
        [
            Bool("Est:Enabled", "integ.est.enabled"),
            Text("Est:Username", "integ.est.user"),
            Secret("Est:Password", "integ.est.password"),
            Bool("Scep:Enabled", "integ.scep.enabled"),
            Secret("Scep:ChallengePassword", "integ.scep.challenge"),
            Bool("Scep:Intune", "integ.intune.enabled"),
        ], [LicenseFeatures.Enrollment]),
        new("sign", "pen", "integ.sign.title", "integ.sign.note",
        [
            Bool("CodeSigning:Enabled", "integ.sign.codesign"),
            Bool("SshCa:Enabled", "integ.sign.ssh"),
        ], [LicenseFeatures.CodeSigning, LicenseFeatures.SshCa]),
        new("siem", "broadcast", "integ.siem.title", "integ.siem.note",
        [
            Bool("Siem:Enabled", "integ.siem.enabled"),
            Text("Siem:Host", "integ.siem.host", "siem.example.com"),
            Number("Siem:Port", "integ.port", "514 / 6514"),
            Select("Siem:Protocol", "integ.siem.protocol", "udp", "udp", "tcp", "tls"),
            Select("Siem:Format", "integ.siem.format", "cef", "cef", "rfc5424"),
            Text("Siem:Thumbprint", "integ.siem.pin", null, "Siem:Protocol=tls"),
        ], [LicenseFeatures.Siem]),
        new("itsm", "ticket", "integ.itsm.title", "integ.itsm.note",
        [
            Select("Itsm:Provider", "integ.itsm.provider", ItsmProviders.None, ItsmProviders.Names),
            Text("Itsm:InstanceUrl", "integ.itsm.instance", "https://example.service-now.com", "Itsm:Provider=ServiceNow,Jira"),
            Text("Itsm:Table", "integ.itsm.table", "incident", "Itsm:Provider=ServiceNow"),
            Text("Itsm:AssignmentGroup", "integ.itsm.group", null, "Itsm:Provider=ServiceNow"),
            Text("Itsm:Project", "integ.itsm.project", "OPS", "Itsm:Provider=Jira"),
            Text("Itsm:IssueType", "integ.itsm.issueType", "Task", "Itsm:Provider=Jira"),
            Text("Itsm:User", "integ.itsm.user", null, "Itsm:Provider=ServiceNow,Jira"),
            Secret("Itsm:Token", "integ.itsm.token", "Itsm:Provider=ServiceNow,Jira"),
        ], [LicenseFeatures.Itsm]),
        new("ha", "diagram-2", "ha.title", "integ.ha.note",
        [
            Bool("DataProtection:KeysInDatabase", "ha.keysDb"),
            Text("DataProtection:CertificateThumbprint", "integ.ha.thumbprint"),
        ]),
    ];

    /// <summary>False when the field's <see cref="IntegrationField.ShowWhen"/> condition does not hold for the card's current values.</summary>
    public static bool Visible(IntegrationField f, Dictionary<string, string> values)
    {
        if (f.ShowWhen is null) return true;
        var (key, allowed) = (f.ShowWhen[..f.ShowWhen.IndexOf('=')], f.ShowWhen[(f.ShowWhen.IndexOf('=') + 1)..]);
        return values.TryGetValue(key, out var v) && allowed.Split(',').Contains(v, StringComparer.OrdinalIgnoreCase);
    }
}

/// <summary>Secrets kept in appsettings.json: sealed like the database's secret columns; readers open them with <see cref="SecretValue.Open"/>.</summary>
public static class SecretConfig
{
    public static string Seal(ISecretProtector p, string value) => SecretValue.Seal(p, value);
}
