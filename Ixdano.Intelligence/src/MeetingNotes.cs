/*
 * Immutable notes result holding the Markdown, transcript statistics and the context matches it
 * drew on, plus two failure exception types.
 */
namespace Ixdano.Intelligence;

public sealed record MeetingNotes(
    string Markdown,
    DateTimeOffset CreatedAt,
    string TranscriptFingerprint,
    int SegmentCount,
    IReadOnlyList<ContextMatch> ContextSources);

/// <summary>
/// Both exceptions derive from InvalidOperationException, so catching the base handles either one.
/// </summary>
public sealed class ModelOutputException : InvalidOperationException
{
    public ModelOutputException(string message)
        : base(message)
    {
    }
}

public sealed class ModelContextException : InvalidOperationException
{
    public ModelContextException(string message)
        : base(message)
    {
    }
}
