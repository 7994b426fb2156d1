using System.Security.Cryptography;

namespace QuavoTix.Core.Services;

/// <summary>
/// Cryptographically secure random secrets. ALWAYS draw from RandomNumberGenerator —
/// never System.Random, which is not meant for secrets and is predictable.
/// </summary>
public static class SecretGenerator
{
    /// <summary>A hex random password (2 chars per byte).</summary>
    public static string NewPassword(int bytes = 24)
        => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
}
