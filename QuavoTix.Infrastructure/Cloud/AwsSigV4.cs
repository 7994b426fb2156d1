/*
 * Builds AWS Signature Version 4 Authorization headers so requests can be signed without the SDK.
 * SendAsync collects the headers to sign (host, x-amz-date, optional content-type, session token
 * and extra headers) and attaches them to an HttpRequestMessage. It then passes the same
 * dictionary, body bytes and timestamp to Authorization. Authorization forms the canonical
 * request, hashes it into the string to sign, and signs that with the key SigningKey derives from
 * the secret, date, region and service.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace QuavoTix.Infrastructure.Cloud;

// AWS Signature Version 4 (header imza / header signing) — SDK'sız imzalanmış istekler için.
public static class AwsSigV4
{
    public static string Authorization(
        string method, Uri uri, IDictionary<string, string> headers, byte[] body,
        string region, string service, Credentials creds, DateTime utcNow)
    {
        string amzDate = utcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        // The credential scope date is the first eight characters (yyyyMMdd) of the amz timestamp.
        string dateStamp = amzDate[..8];

        // Names are lowercased and sorted ordinally, and canonicalHeaders and signedHeaders both
        // use this order, so they list the same headers in the same sequence.
        var names = headers.Keys.Select(k => k.ToLowerInvariant()).OrderBy(k => k, StringComparer.Ordinal).ToList();
        // Each value is found case-insensitively, trimmed, and runs of spaces are collapsed, e.g.
        // "  a   b " becomes "a b". Every entry ends in a newline, so the joined canonical request
        // has an empty line before the signed header list.
        string canonicalHeaders = string.Concat(names.Select(k =>
            k + ":" + Collapse(headers.First(h => h.Key.Equals(k, StringComparison.OrdinalIgnoreCase)).Value) + "\n"));
        string signedHeaders = string.Join(";", names);

        // The payload hash covers the exact bytes sent, so a null body is hashed as zero bytes.
        string canonical = string.Join("\n",
            method.ToUpperInvariant(),
            string.IsNullOrEmpty(uri.AbsolutePath) ? "/" : uri.AbsolutePath,
            CanonicalQuery(uri.Query),
            canonicalHeaders,
            signedHeaders,
            Hex(SHA256.HashData(body)));

        // The scope appears both in the string to sign and in the Credential field, so the two
        // must be built from the same date, region and service.
        string scope = $"{dateStamp}/{region}/{service}/aws4_request";
        string sts = "AWS4-HMAC-SHA256\n" + amzDate + "\n" + scope + "\n"
            + Hex(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));

        byte[] signingKey = SigningKey(creds.SecretAccessKey, dateStamp, region, service);
        string signature = Hex(HMACSHA256.HashData(signingKey, Encoding.UTF8.GetBytes(sts)));
        return $"AWS4-HMAC-SHA256 Credential={creds.AccessKeyId}/{scope}, SignedHeaders={signedHeaders}, Signature={signature}";
    }

    /// <summary>
    /// Each HMAC output becomes the key for the next step: secret, then date, region, service, and
    /// finally the fixed "aws4_request" string.
    /// </summary>
    public static byte[] SigningKey(string secret, string date, string region, string service)
    {
        var kDate = HMACSHA256.HashData(Encoding.UTF8.GetBytes("AWS4" + secret), Encoding.UTF8.GetBytes(date));
        var kRegion = HMACSHA256.HashData(kDate, Encoding.UTF8.GetBytes(region));
        var kService = HMACSHA256.HashData(kRegion, Encoding.UTF8.GetBytes(service));
        return HMACSHA256.HashData(kService, Encoding.UTF8.GetBytes("aws4_request"));
    }

    // Gövdeyi imzalayıp isteği ateşler.
    public static async Task<HttpResponseMessage> SendAsync(
        HttpClient http, HttpMethod method, Uri uri, string? body, string? contentType,
        string region, string service, Credentials creds, IDictionary<string, string>? extraHeaders = null, CancellationToken ct = default)
    {
        byte[] bytes = body == null ? [] : Encoding.UTF8.GetBytes(body);
        // The clock is read once so the x-amz-date header and the signature's timestamp always
        // match.
        DateTime now = DateTime.UtcNow;

        // The case-insensitive dictionary lets extra headers replace defaults whatever their
        // casing. The host includes the port only when it is not the scheme's default, e.g.
        // "example:9000".
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["host"] = uri.IsDefaultPort ? uri.Host : $"{uri.Host}:{uri.Port}",
            ["x-amz-date"] = now.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture),
        };
        if (contentType != null) headers["content-type"] = contentType;
        if (creds.SessionToken != null) headers["x-amz-security-token"] = creds.SessionToken;
        if (extraHeaders != null) foreach (var (k, v) in extraHeaders) headers[k.ToLowerInvariant()] = v;

        using var req = new HttpRequestMessage(method, uri);
        if (body != null)
        {
            req.Content = new ByteArrayContent(bytes);
            if (contentType != null) req.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
        }
        foreach (var (k, v) in headers)
        {
            // These two stay in the dictionary, so they are still signed even though they are not
            // added here.
            if (k == "host" || k == "content-type") continue;     // .NET ayarlar
            req.Headers.TryAddWithoutValidation(k, v);
        }
        req.Headers.TryAddWithoutValidation("Authorization",
            Authorization(method.Method, uri, headers, bytes, region, service, creds, now));

        return await http.SendAsync(req, ct);
    }

    private static string CanonicalQuery(string query)
    {
        // Each name and value is unescaped and then re-escaped into one uniform encoding. Pairs
        // are sorted by name, then value, e.g. "?b=2&a=1&a" becomes "a=&a=1&b=2".
        if (string.IsNullOrEmpty(query) || query == "?") return "";
        return string.Join("&", query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .Select(p => (Uri.EscapeDataString(Uri.UnescapeDataString(p[0])), Uri.EscapeDataString(Uri.UnescapeDataString(p.Length > 1 ? p[1] : ""))))
            .OrderBy(p => p.Item1, StringComparer.Ordinal).ThenBy(p => p.Item2, StringComparer.Ordinal)
            .Select(p => p.Item1 + "=" + p.Item2));
    }

    private static string Collapse(string v) => string.Join(' ', v.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    /// <summary>
    /// The signature and hashes must be lowercase hex.
    /// </summary>
    private static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

    public sealed record Credentials(string AccessKeyId, string SecretAccessKey, string? SessionToken = null);
}
