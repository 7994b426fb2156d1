/*
 * Deploys a certificate into a Java keystore on a remote Linux host over SSH. The PFX is split
 * into PEM parts and repackaged as a one-off PKCS#12 under a random password. That file is
 * uploaded with two password files into a private temporary directory, and then keytool merges it
 * into the keystore through a single shell command. A backup is taken first and restored if
 * keytool or the optional reload fails, and the staging directory is removed on every path.
 * Discovery uploads only the keystore password, runs keytool -list -rfc and turns each alias/PEM
 * pair into a Certificate.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;

namespace QuavoTix.Infrastructure.Connectors;

/// <summary>
/// Java uygulamaları (Tomcat, Jetty, Spring Boot, …) için keystore dağıtımı — agentsiz.
/// PEM → PKCS#12 → sunucuda keytool -importkeystore; key/parola yalnız SSH/SFTP üstünden.
/// Alias her zaman aynı kalır (varsa silinip eklenir) — servis config'i sabit referanslayabilir.
/// </summary>
public class JavaKeystoreConnector : LinuxSshConnector
{
    public override string Name => "Java Keystore (SSH)";
    public override TargetType Type => TargetType.JavaKeystore;
    /// <summary>
    /// An empty default means no reload runs unless ReloadCommand is set, because DeployAsync skips
    /// a blank command.
    /// </summary>
    protected override string DefaultReloadCommand => "";
    protected override string DefaultTestCommand => "";

    public sealed record Options(string KeystorePath, string KeystoreType, string Alias, string Keytool);

    public static Options Read(Dictionary<string, string> c)
    {
        var t = c.GetValueOrDefault("KeystoreType", "PKCS12").Trim().ToUpperInvariant();
        // The type is trimmed and upper-cased before the check, so " jks " becomes "JKS". Any
        // value other than PKCS12 or JKS throws.
        if (t is not ("PKCS12" or "JKS")) throw new ArgumentException("KeystoreType: PKCS12 | JKS");
        var a = c.GetValueOrDefault("Alias", "quavotix").Trim();
        // The alias must be 1 to 64 letters, digits, dots, underscores or hyphens, which limits
        // what reaches the keytool command line.
        if (!Regex.IsMatch(a, @"^[A-Za-z0-9._-]{1,64}$"))
            throw new ArgumentException("Geçersiz alias / Invalid alias.");
        // KeystorePath defaults to DefaultPath, and KeytoolPath defaults to a bare "keytool" that
        // the remote shell looks up on its PATH.
        return new Options(c.GetValueOrDefault("KeystorePath", DefaultPath).Trim(), t, a,
            c.GetValueOrDefault("KeytoolPath", "keytool").Trim());
    }
    private const string DefaultPath = "/etc/quavotix/keystore.p12";

    /// <summary>PEM üçlüsünden PKCS#12: cert ve anahtar paylaşılan SHA-1 key-id + friendly-name özelliğini
    /// taşır — keytool alias'ı eşleştirebilsin diye. RSA değilse anahtar ECDsa olarak okunur.</summary>
    public static byte[] BuildPkcs12(string certPem, string chainPem, string keyPem, string alias, string password)
    {
        using var cert = X509Certificate2.CreateFromPem(certPem);
        using var rsa = RSA.Create();
        AsymmetricAlgorithm key = rsa;
        ECDsa? ec = null;
        try
        {
            // The key is tried as RSA first. If that import throws ArgumentException or
            // CryptographicException, the key is read as ECDsa, and a key that is neither makes
            // this second import throw out of the method.
            rsa.ImportFromPem(keyPem);
        }
        catch (Exception e) when (e is ArgumentException or CryptographicException)
        {
            ec = ECDsa.Create();
            ec.ImportFromPem(keyPem);
            key = ec;
        }
        try
        {
            // The local key id is the SHA-1 of the certificate's DER bytes. It is attached with
            // the same friendly name to both the certificate bag and the key bag, so keytool pairs
            // them into one entry under the alias.
            var id = new Pkcs9LocalKeyId(SHA1.HashData(cert.RawData));
            var friendly = new Pkcs9AttributeObject(new Oid("1.2.840.113549.1.9.20"), FriendlyName(alias));
            // AES-256-CBC with SHA-256 and 2048 iterations protects both the shrouded key and the
            // encrypted certificate safe.
            var pbe = new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 2048);
            var certBag = new Pkcs12SafeContents();
            var cb = certBag.AddCertificate(cert);
            cb.Attributes.Add(id);
            cb.Attributes.Add(friendly);
            var coll = new X509Certificate2Collection();
            // An empty chain adds no certificates. Chain certificates get neither the key id nor
            // the friendly name.
            if (chainPem.Length > 0) coll.ImportFromPem(chainPem);
            foreach (var ca in coll) certBag.AddCertificate(ca);
            var keyBag = new Pkcs12SafeContents();
            var kb = keyBag.AddShroudedKey(key, password, pbe);
            kb.Attributes.Add(id);
            kb.Attributes.Add(friendly);
            var b = new Pkcs12Builder();
            b.AddSafeContentsEncrypted(certBag, password, pbe);
            // The key safe is added unencrypted because the key inside it is already shrouded with
            // the password. The MAC then seals the whole file with that same password.
            b.AddSafeContentsUnencrypted(keyBag);
            b.SealWithMac(password, HashAlgorithmName.SHA256, 2048);
            foreach (var ca in coll) ca.Dispose();
            return b.Encode();
        }
        finally
        {
            ec?.Dispose();
        }
    }

    /// <summary>BMPString friendly-name attr değeri (keytool'un okuduğu biçim).</summary>
    private static byte[] FriendlyName(string alias)
    {
        // Encodes the alias as a DER BMPString (UTF-16 big-endian).
        var w = new AsnWriter(AsnEncodingRules.DER);
        w.WriteCharacterString(UniversalTagNumber.BMPString, alias);
        return w.Encode();
    }

    /// <summary>Sunucudaki eylem: yedekle → sil → içe aktar; geri alma komutu yedekten geri yükler.</summary>
    public static (string Forward, string Rollback) KeytoolPlan(Options o, string stage)
    {
        // Paths, alias and keytool are quoted through Q. KeystoreType is not quoted, but Read
        // limits it to PKCS12 or JKS. The stage path is inserted as given, and both callers build
        // it from a GUID.
        var ps = Q(o.KeystorePath);
        var tq = Q(o.Keytool);
        var dir = Q(Path.GetDirectoryName(o.KeystorePath)!.Replace('\\', '/'));
        // The steps are joined with && so each runs only if the one before succeeded. An existing
        // keystore is copied to .quavotix-bak with its mode kept, and the old alias is deleted
        // with "|| true" so that a missing alias does not stop the chain. The import reads every
        // password from files in the stage directory, and the key password is set to the store
        // password.
        var forward = string.Join(" && ",
            $"mkdir -p {dir}",
            $"if [ -f {ps} ]; then cp -p {ps} {ps}.quavotix-bak; {tq} -delete -noprompt -alias {Q(o.Alias)} " +
            $"-keystore {ps} -storetype {o.KeystoreType} -storepass:file {stage}/dest.pw >/dev/null 2>&1 || true; fi",
            $"{tq} -importkeystore -noprompt -srckeystore {stage}/entry.p12 -srcstoretype PKCS12 -srcstorepass:file {stage}/src.pw " +
            $"-srcalias {Q(o.Alias)} -destalias {Q(o.Alias)} -destkeystore {ps} -deststoretype {o.KeystoreType} " +
            $"-deststorepass:file {stage}/dest.pw -destkeypass:file {stage}/dest.pw");
        // The rollback only copies the backup back. If no keystore existed before, there is no
        // backup, and the newly created keystore stays.
        var rollback = $"if [ -f {ps}.quavotix-bak ]; then cp -p {ps}.quavotix-bak {ps}; fi";
        return (forward, rollback);
    }

    public override Task DeployAsync(Certificate certificate, TargetSystem target, CancellationToken ct = default)
    {
        var cfg = Parse(target);
        var o = Read(cfg);
        var dpw = cfg.GetValueOrDefault("KeystorePassword", "");
        // Checked before any connection is made, because keytool rejects passwords shorter than 6
        // characters.
        if (dpw.Length < 6) throw new InvalidOperationException("KeystorePassword en az 6 karakter olmalı / must be at least 6 characters (keytool).");
        var pem = PemUtil.Split(certificate.PfxPath, certificate.PfxPassword);
        // 16 random bytes give a 32-character hex password that is used only for entry.p12.
        var spw = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)); // tek kullanımlık geçici parola
        var p12 = BuildPkcs12(pem.Cert, pem.Chain, pem.Key, o.Alias, spw);
        // "sudo -n" fails instead of prompting when a password would be needed.
        var sudo = TrustPolicy.IsTrue(cfg, "UseSudo") ? "sudo -n " : "";
        var reload = cfg.GetValueOrDefault("ReloadCommand", DefaultReloadCommand);
        using var sshc = new Renci.SshNet.SshClient(Conn(target));
        TrustPolicy.ConnectVerified(sshc, cfg);
        var stage = $"/tmp/quavotix-{Guid.NewGuid():N}";
        // The directory is created with owner-only rights, and plain mkdir fails if it already
        // exists. This runs outside the try, so a failure here skips the cleanup step.
        Run(sshc, "umask 077 && mkdir " + Q(stage), "mkdir");
        try
        {
            using (var sftp = new Renci.SshNet.SftpClient(sshc.ConnectionInfo))
            {
                TrustPolicy.ConnectVerified(sftp, cfg);
                using (var ms = new MemoryStream(p12)) sftp.UploadFile(ms, stage + "/entry.p12", true);
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(spw))) sftp.UploadFile(ms, stage + "/src.pw", true);
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(dpw))) sftp.UploadFile(ms, stage + "/dest.pw", true);
                sftp.Disconnect();
            }
            var (fwd, back) = KeytoolPlan(o, stage);
            try { Run(sshc, sudo + "sh -c " + Q(fwd), "keytool"); }
            catch (InvalidOperationException) { sshc.RunCommand(sudo + "sh -c " + Q(back)).Dispose(); throw; } // silinen alias yedekten geri gelsin
            try
            {
                if (!string.IsNullOrWhiteSpace(reload)) Run(sshc, sudo + reload, "reload");
            }
            catch (InvalidOperationException)
            {
                // uygulama yeni keystore'u kabul etmediyse: servis ayakta kalsın → eskiyi geri al
                sshc.RunCommand(sudo + "sh -c " + Q(back)).Dispose();
                sshc.RunCommand(sudo + reload).Dispose(); // eskiyle tekrar (best effort)
                throw;
            }
        }
        finally
        {
            // The cleanup runs without sudo on both success and failure, so the uploaded password
            // files do not stay in /tmp.
            sshc.RunCommand("rm -rf " + Q(stage)).Dispose();
            sshc.Disconnect();
        }
        return Task.CompletedTask;
    }

    public override Task<List<Certificate>> DiscoverAsync(TargetSystem target, CancellationToken ct = default)
    {
        var cfg = Parse(target);
        var o = Read(cfg);
        var sudo = TrustPolicy.IsTrue(cfg, "UseSudo") ? "sudo -n " : "";
        using var sshc = new Renci.SshNet.SshClient(Conn(target));
        TrustPolicy.ConnectVerified(sshc, cfg);
        var stage = $"/tmp/quavotix-{Guid.NewGuid():N}";
        try
        {
            // Unlike DeployAsync, this mkdir is inside the try, so the rm runs even if mkdir
            // fails.
            Run(sshc, "umask 077 && mkdir " + Q(stage), "mkdir");
            using (var sftp = new Renci.SshNet.SftpClient(sshc.ConnectionInfo))
            {
                TrustPolicy.ConnectVerified(sftp, cfg);
                // A missing KeystorePassword uploads an empty password file.
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(cfg.GetValueOrDefault("KeystorePassword", ""))))
                    sftp.UploadFile(ms, stage + "/dest.pw", true);
                sftp.Disconnect();
            }
            using var r = sshc.RunCommand($"{sudo}{Q(o.Keytool)} -list -rfc -keystore {Q(o.KeystorePath)} " +
                $"-storetype {o.KeystoreType} -storepass:file {stage}/dest.pw");
            // On a non-zero exit, both stderr and stdout go into the exception message.
            if (r.ExitStatus != 0) throw new InvalidOperationException("keytool -list başarısız / failed: " + (r.Error + r.Result).Trim());
            var list = ParseList(r.Result).Select(e =>
            {
                using var x = X509Certificate2.CreateFromPem(e.Pem);
                // The location string has the form target:path#alias, and Name is then replaced by
                // the bare alias.
                var c = ConnectorHttp.Entity(x, "keystore", $"{target.Name}:{o.KeystorePath}#{e.Alias}");
                c.Name = e.Alias;
                return c;
            }).ToList();
            return Task.FromResult(list);
        }
        finally
        {
            sshc.RunCommand("rm -rf " + Q(stage)).Dispose();
            sshc.Disconnect();
        }
    }

    /// <summary>keytool -list -rfc çıktısı → (alias, PEM). CRLF satır sonları LF'ye indirgenir.</summary>
    public static List<(string Alias, string Pem)> ParseList(string output)
    {
        var list = new List<(string, string)>();
        string? alias = null;
        var lines = output.Replace("\r", "").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            // "Alias name:" is matched case-insensitively. A PEM block is taken only after an
            // alias line, and the alias is then reset, so only the first certificate of each entry
            // is kept. For example, with alias a followed by certificates X and Y, only (a, X) is
            // added.
            if (lines[i].StartsWith("Alias name:", StringComparison.OrdinalIgnoreCase))
                alias = lines[i]["Alias name:".Length..].Trim();
            else if (alias != null && lines[i].StartsWith("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal))
            {
                var end = Array.FindIndex(lines, i, l => l.StartsWith("-----END CERTIFICATE-----", StringComparison.Ordinal));
                // An unterminated block stops parsing, and the pairs found so far are returned.
                if (end < 0) break;
                list.Add((alias, string.Join("\n", lines[i..(end + 1)])));
                alias = null;
                // The index jumps to the END line, so the loop resumes on the line after it.
                i = end;
            }
        }
        return list;
    }
}
