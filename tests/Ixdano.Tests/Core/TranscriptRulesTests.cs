/*
 * Checks the transcript rules that need no device or model. These are how CaptionTranscript merges
 * updates by turn, how MarkdownTranscript lays out speakers, translations and skipped segments,
 * and how VocabularyPostCorrector fixes a term inside one line.
 */
using Ixdano.Core;

namespace Ixdano.Tests.Core;

public sealed class TranscriptRulesTests
{
    [Fact]
    public void UpdatesOfOneTurnReplaceEachOtherUntilFinal()
    {
        var transcript = new CaptionTranscript();
        var turn = Guid.NewGuid();
        transcript.Apply(new CaptionUpdate(turn, TimeSpan.FromSeconds(1), "hello", false));
        transcript.Apply(new CaptionUpdate(Guid.NewGuid(), TimeSpan.FromSeconds(3), "second", false));
        var revised = transcript.Apply(new CaptionUpdate(turn, TimeSpan.FromSeconds(2), "hello world", false));
        // A final update whose text is only spaces keeps the turn's last text. The turn keeps its
        // first update's offset of 1 s, not the revisions' 2 s.
        var final = transcript.Apply(new CaptionUpdate(turn, TimeSpan.FromSeconds(2), "   ", true));

        Assert.Equal(TimeSpan.FromSeconds(1), revised!.Offset);
        Assert.Equal("hello world", final!.Text);
        Assert.True(final.IsFinal);
        // Once a turn is final, further drafts of it return null. A new turn holding only
        // whitespace also returns null.
        Assert.Null(transcript.Apply(new CaptionUpdate(turn, TimeSpan.Zero, "late draft", false)));
        Assert.Null(transcript.Apply(new CaptionUpdate(Guid.NewGuid(), TimeSpan.Zero, " ", false)));
        Assert.Equal(["hello world", "second"], transcript.Snapshot().Select(c => c.Text));
    }

    [Fact]
    public void MarkdownWritesSpeakersAndTranslationsAsItsFormatSays()
    {
        var start = new DateTimeOffset(2026, 1, 2, 10, 0, 0, TimeSpan.Zero);
        var translated = Guid.NewGuid();
        var echoed = Guid.NewGuid();
        var stale = Guid.NewGuid();
        // The 3725 s span is written as 1h 2m 5s. The whitespace-only caption is not counted,
        // which leaves three segments.
        var result = new RecordingResult(start, start.AddSeconds(3725),
        [
            new CaptionUpdate(translated, TimeSpan.FromSeconds(5), "Hola\namigos", true, "es", "Speaker 1"),
            new CaptionUpdate(Guid.NewGuid(), TimeSpan.FromSeconds(6), "  ", true),
            new CaptionUpdate(echoed, TimeSpan.FromSeconds(7), "OK", true),
            new CaptionUpdate(stale, TimeSpan.FromSeconds(8), "Adiós", true, "es"),
        ], null,
        [
            new CaptionTranslation(translated, "Hola\namigos", "Hello friends", "en"),
            new CaptionTranslation(echoed, "OK", " OK ", "en"),
            new CaptionTranslation(stale, "Adió", "Goodby", "en"),
        ]);

        var markdown = MarkdownTranscript.Generate(result);

        Assert.StartsWith("# Meeting Transcription\n\n**Date:** January 2, 2026 at 10:00 +00:00\n\n" +
            "**Duration:** 1h 2m 5s\n\n**Total segments:** 3\n\n---\n\n", markdown);
        // The first caption's translation matches its source text, so the speaker goes into the
        // heading, the original is quoted line by line and the translation follows. The echoed "
        // OK " equals its caption once trimmed and leaves the caption plain. The translation whose
        // source "Adió" no longer matches "Adiós" is not written.
        Assert.Contains("**10:00:05 — Speaker 1**  \n> Hola\n> amigos\n\nHello friends\n\n", markdown);
        Assert.Contains("**10:00:07**  \nOK\n\n", markdown);
        Assert.Contains("**10:00:08**  \nAdiós\n\n---\n\n*Transcribed by Ixdano*\n", markdown);
    }

    /// <summary>
    /// The misheard term is matched across a space within a line, but the same words split by a
    /// newline are left unchanged.
    /// </summary>
    [Theory]
    [InlineData("Call Jean Pierre today.", "Call Jeanpierre today.")]
    [InlineData("Call Jean\nPierre today.", "Call Jean\nPierre today.")]
    public void VocabularyCorrectsAMisheardTermWithinOneLineOnly(string text, string expected) =>
        Assert.Equal(expected, VocabularyPostCorrector.Apply(text, ["Jeanpierre"]));
}
