using System.Security.Cryptography;
using System.Text;

namespace Pelvonia.Cad.Panel.Security;

/// <summary>
/// Encrypts and decrypts passwords using Windows DPAPI (DataProtectionScope.CurrentUser).
/// Only the same Windows user account on the same machine can decrypt the data.
/// </summary>
internal static class CredentialHelper
{
    /// <summary>
    /// Any failure returns "", the same as empty input, so callers cannot tell an error from no
    /// password.
    /// </summary>
    public static string Encrypt(string plainText)
    {
        if (string.IsNullOrEmpty(plainText)) return "";
        try
        {
            byte[] bytes = Encoding.UTF8.GetBytes(plainText);
            byte[] encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Returns "" for invalid Base64 or for data protected under another user or machine.
    /// </summary>
    public static string Decrypt(string encryptedText)
    {
        if (string.IsNullOrEmpty(encryptedText)) return "";
        try
        {
            byte[] bytes = Convert.FromBase64String(encryptedText);
            byte[] decrypted = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(decrypted);
        }
        catch { return ""; }
    }
}
