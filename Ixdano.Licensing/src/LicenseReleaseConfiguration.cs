/*
 * Builds the live configuration from a fallback that has no origin and no keys. If no part
 * implements Configure, the call is omitted and that fallback is returned unchanged.
 */
namespace Ixdano.Licensing;

internal static partial class LicenseReleaseConfiguration
{
    internal static LicenseConfiguration Create()
    {
        var configuration = new LicenseConfiguration(null, "/api/", "live", new Dictionary<string, byte[]>());
        Configure(ref configuration);
        return configuration;
    }

    static partial void Configure(ref LicenseConfiguration configuration);
}
