using System.Security.Cryptography;
using System.Text;

namespace App.Matches;

/// <summary>
/// Derives the fixed-length symmetric keys the shell encrypts its local files with.
/// </summary>
public static class PackageVault
{
    /// <summary>A 256-bit AES key: the SHA-256 of the UTF-8 secret.</summary>
    public static byte[] DeriveKey(string secret) => SHA256.HashData(Encoding.UTF8.GetBytes(secret));
}
