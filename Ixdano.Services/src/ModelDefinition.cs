namespace Ixdano.Services;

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
    params IReadOnlyList<string> RequiredFiles);
