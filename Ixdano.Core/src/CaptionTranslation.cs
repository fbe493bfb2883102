namespace Ixdano.Core;

/// <summary>A translation of one recognized utterance.</summary>
public sealed record CaptionTranslation(Guid TurnId, string SourceText, string Text,
    string TargetLanguage);
