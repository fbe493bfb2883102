/*
 * Bundles a finished recording's time span, captions, any error and optional translations;
 * HasErrors is true only when Error is set.
 */
namespace Ixdano.Core;

/// <summary>
/// Outcome of one recording; captions are kept even when Error is set.
/// </summary>
public sealed record RecordingResult(
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    IReadOnlyList<CaptionUpdate> Captions,
    Exception? Error,
    IReadOnlyList<CaptionTranslation>? Translations = default)
{
    public bool HasErrors => Error is not null;
}
