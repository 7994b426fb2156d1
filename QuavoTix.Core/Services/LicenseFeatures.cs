/*
 * Defines string identifiers for licensable features and gathers them into one array.
 */
using QuavoTix.Core.Entities;

namespace QuavoTix.Core.Services;

public static class LicenseFeatures
{
    public const string AcmeServer = "acme-server";
    public const string Enrollment = "enrollment";
    public const string CommercialCa = "commercial-ca";
    public const string Adcs = "adcs";
    public const string Sso = "sso";
    public const string Teams = "teams";
    public const string Siem = "siem";
    public const string Itsm = "itsm";
    public const string SshCa = "ssh-ca";
    public const string CodeSigning = "code-signing";

    /// <summary>
    /// Holds all ten identifiers in declaration order; a new constant appears here only if added
    /// explicitly.
    /// </summary>
    public static readonly string[] All =
    {
        AcmeServer, Enrollment, CommercialCa, Adcs, Sso, Teams, Siem, Itsm, SshCa, CodeSigning
    };
}
