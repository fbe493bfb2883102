/*
 * Carries one turn's translation result, status and optional error to subscribers.
 */
namespace Ixdano.Services;

public sealed partial record TranslationUpdate(
    Guid TurnId,
    string SourceText,
    string Text,
    TranslationStatus Status,
    string? Error = null);
