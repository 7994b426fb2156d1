using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Data;

namespace QuavoTix.Web.Services;

/// <summary>
/// <see cref="ISecretProtector"/> on ASP.NET Core Data Protection. Callers store
/// <see cref="SecretValue.Prefix"/> + the protected text; <see cref="Unprotect"/> gets the part after
/// the prefix. Empty input passes through; a value that the key ring cannot open throws.
/// </summary>
public sealed class SecretProtector(IDataProtectionProvider provider) : ISecretProtector
{
    private readonly IDataProtector _protector = provider.CreateProtector("QuavoTix.Secrets.v1");

    public string Protect(string plaintext) => _protector.Protect(plaintext);

    public string Unprotect(string protectedValue)
    {
        if (string.IsNullOrEmpty(protectedValue)) return protectedValue;
        // A protected payload opens or throws CryptographicException; SecretValue passes legacy
        // plain text (no prefix) through before it reaches here.
        return _protector.Unprotect(protectedValue);
    }
}
