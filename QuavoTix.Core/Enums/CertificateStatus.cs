/*
 * Lifecycle state of a Certificate; unset Status reads as Active.
 */
namespace QuavoTix.Core.Enums;

public enum CertificateStatus
{
    Active,
    Expiring,
    Expired,
    Renewing,
    Failed,
    Superseded,
    Revoked,
    Removed,
    Scheduled
}
