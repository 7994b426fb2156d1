// Update-server stand-in for QuavoTix (not the vendor's server): serves an update manifest signed with
// UpdateManifestFile.Create and a test key (test-key.pem beside this file, made on first start), the
// public key to put in Updates:PublicKey, and the installer package the manifest names.
// Run: dotnet run stubs/update-server/UpdateServer.cs -- [--version 9.9.0] [--http 5152] [--https 5153]
#:sdk Microsoft.NET.Sdk.Web
#:project ../../QuavoTix.Core/QuavoTix.Core.csproj
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using QuavoTix.Core.Services;

string Arg(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;
var version = Arg("--version", "9.9.0");
int http = int.Parse(Arg("--http", "5152")), https = int.Parse(Arg("--https", "5153"));

var keyFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(AppContext.GetData("EntryPointFilePath") as string ?? "x"))!, "test-key.pem");
using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
if (File.Exists(keyFile)) key.ImportFromPem(File.ReadAllText(keyFile));
else File.WriteAllText(keyFile, key.ExportPkcs8PrivateKeyPem());
var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

// The package: an installer stand-in whose size and SHA-256 the manifest carries.
var package = Encoding.UTF8.GetBytes($"QuavoTix {version} installer (update-server stand-in)\n");
var packageName = $"QuavoTix-{version}-setup.exe";
var manifest = UpdateManifestFile.Create(new UpdateManifest(version, $"https://127.0.0.1:{https}/{packageName}",
    Convert.ToHexStringLower(SHA256.HashData(package)), package.Length, DateOnly.FromDateTime(DateTime.UtcNow),
    $"QuavoTix {version}: deneme sürümü.", $"QuavoTix {version}: test release."), key);

// The package link must be https: a self-signed certificate for 127.0.0.1 made at start.
using var tlsKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var req = new CertificateRequest("CN=127.0.0.1", tlsKey, HashAlgorithmName.SHA256);
var san = new SubjectAlternativeNameBuilder();
san.AddIpAddress(IPAddress.Loopback);
req.CertificateExtensions.Add(san.Build());
var tls = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));

var builder = WebApplication.CreateSlimBuilder(args);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, http);
    k.Listen(IPAddress.Loopback, https, o => o.UseHttps(tls));
});
var app = builder.Build();
app.MapGet("/update.json", () => Results.Text(manifest, "application/json"));
app.MapGet("/public-key", () => publicKey);
app.MapGet("/" + packageName, () => Results.File(package, "application/octet-stream", packageName));
Console.WriteLine($"Updates:ManifestUrl = http://127.0.0.1:{http}/update.json");
Console.WriteLine($"Updates:PublicKey   = {publicKey}");
app.Run();
