/*
 * Installs a PFX certificate into the local machine's personal (MY) store and points an IIS site's
 * https binding at it through Microsoft.Web.Administration's ServerManager. DeployAsync takes the
 * site, IP, port and host name from the target's parsed settings, imports the certificate first
 * and then rewrites the binding, because the binding refers to the certificate only by its hash in
 * that store. DiscoverAsync lists every certificate in the machine MY store whatever the target
 * says. RemoveAsync deletes matching thumbprints from that store and leaves IIS bindings as they
 * are.
 */
using System.Security.Cryptography.X509Certificates;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;

namespace QuavoTix.Infrastructure.Connectors;

/// <summary>IIS: MY store'a PFX import; https binding ekler/değiştirir.</summary>
public class IisConnector : ConnectorBase
{
    public override string Name => "IIS";
    public override TargetType Type => TargetType.Iis;

    public override Task<bool> TestConnectionAsync(TargetSystem target, CancellationToken ct = default)
    {
        try
        {
            using var m = new Microsoft.Web.Administration.ServerManager();
            // Reading Sites.Count makes ServerManager load the IIS configuration, so a host
            // without IIS or without enough rights throws here and the test reports false.
            _ = m.Sites.Count;
            return Task.FromResult(true);
        }
        catch
        {
            return Task.FromResult(false);
        }
    }

    public override Task DeployAsync(Certificate certificate, TargetSystem target, CancellationToken ct = default)
    {
        var p = Parse(target);
        var siteName = p.GetValueOrDefault("SiteName", "Default Web Site");
        var ip = p.GetValueOrDefault("IP", "*");
        // A non-numeric Port falls back to 443: "8443" gives 8443 and "abc" gives 443.
        var port = int.TryParse(p.GetValueOrDefault("Port", "443"), out var po) ? po : 443;
        var hostName = p.GetValueOrDefault("HostName", "");

        string pfx = certificate.PfxPath ?? "";
        // Both an empty path and a missing file are rejected before the store or IIS is touched.
        if (string.IsNullOrEmpty(pfx) || !File.Exists(pfx)) throw new FileNotFoundException("PFX not found", certificate.PfxPath);
        string pwd = certificate.PfxPassword ?? "";

        // MachineKeySet with PersistKeySet keeps the private key in machine key storage after this
        // object is gone, so IIS can use it from the MY store.
        var cert = new X509Certificate2(pfx, pwd,
            X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

        using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert); // silinmez — IIS key'i ihtiyaç duyar
            store.Close();
        }

        using var mgr = new Microsoft.Web.Administration.ServerManager();
        var site = mgr.Sites[siteName] ?? throw new InvalidOperationException($"Site not found: {siteName}");
        // The binding string is IP:port:host, so the defaults give "*:443:": all addresses, port
        // 443, no host name.
        var bindingInfo = $"{ip}:{port}:{hostName}";
        // The loop walks backward so that RemoveAt does not shift entries still to be visited.
        // Only https bindings with exactly the same binding string are dropped, and other bindings
        // on the site stay.
        for (int i = site.Bindings.Count - 1; i >= 0; i--)
        {
            var b = site.Bindings[i];
            if (b.Protocol == "https" && b.BindingInformation == bindingInfo)
                site.Bindings.RemoveAt(i);
        }
        // The binding names the certificate by hash and store name, so the import into MY above
        // must come first.
        var added = site.Bindings.Add(bindingInfo, cert.GetCertHash(), "MY");
        added.Protocol = "https";
        // Nothing reaches the IIS configuration until this commit. If the code throws earlier, IIS
        // is unchanged, but the imported certificate stays in the store.
        mgr.CommitChanges();
        return Task.CompletedTask;
    }

    public override Task<List<Certificate>> DiscoverAsync(TargetSystem target, CancellationToken ct = default)
    {
        var list = new List<Certificate>();
        using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
        {
            store.Open(OpenFlags.ReadOnly);
            foreach (var c in store.Certificates)
            {
                list.Add(new Certificate
                {
                    Name = c.FriendlyName.Length > 0 ? c.FriendlyName : c.Subject,
                    Subject = c.Subject,
                    Issuer = c.Issuer,
                    SerialNumber = c.SerialNumber,
                    Thumbprint = c.Thumbprint,
                    NotBefore = c.NotBefore.ToUniversalTime(),
                    NotAfter = c.NotAfter.ToUniversalTime(),
                    IsAcme = false,
                });
            }
            store.Close();
        }
        return Task.FromResult(list);
    }

    public override Task RemoveAsync(Certificate certificate, TargetSystem target, CancellationToken ct = default)
    {
        // Sadece MY store'dan kaldır
        if (!string.IsNullOrEmpty(certificate.Thumbprint))
        {
            using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            // With validOnly false, expired or untrusted certificates also match, and every match
            // is removed.
            var found = store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false);
            foreach (var c in found) store.Remove(c);
            store.Close();
        }
        return Task.CompletedTask;
    }
}
