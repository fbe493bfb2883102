/*
 * Validates the bytes of an imported key file and returns its single token, raising
 * LicenseException with a readable message when the size, UTF-8 decoding or whitespace checks
 * fail.
 */
namespace Ixdano.Licensing;

using System.Text;

public static class LicenseKeyImport
{
    public static string Parse(byte[] data)
    {
        if (data.Length is < 1 or > 4_096) throw new LicenseException("Choose a valid Windows license key file.");
        string text;
        try { text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(data).Trim().TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { throw new LicenseException("The license key file must contain UTF-8 text."); }
        // The 512 limit counts UTF-8 bytes rather than characters, so 200 three-byte characters
        // (600 bytes) are rejected.
        var byteCount = Encoding.UTF8.GetByteCount(text);
        if (byteCount is < 1 or > 512 || text.Any(char.IsWhiteSpace)) throw new LicenseException("The license key file must contain one Windows license key or offer code.");
        return text;
    }
}
