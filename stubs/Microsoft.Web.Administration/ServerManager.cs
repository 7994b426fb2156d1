// Stand-in for the Microsoft.Web.Administration package (IIS configuration API), which is not
// served here. IIS runs on Windows only, so this stand-in holds just the members IisConnector
// calls and refuses to open a server: a connection test answers false, a deploy fails with a reason.
namespace Microsoft.Web.Administration;

public sealed class ServerManager : IDisposable
{
    public ServerManager() =>
        throw new PlatformNotSupportedException("IIS is available on Windows only.");

    public SiteCollection Sites { get; } = new();

    public void CommitChanges() { }

    public void Dispose() { }
}

public sealed class SiteCollection : List<Site>
{
    public Site? this[string name] => Find(s => s.Name == name);
}

public sealed class Site
{
    public string Name { get; set; } = "";
    public BindingCollection Bindings { get; } = new();
}

public sealed class BindingCollection : List<Binding>
{
    public Binding Add(string bindingInformation, byte[] certificateHash, string certificateStoreName)
    {
        var b = new Binding { BindingInformation = bindingInformation, CertificateHash = certificateHash, CertificateStoreName = certificateStoreName };
        Add(b);
        return b;
    }
}

public sealed class Binding
{
    public string Protocol { get; set; } = "http";
    public string BindingInformation { get; set; } = "";
    public byte[] CertificateHash { get; set; } = [];
    public string CertificateStoreName { get; set; } = "";
}
