/*
 * OpenAI realtime transcription: the recognizer over RealtimeConnection against the stand-in
 * server on 127.0.0.1, inside a RecordingSession, plus its connect faults and session request.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Ixdano.Cloud;
using Ixdano.Core;
using Ixdano.Stubs.OpenAiRealtime;

namespace Ixdano.Tests.Cloud;

public sealed class OpenAiRealtimeRecognizerTests
{
    private const string Key = "sk-test-cloud";

    [Fact]
    public async Task RecordsTwoSpokenTurnsIntoFinalCaptionsAndSavedTranscript()
    {
        await using var server = new RealtimeTranscriptionStandIn(Key);
        var recognizer = await OpenAiRealtimeRecognizer.ConnectAsync(Key, "en-US", default, server.Endpoint);
        await using var session = new RecordingSession(new CloudTestAudioSource(), recognizer);
        await session.StartAsync();
        // The 20-second bound makes a recognizer that never finishes fail the test instead of
        // hanging it.
        var result = await session.Completion.WaitAsync(TimeSpan.FromSeconds(20));

        Assert.Null(result.Error);
        // Turn one is 0.5 s of voice plus 0.6 s of closing silence; turn two starts 0.2 s of
        // preroll before its 0.8 s of voice.
        Assert.Equal(
            [("1100 milliseconds of audio", TimeSpan.Zero), ("1600 milliseconds of audio", TimeSpan.FromSeconds(1.3))],
            result.Captions.Select(c => (c.Text, c.Offset)));
        // "en-US" is expected to come back as the primary tag "en" on each caption.
        Assert.All(result.Captions, c => Assert.True(c.IsFinal && c.Language == "en"));
        var directory = Directory.CreateTempSubdirectory("cloud-transcript-");
        try
        {
            // The range check passes only if both transcripts are present and the first turn comes
            // before the second in the saved markdown.
            var markdown = await File.ReadAllTextAsync(await MarkdownTranscript.SaveAsync(result, directory.FullName));
            Assert.InRange(markdown.IndexOf("1100 milliseconds of audio"), 0, markdown.IndexOf("1600 milliseconds of audio"));
        }
        finally { directory.Delete(true); }
    }

    [Theory]
    [InlineData("sk-wrong", null, "OpenAI rejected the transcription request.")]
    [InlineData(Key, "other-transcribe", "OpenAI did not confirm the requested transcription model")]
    public async Task ConnectFailsWhenTheServiceRefusesKeyOrModel(string key, string? servedModel, string message)
    {
        await using var server = new RealtimeTranscriptionStandIn(Key, servedModel: servedModel);
        var error = await Assert.ThrowsAnyAsync<Exception>(() => OpenAiRealtimeRecognizer.ConnectAsync(key, "auto", default, server.Endpoint));
        Assert.StartsWith(message, error.Message);
    }

    [Fact]
    public async Task ServerClosingEarlySetsFailureAndKeepsReceivedCaptions()
    {
        await using var server = new RealtimeTranscriptionStandIn(Key, closeAfterCommits: 1);
        var recognizer = await OpenAiRealtimeRecognizer.ConnectAsync(Key, "auto", default, server.Endpoint);
        await using var session = new RecordingSession(new CloudTestAudioSource(), recognizer);
        await session.StartAsync();
        var result = await session.Completion.WaitAsync(TimeSpan.FromSeconds(20));

        Assert.NotNull(recognizer.Failure);
        Assert.NotNull(result.Error);
        var caption = Assert.Single(result.Captions);
        Assert.Equal(("1100 milliseconds of audio", true, "unknown"), (caption.Text, caption.IsFinal, caption.Language));
    }

    /// <summary>
    /// Input is trimmed and lowercased and the region is dropped, except that zh-TW is kept whole
    /// as zh-tw. Three-letter tags pass, while a full word or a digit is refused with
    /// ArgumentException.
    /// </summary>
    [Theory]
    [InlineData(" Auto ", "auto")]
    [InlineData("en-US", "en")]
    [InlineData("zh-TW", "zh-tw")]
    [InlineData("fil", "fil")]
    [InlineData("english", null)]
    [InlineData("e1", null)]
    public void NormalizeLanguageKeepsPrimaryTagOrRefuses(string language, string? expected)
    {
        if (expected is null) Assert.Throws<ArgumentException>(() => OpenAiRealtimeRecognizer.NormalizeLanguage(language));
        else Assert.Equal(expected, OpenAiRealtimeRecognizer.NormalizeLanguage(language));
    }

    [Theory]
    [InlineData("de-DE", "de")]
    [InlineData("auto", null)]
    public void SessionUpdateAsksForClientTurnsAndFixedLanguageOnly(string language, string? expected)
    {
        using var document = JsonDocument.Parse(OpenAiRealtimeRecognizer.BuildSessionUpdate(language));
        var input = document.RootElement.GetProperty("session").GetProperty("audio").GetProperty("input");
        var transcription = input.GetProperty("transcription");
        Assert.Equal(OpenAiRealtimeRecognizer.Model, transcription.GetProperty("model").GetString());
        Assert.Equal(24000, input.GetProperty("format").GetProperty("rate").GetInt32());
        Assert.Equal(JsonValueKind.Null, input.GetProperty("turn_detection").ValueKind);
        Assert.Equal(expected, transcription.TryGetProperty("languages", out var languages) ? languages[0].GetString() : null);
    }

    /// <summary>
    /// Begin takes a position in 16 kHz samples, so 8000 gives 0.5 s and 32000 gives 2 s. Committed
    /// events pair with commits in order, so "a" goes to first and "b" to second. The repeated "a"
    /// and the delta for unknown "x" are dropped.
    /// </summary>
    [Fact]
    public void TrackerPairsCommitsInOrderAndIgnoresUnknownOrRepeatedItems()
    {
        var tracker = new RealtimeTranscriptTracker("fr");
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        tracker.Begin(first, 8000);
        tracker.Commit(first);
        tracker.Begin(second, 32000);
        tracker.Commit(second);
        foreach (var message in new[]
        {
            """{"type":"input_audio_buffer.committed","item_id":"a"}""",
            """{"type":"input_audio_buffer.committed","item_id":"a"}""",
            """{"type":"input_audio_buffer.committed","item_id":"b"}""",
            """{"type":"conversation.item.input_audio_transcription.delta","item_id":"x","delta":"lost"}""",
            """{"type":"conversation.item.input_audio_transcription.delta","item_id":"b","delta":"deux"}""",
            """{"type":"conversation.item.input_audio_transcription.failed","item_id":"b","error":{}}""",
            """{"type":"conversation.item.input_audio_transcription.delta","item_id":"a","delta":"un"}""",
        }) tracker.Receive(message);
        // "a" is committed but not yet completed, so work is still pending. The failed event has
        // already settled "b".
        Assert.True(tracker.HasPending);
        tracker.Receive("""{"type":"conversation.item.input_audio_transcription.completed","item_id":"a","transcript":"un."}""");
        tracker.Receive("""{"type":"conversation.item.input_audio_transcription.completed","item_id":"b","transcript":"late"}""");

        // "b" failed, so its late completed event adds nothing. Its earlier "deux" delta remains
        // only as a partial caption.
        Assert.False(tracker.HasPending);
        Assert.Equal(
            [new(second, TimeSpan.FromSeconds(2), "deux", false, "fr"), new(first, TimeSpan.FromSeconds(0.5), "un", false, "fr"), new CaptionUpdate(first, TimeSpan.FromSeconds(0.5), "un.", true, "fr")],
            tracker.DrainUpdates());
        // DrainUpdates hands over each update once, so a second call finds nothing.
        Assert.Empty(tracker.DrainUpdates());
    }
}

/// <summary>16 kHz audio: 0.5 s voice, 1 s silence, 0.8 s voice, 1 s silence, in 0.1 s buffers.</summary>
internal sealed class CloudTestAudioSource : IAudioSource
{
    public Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task StopAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    public async IAsyncEnumerable<float[]> ReadAllAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The voice is a quiet sine, amplitude 0.1, advancing 0.2 rad per sample.
        float[] Voice(int count) => [.. Enumerable.Range(0, count).Select(i => 0.1f * MathF.Sin(i * 0.2f))];
        float[] samples = [.. Voice(8000), .. new float[16000], .. Voice(12800), .. new float[16000]];
        // 1600 samples make 0.1 s at 16 kHz, so the 52800 samples arrive as 33 buffers.
        foreach (var chunk in samples.Chunk(1600))
        {
            // The yield makes every buffer arrive asynchronously rather than all at once.
            await Task.Yield();
            yield return chunk;
        }
    }
}
