namespace QuavoTix.Core.Interfaces;

/// <summary>
/// Encrypts sensitive settings values (SMTP/DNS passwords) at rest.
/// Implemented in the API layer; the Core settings service stays unaware of
/// which cipher is used.
/// </summary>
public interface ISecretProtector
{
    /// <summary>
    /// Output must round-trip through Unprotect and is what gets stored in settings.
    /// </summary>
    string Protect(string plaintext);
    /// <summary>Decrypts a protected value. Empty input and legacy plaintext
    /// (stored before encryption existed) are returned unchanged.</summary>
    string Unprotect(string protectedValue);
}
