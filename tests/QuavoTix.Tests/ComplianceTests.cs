using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Services;

namespace QuavoTix.Tests;

public class ComplianceTests
{
    private static readonly DateTime Now = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    private static Certificate Cert(double issuedDaysAgo, double daysLeft, CertificateStatus status = CertificateStatus.Active,
        string issuer = "CN=R3, O=Let's Encrypt", string source = "acme", int keySize = 2048) => new()
    {
        Name = "c", Subject = "CN=www.example.com", Issuer = issuer, Owner = "ops", Status = status, Source = source,
        NotBefore = Now.AddDays(-issuedDaysAgo), NotAfter = Now.AddDays(daysLeft),
        KeyAlgorithm = "RSA", KeySize = keySize, SignatureAlgorithm = "sha256RSA",
    };

    [Fact]
    public void Summarize_CountsOnlyLiveCertificates()
    {
        var certs = new[]
        {
            Cert(30, 60),                                             // fine
            Cert(89, 0),                                              // expires now: expiring, not expired
            Cert(100, -1),                                            // expired
            Cert(10, 500, source: "acme"),                            // 510 days: long validity
            Cert(10, 500, source: "internalca", keySize: 1024),       // exempt from the 398-day limit; weak key
            Cert(100, -1, CertificateStatus.Removed, "CN=Gone CA", keySize: 1024),
            Cert(100, -1, CertificateStatus.Superseded, "CN=Gone CA", keySize: 1024),
        };

        var s = Compliance.Summarize(certs, new PolicyOptions(), Now);

        Assert.Equal((5, 1, 1, 1, 1), (s.Total, s.Expired, s.Expiring30, s.WeakKey, s.LongValidity));
        Assert.Equal(new[] { ("Let's Encrypt", 5) }, s.ByIssuer);
        Assert.Equal(5, s.ByValidity.Sum(b => b.Count));
    }
}

public class PolicyEngineTests
{
    private static readonly PolicyOptions Policy = new() { AllowedIssuers = ["R3"], RequireOwner = true };

    [Theory]
    [InlineData(0, "CN=R3", "ops", new[] { "policy.badDates" })]
    [InlineData(825.5, "CN=R3", "ops", new[] { "policy.maxValidity" })]
    [InlineData(0.5, "CN=R3", "ops", new[] { "policy.minValidity" })]
    [InlineData(90, "CN=Other CA", " ", new[] { "policy.issuerNotAllowed", "policy.ownerRequired" })]
    [InlineData(825, "CN=R3, O=Let's Encrypt", "ops", new string[0])]
    public void Evaluate_ReportsViolatedRules(double days, string issuer, string owner, string[] expected)
    {
        var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var c = new Certificate { Issuer = issuer, Owner = owner, NotBefore = start, NotAfter = start.AddDays(days) };

        Assert.Equal(expected, PolicyEngine.Evaluate(c, Policy));
    }
}

public class RenewalPolicyTests
{
    private static readonly DateTime Start = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    [Theory]
    [InlineData(398, 133, 30)]   // a third, rounded up; notice capped at 30
    [InlineData(60, 20, 20)]
    [InlineData(0, 1, 1)]        // no lifetime still yields one day
    public void Thresholds_AreAThirdOfTheLifetime(int lifetimeDays, int renewAt, int notifyAt)
    {
        Assert.Equal(renewAt, RenewalPolicy.RenewalThresholdDays(Start, Start.AddDays(lifetimeDays)));
        Assert.Equal(notifyAt, RenewalPolicy.NotifyThresholdDays(Start, Start.AddDays(lifetimeDays)));
    }

    [Theory]
    [InlineData(30.5, false)]
    [InlineData(30, true)]
    [InlineData(-0.5, false)]    // already expired
    public void ShouldRenew_InTheLastThirdUntilExpiry(double daysLeft, bool expected)
    {
        var notAfter = Start.AddDays(90);

        Assert.Equal(expected, RenewalPolicy.ShouldRenew(Start, notAfter, notAfter.AddDays(-daysLeft)));
    }
}
