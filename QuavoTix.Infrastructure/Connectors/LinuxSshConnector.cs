/*
 * Installs certificates on a Linux host over SSH, with nginx paths and commands as defaults, and
 * finds certificate files already on that host. Conn turns the target's settings into Renci.SshNet
 * connection info. Every operation opens its own client, verifies it through
 * TrustPolicy.ConnectVerified and disconnects at the end. Normal deployment splits a PFX and hands
 * cert, chain and key to Install. CSR mode instead makes the key on the host with CreateCsrAsync,
 * and InstallSignedAsync later installs the signed chain against that pending key. Install stages
 * files, applies the shell plan from Plan, tests and reloads, and restores backups when a step
 * fails.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Renci.SshNet;


namespace QuavoTix.Infrastructure.Connectors;

public class LinuxSshConnector : ConnectorBase, Core.Interfaces.ICsrCapableConnector
{
    public override string Name => "Nginx (SSH)";
    public override Core.Enums.TargetType Type => Core.Enums.TargetType.LinuxNginx;

    /// <summary>
    /// These defaults are virtual, so a subclass can target another server; each can also be
    /// overridden per target by the matching setting read in Install.
    /// </summary>
    protected virtual string DefaultReloadCommand => "systemctl reload nginx";
    protected virtual string DefaultTestCommand  => "nginx -t";
    protected virtual string DefaultCertPath     => "/etc/ssl/certs/quavotix.crt";
    protected virtual string DefaultKeyPath      => "/etc/ssl/private/quavotix.key";

    // Renci.SshNet is not fully interface-driven; create a client per operation.
    private (string host, int port, string user, string password, string? keyPath) Creds(Core.Entities.TargetSystem t)
    {
        var c = Parse(t);
        var host = c.GetValueOrDefault("Host", "");
        // A missing or non-numeric Port becomes 22. User defaults to root, and KeyPath stays null
        // when the setting is absent.
        var port = int.TryParse(c.GetValueOrDefault("Port", "22"), out var p0) ? p0 : 22;
        var user = c.GetValueOrDefault("User", "root");
        var pass = c.GetValueOrDefault("Password", "");
        c.TryGetValue("KeyPath", out var key);
        return (host, port, user, pass, key);
    }

    protected ConnectionInfo Conn(Core.Entities.TargetSystem t)
    {
        var (host, port, user, pass, keyPath) = Creds(t);
        // Key file auth if provided, else password
        if (!string.IsNullOrEmpty(keyPath) && File.Exists(keyPath))
        {
            var key = new PrivateKeyFile(keyPath);
            return new ConnectionInfo(host, port, user, new PrivateKeyAuthenticationMethod(user, key));
        }
        return new ConnectionInfo(host, port, user, new PasswordAuthenticationMethod(user, pass));
    }

    public override Task<bool> TestConnectionAsync(Core.Entities.TargetSystem target, CancellationToken ct = default)
    {
        try
        {
            using var c = new SshClient(Conn(target));
            // An untrusted host is rethrown below so it surfaces as an error. Every other failure,
            // such as a refused connection or bad credentials, is reported as false.
            TrustPolicy.ConnectVerified(c, Parse(target));
            var ok = c.IsConnected;
            c.Disconnect();
            return Task.FromResult(ok);
        }
        catch (UntrustedServerException) { throw; }
        catch { return Task.FromResult(false); }
    }

    /// <summary>Tek tırnak kaçış: x'y → 'x'\''y'.</summary>
    public static string Q(string s) => "'" + s.Replace("'", "'\\''") + "'";

    /// <summary>
    /// Dağıtım planı: önce yedek (varsa) → üst dizinleri aç → yerleştir → geri alma betiği.
    /// </summary>
    public static (string Apply, string Rollback) Plan(string stagedCert, string stagedKey, string certPath, string keyPath)
    {
        // Path.GetDirectoryName can return backslashes on Windows, so they are turned into slashes
        // for the remote shell.
        string Dir(string p) => Path.GetDirectoryName(p)!.Replace('\\', '/');
        // The steps are joined with &&, so the first failure stops the rest. Existing files are
        // copied to name.quavotix-bak with their mode kept. Parent directories are created. The
        // cert is installed 644 and the key 600. For the default cert path, the backup is
        // /etc/ssl/certs/quavotix.crt.quavotix-bak.
        var apply = string.Join(" && ",
            $"for f in {Q(certPath)} {Q(keyPath)}; do if [ -f \"$f\" ]; then cp -p \"$f\" \"$f.quavotix-bak\"; fi; done",
            $"mkdir -p {Q(Dir(certPath))} {Q(Dir(keyPath))}",
            $"install -m 644 {Q(stagedCert)} {Q(certPath)}",
            $"install -m 600 {Q(stagedKey)} {Q(keyPath)}");
        // Only files that have a backup are restored. A path that had no earlier file keeps the
        // newly installed one.
        var rollback =
            $"for f in {Q(certPath)} {Q(keyPath)}; do if [ -f \"$f.quavotix-bak\" ]; then cp -p \"$f.quavotix-bak\" \"$f\"; fi; done";
        return (apply, rollback);
    }

    public override Task DeployAsync(Core.Entities.Certificate certificate, Core.Entities.TargetSystem target, CancellationToken ct = default)
    {
        var c = Parse(target);
        var pem = PemUtil.Split(certificate.PfxPath, certificate.PfxPassword);
        Install(target, c, pem.Cert, pem.Chain, pem.Key);
        return Task.CompletedTask;
    }

    // ---------- CSR mode ----------

    /// <summary>Anahtar, hedef sunucuda kalır – özel anahtar asla ağdan geçmez.</summary>
    private string PendingKeyPath(Dictionary<string, string> c)
        => c.GetValueOrDefault("RemoteKeyPath", DefaultKeyPath) + ".quavotix-new";

    /// <summary>
    /// An optional leading "*." is allowed. Each label must start with a letter or digit and has at
    /// most 63 characters, and the whole name at most 253. So "*.example.com" passes, while
    /// "-x.com" or anything with spaces, quotes or semicolons fails.
    /// </summary>
    public static bool IsValidDnsName(string s)
        => Regex.IsMatch(s, @"^(\*\.)?[A-Za-z0-9]([A-Za-z0-9-]{0,62})(\.[A-Za-z0-9]([A-Za-z0-9-]{0,62}))*$") && s.Length <= 253;

    /// <summary>
    /// Tek OpenSSL türetimi için tüm girdiler Q() ile kaçarlanır ve alan adları katı bir modelle
    /// doğrulanır – ağdan gelen talep hiçbir koşulda kabuk betiğine değmez.
    /// </summary>
    public static string CsrCommand(string pendingKey, string commonName, string[] sans)
    {
        // Every name is checked before any of them reaches the command text.
        if (!IsValidDnsName(commonName) || sans.Any(s => !IsValidDnsName(s)))
            throw new ArgumentException("Geçersiz alan adı / Invalid domain name.");
        var names = string.Join(",", sans.Append(commonName).Distinct(StringComparer.OrdinalIgnoreCase).Select(s => "DNS:" + s));
        var dir = Path.GetDirectoryName(pendingKey)!.Replace('\\', '/');
        // umask 077 makes the new key file readable only by its owner, and -nodes leaves it
        // unencrypted so the web server can load it. With no -out, openssl writes the CSR to
        // stdout, which CreateCsrAsync reads.
        return $"umask 077 && mkdir -p {Q(dir)} && openssl req -new -newkey rsa:2048 -nodes -keyout {Q(pendingKey)} " +
               $"-subj {Q("/CN=" + commonName)} -addext {Q("subjectAltName=" + names)}";
    }

    public Task<string> CreateCsrAsync(Core.Entities.TargetSystem target, string commonName, string[] sans, CancellationToken ct = default)
    {
        var c = Parse(target);
        // sudo -n fails instead of waiting for a password prompt that could never be answered over
        // this channel.
        var sudo = TrustPolicy.IsTrue(c, "UseSudo") ? "sudo -n " : "";
        using var client = new SshClient(Conn(target));
        TrustPolicy.ConnectVerified(client, c);
        try
        {
            // Wrapping the whole chain in sh -c lets sudo cover every step, not just umask.
            using var run = client.RunCommand(sudo + "sh -c " + Q(CsrCommand(PendingKeyPath(c), commonName, sans)));
            // Both a zero exit code and the PEM header are required, so a command that exits 0 but
            // prints no CSR still fails.
            if (run.ExitStatus != 0 || !run.Result.Contains("BEGIN CERTIFICATE REQUEST", StringComparison.Ordinal))
                throw new InvalidOperationException($"Hedefte CSR oluşturulamadı / CSR generation on target failed (exit {run.ExitStatus}): {(run.Error + run.Result).Trim()}");
            return Task.FromResult(run.Result.Trim() + "\n");
        }
        finally { client.Disconnect(); }
    }

    /// <summary>CSR modu: imzalı zincir gelir, özel anahtar yalnızca hedef sunucudadır.</summary>
    public Task InstallSignedAsync(Core.Entities.TargetSystem target, string certPem, string chainPem, CancellationToken ct = default)
    {
        var c = Parse(target);
        // A null key tells Install to use the pending key that CreateCsrAsync left on the host.
        Install(target, c, certPem, chainPem, null);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Dosyalar önce 0700 bir geçici dizine yüklenir, ardından mevcutlar yedeklenip yerine kurulur;
    /// kurulum, test veya yeniden yükleme başarısız olursa yedekler geri yüklenir.
    /// <paramref name="keyPem"/> verilmezse hedefte CSR için üretilen anahtar kullanılır.
    /// </summary>
    private void Install(Core.Entities.TargetSystem target, Dictionary<string, string> c, string certPem, string chainPem, string? keyPem)
    {
        var certPath = c.GetValueOrDefault("RemoteCertPath", DefaultCertPath);
        var keyPath = c.GetValueOrDefault("RemoteKeyPath", DefaultKeyPath);
        var test = c.GetValueOrDefault("TestCommand", DefaultTestCommand);
        var reload = c.GetValueOrDefault("ReloadCommand", DefaultReloadCommand);
        var sudo = TrustPolicy.IsTrue(c, "UseSudo") ? "sudo -n " : "";
        // CertFormat "cert" uploads only the leaf. Any other value, including the default, uploads
        // the leaf followed by the chain.
        var full = c.GetValueOrDefault("CertFormat", "fullchain").Equals("cert", StringComparison.OrdinalIgnoreCase)
            ? certPem : certPem + chainPem;

        using var client = new SshClient(Conn(target));
        TrustPolicy.ConnectVerified(client, c);
        // The random name keeps separate runs apart. The mkdir below has no -p, so it fails if the
        // name already exists.
        var staging = $"/tmp/quavotix-{Guid.NewGuid():N}";
        // /tmp herkes tarafından yazılabilir – anahtar yalnızca 0700 bir dizine yüklenir
        Run(client, "umask 077 && mkdir " + Q(staging), "mkdir");

        try
        {
            using (var sftp = new SftpClient(client.ConnectionInfo))
            {
                // The SFTP session reuses the SSH connection info but is verified on its own.
                TrustPolicy.ConnectVerified(sftp, c);
                using (var m = new MemoryStream(Encoding.ASCII.GetBytes(full))) sftp.UploadFile(m, staging + "/cert.pem", true);
                // In CSR mode no key is uploaded, so no private key crosses the network.
                if (keyPem != null) using (var m = new MemoryStream(Encoding.ASCII.GetBytes(keyPem))) sftp.UploadFile(m, staging + "/key.pem", true);
                sftp.Disconnect();
            }

            // In CSR mode the pending key file is the install source, and Plan copies it to the
            // final key path.
            var keySrc = keyPem != null ? staging + "/key.pem" : PendingKeyPath(c);
            var (apply, rollback) = Plan(staging + "/cert.pem", keySrc, certPath, keyPath);
            try
            {
                // Run throws InvalidOperationException on a nonzero exit, which sends any failure
                // in install, test or reload to the rollback below. An empty test or reload
                // setting skips that step.
                Run(client, sudo + "sh -c " + Q(apply), "install");
                if (!string.IsNullOrWhiteSpace(test)) Run(client, sudo + test, "test");
                if (!string.IsNullOrWhiteSpace(reload)) Run(client, sudo + reload, "reload");
            }
            catch (InvalidOperationException)
            {
                // The exit codes of the rollback and the reload are not checked, and the original
                // exception is rethrown.
                client.RunCommand(sudo + "sh -c " + Q(rollback)).Dispose();
                if (!string.IsNullOrWhiteSpace(reload)) client.RunCommand(sudo + reload).Dispose(); // servisi önceki iyi haliyle yeniden yükle
                throw;
            }

            // Kurulan bekleyen anahtarın kopyası diskte kalmasın.
            if (keyPem == null) client.RunCommand(sudo + "rm -f " + Q(PendingKeyPath(c))).Dispose();
        }
        finally
        {
            // The staging directory is removed whether the install worked or not. This runs
            // without sudo, because the directory was created by the SSH user.
            client.RunCommand("rm -rf " + Q(staging)).Dispose();
            client.Disconnect();
        }
    }

    /// <summary>
    /// The message puts stderr before stdout and names the step, so a failure says which stage
    /// broke.
    /// </summary>
    protected static void Run(SshClient client, string command, string step)
    {
        using var cmd = client.RunCommand(command);
        if (cmd.ExitStatus != 0)
            throw new InvalidOperationException(
                $"SSH {step} başarısız / failed (exit {cmd.ExitStatus}): {(cmd.Error + cmd.Result).Trim()}");
    }

    public override Task<List<Core.Entities.Certificate>> DiscoverAsync(
        Core.Entities.TargetSystem target, CancellationToken ct = default)
    {
        var found = new List<Core.Entities.Certificate>();
        using var client = new SshClient(Conn(target));
        TrustPolicy.ConnectVerified(client, Parse(target));

        // Common cert locations – find all .crt/.pem, parse each with openssl
        using var listRun = client.RunCommand(
            "find /etc/ssl /etc/pki /etc/haproxy /etc/nginx /etc/apache2 /etc/httpd /opt " +
            "-type f \\( -name '*.crt' -o -name '*.pem' \\) 2>/dev/null | head -100");
        // find covers common certificate folders, hides errors and stops at 100 paths. Blank lines
        // are dropped.
        var files = listRun.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (var file in files)
        {
            // Files that are not PEM certificates, such as bare keys, make openssl print nothing
            // and are skipped below.
            using var pRun = client.RunCommand(
                $"openssl x509 -in {Q(file)} -noout -subject -issuer -enddate -startdate -fingerprint -sha1 2>/dev/null");
            var output = pRun.Result;
            if (string.IsNullOrWhiteSpace(output)) continue;

            string subject = "", issuer = "", notAfter = "", notBefore = "", thumb = "";
            foreach (var line in output.Split('\n'))
            {
                // A line such as "SHA1 Fingerprint=AB:CD:…" becomes "ABCD…" once the colons are
                // removed.
                if (line.StartsWith("subject=")) subject = line["subject=".Length..].Trim();
                else if (line.StartsWith("issuer=")) issuer = line["issuer=".Length..].Trim();
                else if (line.StartsWith("notAfter=")) notAfter = line["notAfter=".Length..].Trim();
                else if (line.StartsWith("notBefore=")) notBefore = line["notBefore=".Length..].Trim();
                else if (line.Contains("Fingerprint=")) thumb = line[(line.IndexOf('=') + 1)..].Replace(":", "").Trim();
            }

            // An unreadable end date becomes one year from now, and a missing start date becomes
            // now. Status is Active unless the end date has passed.
            var expiry = OpenSslDate(notAfter) ?? DateTime.UtcNow.AddYears(1);
            found.Add(new Core.Entities.Certificate
            {
                Name = Path.GetFileName(file),
                Subject = subject.Length > 0 ? subject : file,
                Issuer = issuer.Length > 0 ? issuer : subject,
                Thumbprint = thumb,
                NotBefore = OpenSslDate(notBefore) ?? DateTime.UtcNow,
                NotAfter = expiry,
                Status = expiry >= DateTime.UtcNow ? Core.Enums.CertificateStatus.Active : Core.Enums.CertificateStatus.Expired,
                Source = "ssh",
                Notes = $"{target.Name}:{file}",
                IsAcme = false
            });
        }

        // An exception before this point skips the Disconnect, leaving only the using disposal to
        // close the client.
        client.Disconnect();
        return Task.FromResult(found);
    }

    public static DateTime? OpenSslDate(string? s)
    {
        // A null or blank value returns null, so callers choose their own fallback.
        if (string.IsNullOrWhiteSpace(s)) return null;
        // "Apr 18 12:53:17 2026 GMT" → Apr 18 12:53:17 2026
        var normalized = string.Join(' ', s.Replace("GMT", "").Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // OpenSSL pads a single-digit day with an extra space. Splitting with RemoveEmptyEntries
        // collapses it, so the "d" format matches, and the time is read as UTC.
        return DateTime.TryParseExact(normalized, "MMM d HH:mm:ss yyyy",
                   CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt)
            ? dt : null;
    }

    /// <summary>
    /// Completes without connecting, so installed files and backups stay on the host.
    /// </summary>
    public override Task RemoveAsync(Core.Entities.Certificate certificate, Core.Entities.TargetSystem target, CancellationToken ct = default)
        => Task.CompletedTask;
}
