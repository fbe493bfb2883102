/*
 * Holds the licensing service origin, API prefix, environment name and verification keys by key
 * id; the shared live instance is built once by LicenseReleaseConfiguration.Create.
 */
namespace Ixdano.Licensing;
public sealed record LicenseConfiguration(Uri Origin, string ApiPrefix, string Environment, IReadOnlyDictionary<string, byte[]> PublicKeys)
{
    public const string Product = "com.ixdano.windows";
    public static LicenseConfiguration WindowsLive { get; } = LicenseReleaseConfiguration.Create();
}
