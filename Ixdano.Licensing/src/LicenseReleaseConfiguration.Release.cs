/*
 * Supplies the release build's licensing settings through the partial Configure hook, replacing
 * the unconfigured fallback with a service origin, API prefix, environment and one named
 * verification key.
 */
namespace Ixdano.Licensing;

internal static partial class LicenseReleaseConfiguration
{
    static partial void Configure(ref LicenseConfiguration configuration)
    {
        configuration = new LicenseConfiguration(
            new Uri("https://windows-license.ixdano.example"),
            "/api/",
            "live",
            new Dictionary<string, byte[]> { ["ixdano-windows-live-1"] = LicenseBase64Url.Decode("kycWPfjw3o5LhHT0_Sqp-wejJvycjGgwUCeH8VbInl4") });
    }
}
