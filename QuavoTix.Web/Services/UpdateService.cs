using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using QuavoTix.Core.Interfaces;
using QuavoTix.Core.Services;
using QuavoTix.Infrastructure.Data;

namespace QuavoTix.Web.Services;

/// <summary>
/// Update checks against the signed manifest at <c>Updates:ManifestUrl</c>, verified with the
/// publisher's ECDSA P-256 key in <c>Updates:PublicKey</c> (base64 SubjectPublicKeyInfo). While
/// <c>Updates:Enabled</c> is on, the hosted loop checks once a day. Installing runs the vendor's
/// Windows installer, so it is offered on Windows only; elsewhere the card links the download.
/// </summary>
public class UpdateService(IConfiguration cfg, IHttpClientFactory http, IServiceScopeFactory scopes,
    IWebHostEnvironment env, ILogger<UpdateService> log) : BackgroundService
{
    private static readonly Version Installed = Normalize(typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0));

    public string Current => Installed.ToString(3);
    public UpdateManifest? Latest { get; private set; }
    public bool Available => Latest is { } m && Normalize(m.ParsedVersion) > Installed;
    public DateTime? LastChecked { get; private set; }
    public string? LastError { get; private set; }
    public string ManifestUrl => cfg["Updates:ManifestUrl"] ?? "";
    public bool Enabled => bool.TryParse(cfg["Updates:Enabled"], out var on) && on;
    public bool CanInstall => OperatingSystem.IsWindows();
    public bool Installing { get; private set; }

    /// <summary>Raised when the check result or the install state changes.</summary>
    public event Action? Changed;

    /// <summary>Fetches and verifies the manifest; false (with <see cref="LastError"/>) when that fails.</summary>
    public async Task<bool> CheckAsync()
    {
        LastChecked = DateTime.UtcNow;
        try
        {
            if (string.IsNullOrWhiteSpace(ManifestUrl)) throw new InvalidOperationException("Updates:ManifestUrl ayarlı değil / is not set.");
            var client = http.CreateClient();
            client.Timeout = TimeSpan.FromSeconds(30);
            Latest = Verify(await client.GetStringAsync(ManifestUrl));
            LastError = null;
            return true;
        }
        catch (Exception e) when (e is InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            LastError = e.Message;
            log.LogWarning("Update check failed: {Error}", e.Message);
            return false;
        }
        finally { Changed?.Invoke(); }
    }

    /// <summary>Takes a manifest file brought in by hand (offline update).</summary>
    public UpdateManifest Accept(string manifestJson)
    {
        var m = Verify(manifestJson);
        Latest = m;
        LastError = null;
        Changed?.Invoke();
        return m;
    }

    /// <summary>
    /// Downloads the installer (or takes the uploaded <paramref name="package"/>), checks its size and
    /// SHA-256 against the signed manifest, backs up the database into <c>backups/</c> and starts it.
    /// </summary>
    public async Task InstallAsync(string user, Stream? package)
    {
        if (!CanInstall) throw new InvalidOperationException("Bu kurulum kendini güncelleyemez / this installation cannot update itself.");
        if (Latest is not { } m || !Available) throw new InvalidOperationException("Kurulacak yeni sürüm yok / there is no newer version.");
        if (Installing) throw new InvalidOperationException("Güncelleme sürüyor / an update is already running.");
        Installing = true;
        Changed?.Invoke();
        try
        {
            var file = Path.Combine(Path.GetTempPath(), $"QuavoTix-{m.Version}-setup.exe");
            await using (var output = File.Create(file))
            {
                if (package is null)
                {
                    await using var download = await http.CreateClient().GetStreamAsync(m.Url);
                    await download.CopyToAsync(output);
                }
                else await package.CopyToAsync(output);
            }
            await using (var check = File.OpenRead(file))
                if (check.Length != m.Size || !Convert.ToHexStringLower(await SHA256.HashDataAsync(check)).Equals(m.Sha256, StringComparison.Ordinal))
                {
                    check.Close();
                    File.Delete(file);
                    throw new InvalidDataException("Kurulum dosyası imzalı bilgiyle uyuşmuyor / the installer does not match the signed manifest.");
                }

            using (var scope = scopes.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<QuavoTixDbContext>();
                if (db.Database.IsSqlite())
                {
                    var backups = Directory.CreateDirectory(Path.Combine(env.ContentRootPath, "backups")).FullName;
                    var target = Path.Combine(backups, $"quavotix-{DateTime.UtcNow:yyyyMMdd-HHmmss}-before-{m.Version}.db");
                    await db.Database.ExecuteSqlAsync($"VACUUM INTO {target}");
                }
                await scope.ServiceProvider.GetRequiredService<IAuditService>().LogAsync("update.install", "Update", $"{Current} -> {m.Version}", user);
            }
            // The installer stops the service, replaces the binaries and starts it again.
            Process.Start(new ProcessStartInfo(file, "/quiet") { UseShellExecute = false });
        }
        catch
        {
            Installing = false;
            Changed?.Invoke();
            throw;
        }
    }

    /// <summary>Checks once a day while <c>Updates:Enabled</c> is on (looked at every hour).</summary>
    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromHours(1));
        do
        {
            if (Enabled && (LastChecked is not { } t || DateTime.UtcNow - t >= TimeSpan.FromDays(1))) await CheckAsync();
        } while (await timer.WaitForNextTickAsync(stop));
    }

    private UpdateManifest Verify(string json)
    {
        if (cfg["Updates:PublicKey"] is not { Length: > 0 } key) throw new InvalidOperationException("Updates:PublicKey ayarlı değil / is not set.");
        byte[] spki;
        try { spki = Convert.FromBase64String(key.Trim()); using var probe = ECDsa.Create(); probe.ImportSubjectPublicKeyInfo(spki, out _); }
        catch (Exception e) when (e is FormatException or CryptographicException)
        { throw new InvalidOperationException("Updates:PublicKey geçerli bir anahtar değil / is not a valid public key.", e); }
        return UpdateManifestFile.Verify(json, spki);
    }

    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
