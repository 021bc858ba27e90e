/*
 * Wraps Windows DPAPI in current-user scope with no extra entropy, so protected data can be
 * unprotected only under the same Windows user. The string helpers encode text as UTF-8 and carry
 * the ciphertext as Base64, undoing both steps in reverse.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace CALDEBEX.Security;

[SupportedOSPlatform("windows")]
public static class DpapiHelper
{
    public static byte[] Protect(byte[] data)
    {
        return ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
    }

    public static byte[] Unprotect(byte[] data)
    {
        return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
    }

    public static string ProtectString(string plainText)
    {
        return Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(plainText)));
    }

    public static string UnprotectString(string protectedText)
    {
        // Throws FormatException for text that is not Base64 and CryptographicException when the
        // bytes cannot be unprotected.
        return Encoding.UTF8.GetString(Unprotect(Convert.FromBase64String(protectedText)));
    }
}
