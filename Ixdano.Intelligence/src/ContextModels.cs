/*
 * Immutable records for a scored document match and for running counts while folders are indexed.
 */
namespace Ixdano.Intelligence;

/// <summary>
/// Record equality covers every field, Score included.
/// </summary>
public sealed record ContextMatch(
    Guid MemoryId,
    string FolderName,
    string FilePath,
    string RelativePath,
    string Summary,
    bool IsPartial,
    DateTimeOffset UpdatedAt,
    double Score);

public sealed record ContextIndexProgress(
    Guid MemoryId,
    string CurrentPath,
    int Completed,
    int Total,
    int Reused,
    int Failed,
    int Skipped);
