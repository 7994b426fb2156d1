/*
 * Creates and deletes TXT records in an Azure DNS zone through the Azure Resource Manager REST API
 * for DNS-01 challenges. Each call converts the absolute record name to one relative to the
 * configured zone, builds the record-set URL, attaches a bearer token from the shared AzureToken,
 * and throws with the response body on any non-success status.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Cloud;

namespace QuavoTix.Infrastructure.Services;

/// <summary>
/// Azure DNS ile DNS-01: TXT için Azure DNS zone/TXT/{göreli ad} PUT/DELETE.
/// / Azure DNS backend using the management-plane REST API; relative names only.
/// </summary>
public class AzureDnsProvider : IDnsProvider
{
    /// <summary>
    /// This API version is appended to every request URL.
    /// </summary>
    private const string ApiVersion = "2018-05-01";
    private readonly HttpClient _http;
    private readonly AzureToken _token;
    private readonly string _subscription, _resourceGroup, _zone;

    public AzureDnsProvider(HttpClient http, AzureToken token,
        string subscriptionId, string resourceGroup, string zoneName)
    {
        _http = http;
        _token = token;
        _subscription = subscriptionId;
        _resourceGroup = resourceGroup;
        // The trailing dot is removed so "example.com." and "example.com" compare equal in
        // RelativeName.
        _zone = zoneName.Trim().TrimEnd('.');
    }

    public string Name => "AzureDns";

    /// <summary>"_acme-challenge.app.example.com" + zone "example.com" → "_acme-challenge.app"
    /// (zone apex'i ise "@"). Zone dışıysa hata.</summary>
    public static string RelativeName(string recordName, string zone)
    {
        // Names are trimmed of a trailing dot and compared case-insensitively, so
        // "_ACME-challenge.App.Example.com." is accepted for zone "example.com".
        var n = recordName.Trim().TrimEnd('.');
        if (n.Equals(zone, StringComparison.OrdinalIgnoreCase)) return "@";
        // The leading dot keeps a name like "badexample.com" from matching zone "example.com".
        var suffix = "." + zone;
        if (!n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"{n} kaydı {zone} bölgesinde değil / record {n} is not in zone {zone}.");
        // This strips the suffix: "_acme-challenge.app.example.com" minus ".example.com" leaves
        // "_acme-challenge.app".
        return n[..^suffix.Length];
    }

    /// <summary>
    /// The relative name is URL-escaped, so the apex "@" is sent as "%40".
    /// </summary>
    private string Url(string recordName) =>
        $"https://management.azure.com/subscriptions/{_subscription}/resourceGroups/{_resourceGroup}" +
        $"/providers/Microsoft.Network/dnsZones/{_zone}/TXT/{Uri.EscapeDataString(RelativeName(recordName, _zone))}" +
        $"?api-version={ApiVersion}";

    public async Task CreateTxtRecordAsync(string recordName, string value, CancellationToken ct = default)
    {
        // The PUT body defines the whole record set with a single TXT value and a 60-second TTL.
        var json = JsonSerializer.Serialize(new { properties = new { TTL = 60,
            TXTRecords = new[] { new { value = new[] { value } } } } });
        using var req = new HttpRequestMessage(HttpMethod.Put, Url(recordName))
        { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        await SendAsync(req, ct);
    }

    public async Task DeleteTxtRecordAsync(string recordName, string value, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Delete, Url(recordName));
        await SendAsync(req, ct);
    }

    private async Task SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        // A token is requested on every call, and the management scope matches the
        // management.azure.com endpoint in Url.
        var token = await _token.GetAsync(_http, AzureToken.ManagementScope, ct);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await _http.SendAsync(req, ct);
        // Any non-success status becomes an exception carrying the numeric status code and the
        // response body.
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException(
                $"Azure DNS {req.Method} başarısız / failed ({(int)resp.StatusCode}): {body}");
        }
    }
}
