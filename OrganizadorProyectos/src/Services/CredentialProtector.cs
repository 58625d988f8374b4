using System.Security.Cryptography;
using System.Text;

namespace OrganizadorProyectos.Services;

/// <summary>
/// Keeps stored credentials readable only by the current user (ProtectedData), as Base64 text.
/// </summary>
internal static class CredentialProtector
{
    public static string Protect(string? text)
    {
        return string.IsNullOrEmpty(text)
            ? string.Empty
            : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
    }

    public static string Unprotect(string? protectedText)
    {
        return string.IsNullOrEmpty(protectedText)
            ? string.Empty
            : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser));
    }
}
