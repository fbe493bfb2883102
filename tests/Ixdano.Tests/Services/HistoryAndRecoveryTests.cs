/*
 * Saves a fixed two-caption recording to a temporary folder and checks that TranscriptStore lists
 * it, searches it and reads it back. It also checks that notes copies carry one heading.
 * RecoveryStore snapshots are checked next: which snapshots come back as interrupted, and that
 * deleting one removes it. Each test instance gets its own folder, and Dispose deletes that
 * folder.
 */
using Ixdano.Core;
using Ixdano.Services;

namespace Ixdano.Tests.Services;

public sealed class HistoryAndRecoveryTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("ixdano-history-").FullName;

    /// <summary>
    /// The first caption carries a speaker and the second a French text. A translation is linked to
    /// the second caption by its TurnId, so a read-back must keep that link.
    /// </summary>
    private static RecordingResult Recording()
    {
        var first = new CaptionUpdate(Guid.NewGuid(), TimeSpan.FromSeconds(5), "Budget review starts", true, Speaker: "Speaker 1");
        var second = new CaptionUpdate(Guid.NewGuid(), TimeSpan.FromSeconds(12), "Bonjour tout le monde", true);
        return new(new DateTimeOffset(2025, 5, 1, 10, 0, 0, TimeSpan.FromHours(2)), new DateTimeOffset(2025, 5, 1, 10, 1, 0, TimeSpan.FromHours(2)),
            [first, second], null, [new CaptionTranslation(second.TurnId, second.Text, "Hello everyone", "en")]);
    }

    /// <summary>
    /// Flattens captions and translations into strings, so that a result read back from disk can be
    /// compared by content with the one that was saved.
    /// </summary>
    private static object Shape(RecordingResult result) => (
        string.Join("|", result.Captions.Select(c => $"{c.Offset} {c.Speaker} {c.Text}")),
        string.Join("|", result.Translations!.Select(t => $"{t.SourceText} > {t.Text}")));

    [Fact]
    public async Task SavedTranscriptIsListedSearchedReadBackAndGetsANotesCopy()
    {
        var recording = Recording();
        var path = await MarkdownTranscript.SaveAsync(recording, _root);
        // A Markdown file that is not a saved transcript; the single listing shows the store skips
        // it.
        File.WriteAllText(Path.Combine(_root, "readme.md"), "# Just some notes\n");
        var store = new TranscriptStore(_root);

        var listed = Assert.Single(await store.ListAsync());
        Assert.Equal(path, listed.Path);
        // The search term is lower case while the caption says "Budget", so matching ignores case.
        Assert.Single(await store.ListAsync("budget"));
        Assert.Empty(await store.ListAsync("invoice"));
        Assert.Equal(recording.StartedAt, listed.StartedAt);
        Assert.Equal(Shape(recording), Shape(listed.Recording));

        // Writes a separate notes copy; because it keeps the transcript, the "budget" search then
        // finds two files.
        var notesPath = await store.SaveNotesAsync(listed, "Decision: ship it");
        var notes = await store.ReadAsync(notesPath);
        Assert.Equal("## Meeting Notes\n\nDecision: ship it", notes.NotesMarkdown);
        Assert.Equal(Shape(recording), Shape(notes.Recording));
        Assert.Equal(2, (await store.ListAsync("budget")).Count);
        // Notes that already begin with the Meeting Notes heading read back the same as plain
        // notes, so the heading is not doubled.
        var headed = await store.ReadAsync(await store.SaveNotesAsync(listed, "## Meeting Notes\nDecision: ship it"));
        Assert.Equal(notes.NotesMarkdown, headed.NotesMarkdown);
    }

    [Fact]
    public async Task RecoverySnapshotIsRecoveredAsInterruptedThenDeleted()
    {
        var recovery = new RecoveryStore(_root);
        var recording = Recording();
        await recovery.SnapshotAsync(recording);
        // The second snapshot has no captions and starts an hour later, and the malformed JSON
        // file sits beside both snapshots; neither of them is recovered.
        await recovery.SnapshotAsync(recording with { StartedAt = recording.StartedAt.AddHours(1), Captions = [] });
        File.WriteAllText(Path.Combine(_root, "broken.json"), "{ not json");

        var recovered = Assert.Single(await recovery.RecoverAsync());
        Assert.Equal(recording.StartedAt, recovered.StartedAt);
        Assert.Equal(Shape(recording), Shape(recovered));
        // An IOException in Error marks the recording as interrupted rather than finished.
        Assert.IsType<IOException>(recovered.Error);

        await recovery.DeleteAsync(recovered);
        Assert.Empty(await recovery.RecoverAsync());
    }

    public void Dispose() => Directory.Delete(_root, true);
}
