/*
 * Defines the signed receipt with its claims and tiers, the licensing exception, strict base64url
 * helpers, and the verifier that turns a receipt into claims. Decoding failures, JSON errors and
 * wrong claim values all surface as the same InvalidReceipt exception, so callers handle one
 * failure type.
 */
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
namespace Ixdano.Licensing {
public sealed record LicenseReceipt(string KeyID, string Payload, string Signature) {}
public enum LicenseTier { Trial, Paid, Offer, Owner }
/// <summary>
/// Times are integer seconds. The nullable ones may be JSON null in a receipt, but IssuedAt must be
/// present.
/// </summary>
public sealed record LicenseClaims(int Version, string Environment, string Product, string InstallationID, string LicenseID, string? ActivationID, LicenseTier Tier, long IssuedAt, long? TrialStartedAt, long? ExpiresAt, long? OfflineUntil) {}
public sealed class LicenseException(string message, Exception? inner = null) : Exception(message, inner) {
    /// <summary>The verifier did not receive the exact ticket requested.</summary>
    public static LicenseException InvalidReceipt() => new("The Windows license response could not be verified. Try again or contact support.");
    /// <summary>Secure Windows storage or the exclusive installation link cannot be used safely.</summary>
    public static LicenseException StorageUnavailable(Exception? inner = null) => new("Ixdano could not read or save this Windows installation's protected license. Reopen Ixdano under the same Windows account or contact support.", inner);
}
public static class LicenseBase64Url {
    /// <summary>
    /// Standard base64 with the '=' padding removed and '+' and '/' swapped for '-' and '_'. For
    /// example, a 32-byte secret becomes 43 characters.
    /// </summary>
    public static string Encode(ReadOnlySpan<byte> bytes) => Convert.ToBase64String(bytes, Base64FormattingOptions.None).TrimEnd('=').Replace('+','-').Replace('/','_');
    public static byte[] Decode(string text) {
        // Only ASCII letters, digits, '-' and '_' pass, so padded or standard-alphabet base64 is
        // rejected before decoding starts.
        if (string.IsNullOrEmpty(text) || text.Any(c => !(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_'))) throw LicenseException.InvalidReceipt();
        try {
            // Padding restores the length to a multiple of four, so a 43-character text gets one
            // '='. A length with remainder 1 gets three, which raises FormatException and becomes
            // InvalidReceipt.
            byte[] data = Convert.FromBase64String(text.Replace('-','+').Replace('_','/') + new string('=', (4 - text.Length % 4) % 4));
            // Re-encoding must reproduce the input exactly. This rejects texts whose last
            // character carries nonzero unused bits, so each byte sequence has only one accepted
            // spelling.
            if (Encode(data) != text) throw LicenseException.InvalidReceipt();
            return data;
        } catch (FormatException) { throw LicenseException.InvalidReceipt(); }
    }
}
public sealed class LicenseReceiptVerifier(LicenseConfiguration configuration) {
    // 2200-01-01T00:00:00Z. Receipts contain second-resolution instants.
    private const long MaximumTimestamp = 7_258_118_400;

    /// <summary>
    /// The keyID must name a configured key and the Ed25519 signature must verify over the decoded
    /// payload before any claim is read; the claims must then name this environment, product and
    /// installation.
    /// </summary>
    public LicenseClaims Verify(LicenseReceipt receipt, string installationId) {
        if (receipt.KeyID is null || !configuration.PublicKeys.TryGetValue(receipt.KeyID, out var key)) throw LicenseException.InvalidReceipt();
        var payload = LicenseBase64Url.Decode(receipt.Payload);
        var signature = LicenseBase64Url.Decode(receipt.Signature);
        // The try covers signature and claim handling. Any non-LicenseException thrown inside,
        // such as a JSON parse error or a key-construction error, is rethrown as InvalidReceipt.
        try {
            var signer = new Ed25519Signer();
            signer.Init(false, new Ed25519PublicKeyParameters(key));
            signer.BlockUpdate(payload, 0, payload.Length);
            if (!signer.VerifySignature(signature)) throw LicenseException.InvalidReceipt();
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            // All eleven names must appear even when their values are null; extra names are
            // allowed.
            JsonRules.RequireProperties(root, "version", "environment", "product", "installationID", "licenseID", "activationID", "tier", "issuedAt", "trialStartedAt", "expiresAt", "offlineUntil");
            var tier = RequiredString(root, "tier") switch { "trial" => LicenseTier.Trial, "paid" => LicenseTier.Paid, "offer" => LicenseTier.Offer, "owner" => LicenseTier.Owner, _ => throw LicenseException.InvalidReceipt() };
            // GetInt32 and GetInt64 throw on values of the wrong kind or out of range, and the
            // catch turns those errors into InvalidReceipt.
            var claims = new LicenseClaims(root.GetProperty("version").GetInt32(), RequiredString(root, "environment"), RequiredString(root, "product"), RequiredString(root, "installationID"), RequiredString(root, "licenseID"), root.GetProperty("activationID").GetString(), tier, NullableInteger(root, "issuedAt") ?? throw LicenseException.InvalidReceipt(), NullableInteger(root, "trialStartedAt"), NullableInteger(root, "expiresAt"), NullableInteger(root, "offlineUntil"));
            // Each timestamp that is present must lie between 0 and MaximumTimestamp. Null values
            // pass because the relational pattern never matches null.
            if (claims.Version != 1 || claims.Environment != configuration.Environment || claims.Product != LicenseConfiguration.Product || claims.InstallationID != installationId ||
                new long?[] { claims.IssuedAt, claims.TrialStartedAt, claims.ExpiresAt, claims.OfflineUntil }.Any(value => value is < 0 or > MaximumTimestamp)) throw LicenseException.InvalidReceipt();
            return claims;
        } catch (Exception error) when (error is not LicenseException) { throw LicenseException.InvalidReceipt(); }
    }

    /// <summary>
    /// JSON null throws InvalidReceipt directly. Any non-string kind makes GetString throw, which
    /// Verify's catch converts.
    /// </summary>
    private static string RequiredString(JsonElement root, string name) => root.GetProperty(name).GetString() ?? throw LicenseException.InvalidReceipt();
    /// <summary>
    /// JSON null maps to null; any other value must be an integer that fits in a long, or GetInt64
    /// throws.
    /// </summary>
    private static long? NullableInteger(JsonElement root, string name) => root.GetProperty(name).ValueKind == JsonValueKind.Null ? null : root.GetProperty(name).GetInt64();
}
}
