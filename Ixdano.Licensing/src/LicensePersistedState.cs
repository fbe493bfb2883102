/*
 * Defines an installation identity and the record of licensing state kept between runs. An
 * installation pairs a canonical GUID with a random 32-byte secret in unpadded base64url.
 */
using System.Security.Cryptography;

namespace Ixdano.Licensing;

internal sealed record LicenseInstallation(string Id, string Secret)
{
    public static LicenseInstallation Create() =>
        new(Guid.NewGuid().ToString("D"), LicenseBase64Url.Encode(RandomNumberGenerator.GetBytes(32)));

    public bool IsValid
    {
        get
        {
            try
            {
                // The round-trip comparison accepts only lowercase hyphenated GUID text. A
                // malformed secret makes Decode throw, and that exception becomes false here
                // instead of escaping.
                return Guid.TryParseExact(Id, "D", out var id) && id.ToString("D") == Id && LicenseBase64Url.Decode(Secret).Length == 32;
            }
            catch (LicenseException)
            {
                return false;
            }
        }
    }
}

internal sealed record LicensePersistedState
{
    public int Version { get; init; } = 1;
    public LicenseInstallation? Installation { get; init; }
    public LicenseReceipt? Receipt { get; init; }
    public bool TrialStarted { get; init; }
    public string? AuthoritativeDenial { get; init; }
    public double? ServerTimeAtSync { get; init; }
    public double? WallTimeAtSync { get; init; }
    public double? TrustedHighWater { get; init; }
    public double? LastObservedWallTime { get; init; }
}
