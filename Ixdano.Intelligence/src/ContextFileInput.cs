namespace Ixdano.Intelligence;

/// <summary>A file snapshot and its text.</summary>
internal sealed record ContextFileInput(
    string RelativePath,
    long ByteCount,
    DateTimeOffset ModifiedAt,
    string Fingerprint,
    string Text,
    bool IsPartial);
