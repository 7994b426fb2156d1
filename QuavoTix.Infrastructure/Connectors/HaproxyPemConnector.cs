using System.Text;
using QuavoTix.Core.Entities;
using Renci.SshNet;

namespace QuavoTix.Infrastructure.Connectors;

/// <summary>HAProxy connector — HAProxy is configured by PEM file path, so "deployment" means writing a combined
/// PEM (cert+key+chain) to a conventional path over SSH and triggering a <c>reload</c>. It builds on the
/// Linux SSH connector; the distinct TargetType keeps HAProxy-specific defaults (path + reload) and discoverability.
/// Config keys: Host, Port (22), User, Password or KeyPath, PemPath (default /etc/haproxy/certs/quavotix.pem),
/// ReloadCommand (default "systemctl reload haproxy").</summary>
public class HaproxyPemConnector : LinuxSshConnector
{
    public override string Name => "HAProxy (PEM)";
    public override QuavoTix.Core.Enums.TargetType Type => QuavoTix.Core.Enums.TargetType.HaproxyPem;

    private ConnectionInfo Conn(TargetSystem t)
    {
        var c = Parse(t);
        var host = c.GetValueOrDefault("Host", ""); var port = int.TryParse(c.GetValueOrDefault("Port", "22"), out var p) ? p : 22;
        var user = c.GetValueOrDefault("User", "root"); var pass = c.GetValueOrDefault("Password", "");
        if (c.TryGetValue("KeyPath", out var key) && !string.IsNullOrEmpty(key) && File.Exists(key))
            return new ConnectionInfo(host, port, user, new PrivateKeyAuthenticationMethod(user, new PrivateKeyFile(key)));
        return new ConnectionInfo(host, port, user, new PasswordAuthenticationMethod(user, pass));
    }

    public override Task<bool> TestConnectionAsync(TargetSystem target, CancellationToken ct = default)
    {
        // Host-key trust rejections propagate to the caller; any other failure reports the
        // target as unreachable.
        try
        {
            using var ssh = new SshClient(Conn(target));
            TrustPolicy.ConnectVerified(ssh, Parse(target));
            var ok = ssh.IsConnected;
            ssh.Disconnect();
            return Task.FromResult(ok);
        }
        catch (UntrustedServerException) { throw; }
        catch { return Task.FromResult(false); }
    }

    public override Task DeployAsync(Certificate certificate, TargetSystem target, CancellationToken ct = default)
    {
        var c = Parse(target);
        var pemPath = c.GetValueOrDefault("PemPath", "/etc/haproxy/certs/quavotix.pem");
        var reload = c.GetValueOrDefault("ReloadCommand", "systemctl reload haproxy");
        if (string.IsNullOrEmpty(certificate.PfxPath) || !File.Exists(certificate.PfxPath)) throw new InvalidOperationException("PFX not found.");
        var pemBundle = PemUtil.BundleFromPfx(certificate.PfxPath, certificate.PfxPassword);

        using var ssh = new SshClient(Conn(target)); TrustPolicy.ConnectVerified(ssh, c);
        using var sftp = new SftpClient(ssh.ConnectionInfo); TrustPolicy.ConnectVerified(sftp, c);
        var dir = Path.GetDirectoryName(pemPath)?.Replace('\\', '/');
        if (!string.IsNullOrEmpty(dir) && !sftp.Exists(dir)) sftp.CreateDirectory(dir);
        using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(pemBundle))) sftp.UploadFile(ms, pemPath, true);
        sftp.Disconnect();
        Run(ssh, "chmod 600 " + Q(pemPath), "chmod");
        Run(ssh, reload, "reload");
        ssh.Disconnect();
        return Task.CompletedTask;
    }

    public override Task RemoveAsync(Certificate certificate, TargetSystem target, CancellationToken ct = default) => Task.CompletedTask;
}
