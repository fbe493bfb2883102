/*
 * One recognition update for a turn: offset, text, finality, language, speaker.
 */
namespace Ixdano.Core;

/// <summary>
/// One recognized turn; updates sharing a TurnId revise the same caption.
/// </summary>
public sealed record CaptionUpdate(
    Guid TurnId,
    TimeSpan Offset,
    string Text,
    bool IsFinal,
    string Language = "unknown",
    string? Speaker = null
);
