namespace QuavoTix.Web.Services;

internal static class LegacyDefaults
{
    /// <summary>
    /// The const value is compiled into every caller that references it.
    /// </summary>
    public const string AdminPassword = "<admin-password>";
}
