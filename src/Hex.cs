using System.Security.Cryptography;
using System.Text;

namespace SyriMex.Core;

/// <summary>
/// Lowercase hex sha256 of a UTF-8 string.
/// </summary>
public static class Hex
{
    /// <summary>
    /// Convert.ToHexString gives uppercase, so the result is lowercased to match the hashed subject
    /// form.
    /// </summary>
    public static string Sha256(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
