using System.Text.Json;
namespace Ixdano.Licensing {
public sealed record LicenseReceipt(string KeyID, string Payload, string Signature) {}
public sealed record LicenseClaims(int Version, string Environment, string Product, string InstallationID, string LicenseID, string? ActivationID, LicenseTier Tier, long IssuedAt, long? TrialStartedAt, long? ExpiresAt, long? OfflineUntil) {}
public sealed class LicenseException(string message, Exception? inner = null) : Exception(message, inner) {
    /// <summary>The verifier did not receive the exact ticket requested.</summary>
    public static LicenseException InvalidReceipt() => new("The Windows license response could not be verified. Try again or contact support.");
    /// <summary>Secure Windows storage or the exclusive installation link cannot be used safely.</summary>
    public static LicenseException StorageUnavailable(Exception? inner = null) => new("Ixdano could not read or save this Windows installation's protected license. Reopen Ixdano under the same Windows account or contact support.", inner);
}
public static class LicenseBase64Url {
    /// <summary>
    /// Produces unpadded base64url, so the text never contains '+', '/' or '='.
    /// </summary>
    public static string Encode(ReadOnlySpan<byte> bytes) => Convert.ToBase64String(bytes, Base64FormattingOptions.None).TrimEnd('=').Replace('+','-').Replace('/','_');
    public static byte[] Decode(string text) {
        // Only the base64url alphabet is accepted; padding, whitespace and empty input are
        // rejected before decoding.
        if (string.IsNullOrEmpty(text) || text.Any(c => !(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_'))) throw LicenseException.InvalidReceipt();
        try {
            // Restores the padding the encoder dropped: a length of 6 needs (4 - 2) % 4 = 2 '='
            // characters, a length of 8 needs none.
            byte[] data = Convert.FromBase64String(text.Replace('-','+').Replace('_','/') + new string('=', (4 - text.Length % 4) % 4));
            // Re-encoding must reproduce the input exactly, so each payload has one accepted
            // spelling and non-zero trailing bits are refused.
            if (Encode(data) != text) throw LicenseException.InvalidReceipt();
            return data;
        } catch (FormatException) { throw LicenseException.InvalidReceipt(); }
    }
}
public sealed class LicenseReceiptVerifier(LicenseConfiguration configuration) {
    // 2200-01-01T00:00:00Z. Receipts contain second-resolution instants.
    private const long MaximumTimestamp = 7_258_118_400;

    /// <summary>
    /// Throws if the property is missing or not a string; JSON null also fails.
    /// </summary>
    private static string RequiredString(JsonElement root, string name) => root.GetProperty(name).GetString() ?? throw LicenseException.InvalidReceipt();
    /// <summary>
    /// A missing property throws; a non-integer or out-of-range number throws from GetInt64.
    /// </summary>
    private static long? NullableInteger(JsonElement root, string name) => root.GetProperty(name).ValueKind == JsonValueKind.Null ? null : root.GetProperty(name).GetInt64();
}
}
