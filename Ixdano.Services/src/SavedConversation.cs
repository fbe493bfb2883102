using Ixdano.Core;

namespace Ixdano.Services;

/// <summary>A saved conversation with its recording and rendered markdown.</summary>
public sealed record SavedConversation(string Path, string Title, DateTimeOffset StartedAt, RecordingResult Recording, string Markdown, string? Fingerprint, string NotesMarkdown)
{
    /// <summary>The recording's length as the saved transcript's Duration line shows it.</summary>
    public string DurationLabel => MarkdownTranscript.FormatDuration(Recording.EndedAt - Recording.StartedAt);
}
