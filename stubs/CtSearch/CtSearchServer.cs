// Stand-in for a Certificate Transparency search service (crt.sh), which cannot be reached here.
// It answers the one call the app makes, GET /?q=<identity>&output=json, from a folder of PEM or DER
// certificates that stands for the logged entries, read at every query. A certificate matches when its
// common name or one of its DNS names equals the identity (case-insensitive; % is a wildcard, as on
// crt.sh). Each match is one JSON object with the crt.sh fields the app reads.
// Run: dotnet run --project stubs/CtSearch -- http://127.0.0.1:5190/ <folder>
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CtSearch;

public sealed class CtSearchServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly string folder;

    private CtSearchServer(string prefix, string folder)
    {
        this.folder = folder;
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(Serve);
    }

    /// <summary>Starts answering at <paramref name="prefix"/> (e.g. <c>http://127.0.0.1:5190/</c>) from <paramref name="folder"/>.</summary>
    public static CtSearchServer Start(string prefix, string folder) => new(prefix, folder);

    public static void Main(string[] args)
    {
        using var server = Start(args[0], args[1]);
        Console.WriteLine($"CT search stand-in on {args[0]}, entries from {Path.GetFullPath(args[1])}");
        Thread.Sleep(Timeout.Infinite);
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch (Exception) { return; } // stopped
            using var res = ctx.Response;
            var q = ctx.Request.QueryString["q"];
            if (string.IsNullOrWhiteSpace(q) || ctx.Request.QueryString["output"] != "json")
            {
                res.StatusCode = 400;
                continue;
            }
            res.ContentType = "application/json";
            await res.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(Search(q)));
        }
    }

    private List<Dictionary<string, object>> Search(string q)
    {
        var match = new Regex("^" + Regex.Escape(q.Trim().ToLowerInvariant()).Replace("%", ".*") + "$");
        var rows = new List<Dictionary<string, object>>();
        foreach (var file in Directory.GetFiles(folder).Order())
        {
            X509Certificate2 cert;
            try { cert = X509CertificateLoader.LoadCertificateFromFile(file); }
            catch (Exception) { continue; } // not a certificate
            using (cert)
            {
                var cn = cert.GetNameInfo(X509NameType.SimpleName, false);
                var names = cert.Extensions.OfType<X509SubjectAlternativeNameExtension>().SelectMany(e => e.EnumerateDnsNames())
                    .Prepend(cn).Where(n => n.Length > 0).Select(n => n.ToLowerInvariant()).Distinct().ToList();
                if (!names.Any(match.IsMatch)) continue;
                rows.Add(new()
                {
                    ["issuer_name"] = cert.IssuerName.Decode(X500DistinguishedNameFlags.Reversed | X500DistinguishedNameFlags.UseCommas),
                    ["common_name"] = cn,
                    ["name_value"] = string.Join('\n', names),
                    ["not_before"] = cert.NotBefore.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss"),
                    ["not_after"] = cert.NotAfter.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss"),
                    ["serial_number"] = cert.SerialNumber.ToLowerInvariant(),
                });
            }
        }
        return rows;
    }

    public void Dispose() => listener.Close();
}
