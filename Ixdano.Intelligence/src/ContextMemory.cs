/*
 * Records for saved folder memory: a ContextMemory holds per-file ContextFileMemory entries along
 * with indexing counts, a status text and an optional error.
 */
using System;
using System.Collections.Generic;

namespace Ixdano.Intelligence;

public sealed record ContextFileMemory(
    string RelativePath,
    long ByteCount,
    DateTimeOffset ModifiedAt,
    string Fingerprint,
    string Summary,
    DateTimeOffset UpdatedAt,
    bool IsPartial)
{
}

/// <summary>
/// A new memory reads "Not indexed" with all counters at zero until indexing sets them.
/// </summary>
public sealed record ContextMemory(
    Guid Id,
    string Name,
    string FolderPath,
    bool IsEnabled,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<ContextFileMemory> Files,
    string Status = "Not indexed",
    string? Error = null,
    int TotalFiles = 0,
    int FailedFiles = 0,
    int SkippedEntries = 0)
{
}
