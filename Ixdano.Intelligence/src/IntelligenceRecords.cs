/*
 * Small immutable records for language choices, analysis progress and chat messages.
 */
namespace Ixdano.Intelligence;

public sealed record LanguageOption(string Code, string Name);

public sealed record AnalysisProgress(string Stage, int Completed, int Total);

public sealed record LocalChatMessage(string Role, string Content);
