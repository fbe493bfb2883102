using Ixdano.Licensing;

namespace Ixdano.Tests.Licensing;

/// <summary>In-memory storage for Linux tests; DPAPI runs on Windows only.</summary>
internal sealed class LicensingMemoryStorage(byte[]? data = null) : ILicenseStorage
{
    public byte[]? Data { get; private set; } = data;
    public byte[]? Load() => Data;
    public void Save(byte[] data) => Data = data;
}

/// <summary>A fixed clock for Linux tests; the Windows clock reads kernel32.</summary>
internal sealed class LicensingTestClock : ILicenseClock
{
    public double WallSeconds => 1_800_000_000;
    public double ContinuousSeconds => 1_000;
}

internal static class LicensingTestConfiguration
{
    /// <summary>
    /// The public key of RFC 8032's first Ed25519 test vector under a test-only keyID; it is not a
    /// key of the product's configuration.
    /// </summary>
    public static LicenseConfiguration For(Uri origin) => new(origin, "/api/", "live",
        new Dictionary<string, byte[]> { ["test-only"] = Convert.FromHexString("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a") });
}
