/*
 * Carries one request to the local model: chat messages, input and output token caps, and optional
 * template arguments.
 */
using System.Collections.Generic;

namespace Ixdano.Intelligence;

public sealed record LocalTextRequest(
    IReadOnlyList<LocalChatMessage> Messages,
    int MaximumInputTokens,
    int MaximumOutputTokens,
    IReadOnlyDictionary<string, object>? TemplateArguments = null)
{
}
