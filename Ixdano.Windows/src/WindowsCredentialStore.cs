/*
 * Keeps the OpenAI API key in one file, encrypted with DPAPI for the current Windows user, so only
 * that user on this PC can read it back.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Ixdano.Windows;

internal sealed class WindowsCredentialStore(string path)
{
    /// <summary>
    /// Returns null when no key has been saved.
    /// </summary>
    public string? LoadApiKey() => File.Exists(path)
        ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser))
        : null;

    public void SaveApiKey(string apiKey)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(apiKey), null, DataProtectionScope.CurrentUser));
    }

    public void DeleteApiKey()
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
