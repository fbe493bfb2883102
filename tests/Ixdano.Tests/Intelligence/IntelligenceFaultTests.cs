/*
 * Exercises the ways the local model path refuses work. The cases are a server that cannot start,
 * a prompt the runtime will not accept, notes whose citations do not resolve to transcript turns,
 * model output that is reasoning text or an echoed request, and notes laid over a transcript they
 * were not made from. The shared fixture supplies the prepared runtime and a scratch folder.
 * AnsweringRuntime replaces the model with a fixed answer where only the service's own checks
 * matter.
 */
using Ixdano.Core;
using Ixdano.Intelligence;

namespace Ixdano.Tests.Intelligence;

public sealed class IntelligenceFaultTests(IntelligenceLlamaFixture fixture) : IClassFixture<IntelligenceLlamaFixture>
{
    [Theory]
    [InlineData("absent-server", null, typeof(FileNotFoundException), "missing")]
    [InlineData(null, "absent.gguf", typeof(InvalidOperationException), "exit code 1")]
    public async Task TheRuntimeFailsClearlyWhenTheServerCannotStart(string? executable, string? model, Type expected, string message)
    {
        // Each row points one path at a file absent from the work folder. A missing executable
        // gives FileNotFoundException, while a missing model gives InvalidOperationException
        // naming exit code 1.
        await using var runtime = new LlamaServerRuntime(fixture.Options(
            executable is null ? null : Path.Combine(fixture.WorkDirectory, executable),
            model is null ? null : Path.Combine(fixture.WorkDirectory, model)));

        var error = await Assert.ThrowsAnyAsync<Exception>(() => runtime.PrepareAsync());

        Assert.IsType(expected, error);
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public async Task APromptOverItsInputLimitIsRefused()
    {
        var request = new LocalTextRequest([new("user", "one two three four five six")], 5, 16);

        // Uses the shared, already prepared runtime; the six-word message is refused with
        // ModelContextException.
        await Assert.ThrowsAsync<ModelContextException>(() => fixture.Runtime.GenerateAsync(request));
    }

    [Theory]
    [InlineData("Ship on Friday [T1].", "Ship on Friday [Host | 10:02:00].")]
    [InlineData("Asked about tests [10:05:00].", "Asked about tests [Guest | 10:05:00].")]
    [InlineData("Ship on Friday [T9].", null)]
    [InlineData("Someone spoke [10:02:00].", null)]
    [InlineData("Asked about tests [Guest | 10:02:00].", "Asked about tests [Guest | 10:02:00].")]
    [InlineData("Promised a demo [Ghost | 10:02:00].", null)]
    public void NotesCitationsResolveToTurnsOrAreRefused(string output, string? expected)
    {
        // T1 and T3 share 10:02:00, while only T2 is at 10:05:00, so a bare time resolves only for
        // 10:05:00. An unknown id, a speaker label not among these, and the shared bare time are
        // all refused.
        var allowed = new Dictionary<string, string>
        {
            ["T1"] = "[Host | 10:02:00]",
            ["T2"] = "[Guest | 10:05:00]",
            ["T3"] = "[Guest | 10:02:00]",
        };

        if (expected is null)
        {
            Assert.Throws<ModelOutputException>(() => MeetingNotesService.ValidateNotes(output, allowed));
        }
        else
        {
            Assert.Equal(expected, MeetingNotesService.ValidateNotes(output, allowed));
        }
    }

    [Fact]
    public async Task NotesCitingATurnOutsideTheirPieceAreRefused()
    {
        var evidence = new TranscriptEvidence(
            [new("T1", "10:02:00", "We ship on Friday.", "Host"), new("T2", "10:05:00", "Agreed.", "Guest")], "fingerprint");

        // The canned answer cites T2, which the evidence does hold, yet the service refuses it.
        var service = new MeetingNotesService(new AnsweringRuntime("- Ship on Friday [T2]."));

        await Assert.ThrowsAsync<ModelOutputException>(() => service.GenerateAsync(evidence));
    }

    [Theory]
    [InlineData("<think>plan the notes</think>## Summary")]
    [InlineData("{\"source_material\":\"We ship.\",\"background_context\":\"[]\"}")]
    public void ThinkingOutputAndAnEchoedRequestAreRefused(string output) =>
        Assert.Throws<ModelOutputException>(() => MeetingNotesService.ValidateOutput(output));

    [Fact]
    public void NotesOfAnotherTranscriptAreRefused()
    {
        var start = new DateTimeOffset(2025, 3, 5, 9, 15, 0, TimeSpan.Zero);
        RecordingResult Recording(string text) =>
            new(start, start.AddMinutes(1), [new CaptionUpdate(Guid.NewGuid(), TimeSpan.FromSeconds(1), text, true)], null);
        var conversation = SavedConversation.FromRecording(Recording("We ship on Friday."), Path.Combine(fixture.WorkDirectory, "talk.md"));
        var other = TranscriptEvidence.FromRecording(Recording("We ship on Monday."));

        // The two recordings differ only in their words. Notes carrying the other transcript's
        // fingerprint must not be merged into this conversation's Markdown.
        var notes = new MeetingNotes("## Summary\n\n- None stated", DateTimeOffset.Now, other.Fingerprint, other.SegmentCount, []);

        Assert.Throws<InvalidOperationException>(() => conversation.MarkdownWithNotes(notes));
    }

    private sealed class AnsweringRuntime(string answer) : ILocalTextRuntime
    {
        /// <summary>
        /// Returns the same answer for any request and counts every prompt as one token.
        /// </summary>
        public Task<string> GenerateAsync(LocalTextRequest request, CancellationToken cancellationToken = default) => Task.FromResult(answer);

        public Task<int> CountPromptTokensAsync(LocalTextRequest request, CancellationToken cancellationToken = default) => Task.FromResult(1);
    }
}
