/*
 * Runs the notes and translation services against the fixture's llama-server runtime. One test
 * takes a recording through a saved Markdown transcript, generated notes saved beside it and two
 * readers, and checks that the fingerprint and captions survive. The others cover translation on
 * both prompt paths and the cases that must not reach the model.
 */
using Ixdano.Core;
using Ixdano.Intelligence;
using Ixdano.Services;
using SavedConversation = Ixdano.Intelligence.SavedConversation;

namespace Ixdano.Tests.Intelligence;

public sealed class IntelligenceJobTests(IntelligenceLlamaFixture fixture) : IClassFixture<IntelligenceLlamaFixture>
{
    [Fact]
    public async Task NotesOfASavedTranscriptAreGeneratedSavedBesideItAndReadBack()
    {
        var start = new DateTimeOffset(2025, 3, 5, 9, 15, 0, TimeSpan.Zero);
        var recording = new RecordingResult(start, start.AddMinutes(1),
        [
            new CaptionUpdate(Guid.NewGuid(), TimeSpan.FromSeconds(2), "We decided to ship on Friday.", true, "en", "Host"),
            new CaptionUpdate(Guid.NewGuid(), TimeSpan.FromSeconds(5), "Who will test the installer?", true, "en", "Guest"),
        ], null);
        var folder = Path.Combine(fixture.WorkDirectory, "notes-job");
        // The transcript is saved and loaded back, so the evidence comes from parsed Markdown
        // rather than from the in-memory recording.
        var saved = await SavedConversation.LoadAsync(await MarkdownTranscript.SaveAsync(recording, folder));

        var notes = await new MeetingNotesService(fixture.Runtime).GenerateAsync(saved.Evidence);
        var notesPath = await saved.SaveNotesAsync(notes);

        // Equality with evidence built straight from the recording shows that saving and parsing
        // lose nothing the fingerprint covers.
        Assert.Equal(TranscriptEvidence.FromRecording(recording).Fingerprint, notes.TranscriptFingerprint);
        var reread = await SavedConversation.LoadAsync(notesPath);
        Assert.Equal(saved.Evidence.Fingerprint, reread.Evidence.Fingerprint);
        // Citations carry the speaker and clock time, here the 09:15:00 start plus the 2 s and 5 s
        // offsets.
        Assert.Contains("## Decisions\n\n- We decided to ship on Friday. [Host | 09:15:02]", reread.ExistingNotes);
        Assert.Contains("## Open questions\n\n- Who will test the installer? [Guest | 09:15:05]", reread.ExistingNotes);
        // TranscriptStore reads the notes file as well, recovering both the notes and the original
        // caption texts.
        var stored = await new TranscriptStore(folder).ReadAsync(notesPath);
        Assert.Contains(notes.Markdown, stored.NotesMarkdown);
        Assert.Equal(["We decided to ship on Friday.", "Who will test the installer?"], stored.Recording.Captions.Select(caption => caption.Text));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task CaptionsAreTranslatedThroughTheRuntimeOnBothPromptPaths(bool instructionPrompt)
    {
        var context = new TranslationContext([new("Good morning.", "Buenos días.")], [], "release planning");

        var translated = await new TranslationService(fixture.Runtime, instructionPrompt)
            .TranslateAsync("See you at noon.", "en-US", "es", context);

        // Both prompt paths must reach the runtime and return its answer, which here is the source
        // text tagged with the target code.
        Assert.Equal("[es] See you at noon.", translated);
    }

    [Fact]
    public async Task TheSameLanguageNeedsNoModelCallAndAnUnsupportedCodeThrows()
    {
        var service = new TranslationService(new IntelligenceRefusingRuntime());

        // en-US and en_GB count as one language, so the text comes back unchanged. The refusing
        // runtime would throw on any model call.
        Assert.Equal("Hello", await service.TranslateAsync("Hello", "en-US", "en_GB"));
        await Assert.ThrowsAsync<ArgumentException>(() => service.TranslateAsync("Hello", "en", "xx"));
    }

    private sealed class IntelligenceRefusingRuntime : ILocalTextRuntime
    {
        public Task<string> GenerateAsync(LocalTextRequest request, CancellationToken cancellationToken = default) =>
            throw new InvalidOperationException("No model call was expected.");

        public Task<int> CountPromptTokensAsync(LocalTextRequest request, CancellationToken cancellationToken = default) =>
            throw new InvalidOperationException("No model call was expected.");
    }
}
