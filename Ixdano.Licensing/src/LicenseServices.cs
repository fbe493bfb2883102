namespace Ixdano.Licensing;

/// <summary>Keeps the serialized license state of this installation; Load returns null when nothing is stored.</summary>
public interface ILicenseStorage
{
    byte[]? Load();
    void Save(byte[] data);
}

/// <summary>Posts a JSON request body to a licensing operation and returns the body of a successful answer.</summary>
public interface ILicenseTransport
{
    Task<byte[]> PostAsync(string operation, byte[] body, CancellationToken cancellationToken);
}

/// <summary>Wall-clock Unix seconds and a monotonic reading in seconds.</summary>
public interface ILicenseClock
{
    double WallSeconds { get; }
    double ContinuousSeconds { get; }
}
