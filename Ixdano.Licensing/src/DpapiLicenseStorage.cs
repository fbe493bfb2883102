using System.Security.Cryptography;
using System.Text;

namespace Ixdano.Licensing;

/// <summary>Local, versioned DPAPI storage for the opaque installation handle and verified receipt.</summary>
public sealed class DpapiLicenseStorage : ILicenseStorage
{
    /// <summary>
    /// Fixed entropy ties the protected data to this purpose; changing it makes existing files
    /// unreadable.
    /// </summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("com.ixdano.windows:licensing:installation-v1");
    private readonly string path;
    private const int MaximumBytes = 128 * 1024;

    public DpapiLicenseStorage(string? path = null)
    {
        // Defaults to a per-user local folder, matching current-user protection.
        this.path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Ixdano", "Windows", "Licensing", "installation-v1.bin");
    }

    public byte[]? Load()
    {
        if (!File.Exists(path)) return null;
        if (new FileInfo(path).Length > MaximumBytes) throw LicenseException.StorageUnavailable();
        return ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
    }

    public void Save(byte[] data)
    {
        var protectedData = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written beside the file and moved over it, so a failed write never leaves a partial file.
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, protectedData);
        File.Move(temporary, path, overwrite: true);
    }
}
