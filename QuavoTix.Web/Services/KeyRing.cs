namespace QuavoTix.Web.Services;

/// <summary>Where the Data Protection key ring lives on disk (<c>DataProtection:KeysPath</c>).</summary>
public static class KeyRing
{
    /// <summary>The configured folder, else <c>keys</c> under <paramref name="contentRoot"/> (or the app folder).</summary>
    public static string ResolvePath(IConfiguration cfg, string? contentRoot)
    {
        var configured = cfg["DataProtection:KeysPath"];
        var root = contentRoot ?? cfg[WebHostDefaults.ContentRootKey] ?? AppContext.BaseDirectory;
        return Path.GetFullPath(string.IsNullOrWhiteSpace(configured) ? Path.Combine(root, "keys") : configured, root);
    }
}

/// <summary>High-availability settings shared by several instances on one database.</summary>
public static class HaConfig
{
    /// <summary>True when the key ring is kept in the database (<c>DataProtection:KeysInDatabase</c>), so every instance shares it.</summary>
    public static bool KeysInDatabase(IConfiguration cfg) =>
        bool.TryParse(cfg["DataProtection:KeysInDatabase"], out var v) && v;
}
