namespace QuavoTix.Web.Services;

/// <summary>
/// Each method returns a string result of the check for the given domain: empty when the domain
/// answered as expected, else why not.
/// </summary>
public interface IAcmeChallengeValidator
{
    Task<string> HttpAsync(string domain, string token, string keyAuthorization);
    Task<string> DnsAsync(string domain, string digest);
}
