namespace Ixdano.Core;

/// <summary>
/// Outcome of one recording; captions are kept even when Error is set.
/// </summary>
public sealed partial record RecordingResult;

/// <summary>A translation of one recognized utterance.</summary>
public sealed record CaptionTranslation(Guid TurnId, string SourceText, string Text,
    string TargetLanguage);
