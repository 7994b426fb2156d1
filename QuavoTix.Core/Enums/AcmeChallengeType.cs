namespace QuavoTix.Core.Enums;

/// <summary>ACME doğrulama kanalı.</summary>
public enum AcmeChallengeType
{
    /// <summary>
    /// Validation channel chosen for ACME.
    /// </summary>
    Http01,
    Dns01
}
