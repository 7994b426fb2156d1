using System.Security.Cryptography;
using QuavoTix.Core.Interfaces;
using QuavoTix.Core.Services;

namespace QuavoTix.Web.Services;

/// <summary>
/// The offline licence: reads <c>License:Key</c> live from configuration and verifies it with
/// <see cref="LicenseToken"/> against the vendor's public key. Without a verified key the app runs
/// as the Free edition and no Enterprise feature is granted.
/// </summary>
public class LicenseService(IConfiguration cfg) : ILicenseService
{
    public enum State { Free, Active, Grace, Expired, Invalid }

    public sealed record Status(State State, LicenseInfo? License, DateOnly? GraceEnds, string? Error);

    /// <summary>Days after expiry during which the licence still grants its features.</summary>
    public const int GraceDays = 30;

    /// <summary>The vendor's public key (SubjectPublicKeyInfo). None ships with this build, so no key verifies.</summary>
    private static readonly byte[] VendorPublicKey = [];

    /// <summary>Verifies a key without applying it: the licence, or null and why not.</summary>
    public (LicenseInfo?, string?) Check(string token)
    {
        try { return (LicenseToken.Verify(token, VendorPublicKey), null); }
        catch (InvalidOperationException e) { return (null, e.Message); }
        catch (CryptographicException) { return (null, "Lisans imzası geçersiz / license signature is not valid."); }
    }

    public Status Current()
    {
        var key = cfg["License:Key"];
        if (string.IsNullOrWhiteSpace(key)) return new(State.Free, null, null, null);
        var (info, why) = Check(key);
        if (info is null) return new(State.Invalid, null, null, why);
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        if (info.Expires is not { } exp || exp >= today) return new(State.Active, info, null, null);
        var graceEnds = exp.AddDays(GraceDays);
        return graceEnds >= today ? new(State.Grace, info, graceEnds, null) : new(State.Expired, info, null, null);
    }

    /// <summary>True when an active (or grace-period) licence grants the feature; a comma list grants if any does.</summary>
    public bool Has(string feature)
    {
        var s = Current();
        if (s.State is not (State.Active or State.Grace) || s.License is null) return false;
        return feature.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Any(s.License.Includes);
    }
}
