/*
 * One recognition update for a turn: offset, text, finality, language, speaker.
 */
namespace Ixdano.Core;

public sealed partial record CaptionUpdate(
    Guid TurnId,
    TimeSpan Offset,
    string Text,
    bool IsFinal,
    string Language = "unknown",
    string? Speaker = null
);
