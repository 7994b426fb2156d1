using QuavoTix.Infrastructure.Services;

namespace QuavoTix.Tests;

public class TotpServiceTests
{
    // RFC 6238 appendix B SHA-1 seed "12345678901234567890" in base32.
    private const string RfcSecret = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ";

    // The last 6 digits of the RFC's 8-digit values; 081804 needs its leading zero kept.
    [Theory]
    [InlineData(59L, "287082")]
    [InlineData(1111111109L, "081804")]
    public void ComputeCode_MatchesRfc6238Vectors(long unixSeconds, string expected)
        => Assert.Equal(expected, TotpService.ComputeCode(RfcSecret, DateTime.UnixEpoch.AddSeconds(unixSeconds)));

    [Theory]
    [InlineData(0, true)]
    [InlineData(30, true)]      // one step of clock skew is tolerated
    [InlineData(-90, false)]
    public void Verify_AcceptsOnlyCodesWithinOneStep(int offsetSeconds, bool expected)
    {
        var secret = TotpService.GenerateSecret();
        var code = TotpService.ComputeCode(secret, DateTime.UtcNow.AddSeconds(offsetSeconds));

        Assert.Equal(expected, TotpService.Verify(secret, code));
    }

    [Fact]
    public void Verify_RefusesAValidCodeWithExtraCharacters()
    {
        var secret = TotpService.GenerateSecret();
        var code = TotpService.ComputeCode(secret);

        Assert.False(TotpService.Verify(secret, code + "9"));
    }
}
