namespace Ixdano.Core;

/// <summary>
/// Outcome of one recording; captions are kept even when Error is set.
/// </summary>
public sealed record RecordingResult(
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    IReadOnlyList<CaptionUpdate> Captions,
    Exception? Error,
    IReadOnlyList<CaptionTranslation>? Translations = null)
{
    public bool HasErrors => Error is not null;
}

/// <summary>A translation of one recognized utterance.</summary>
public sealed record CaptionTranslation(Guid TurnId, string SourceText, string Text,
    string TargetLanguage);
