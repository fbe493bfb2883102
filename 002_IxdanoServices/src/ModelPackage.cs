namespace Ixdano.Services;

/// <summary>
/// How a model download is packaged.
/// </summary>
public enum ModelPackage
{
    File,
    Zip,
    TarBzip2
}
