namespace Ixdano.Services;

/// <summary>How a model must be obtained and installed.</summary>
public enum ModelPackage
{
    /// <summary>
    /// Downloaded as a single file.
    /// </summary>
    File,
    /// <summary>
    /// Downloaded as a zip archive and extracted on install.
    /// </summary>
    Archive,
}

/// <summary>A model that can be downloaded and installed.</summary>
public sealed record ModelDefinition(
    string Id,
    string Name,
    string Description,
    ModelKind Kind,
    long DownloadBytes,
    string RelativeEntryPoint,
    string Url,
    string Sha256,
    ModelPackage Package = ModelPackage.File,
    string? ArchiveRoot = null,
    IReadOnlyList<string>? RequiredFiles = null);
