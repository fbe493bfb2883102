/*
 * Drives RecordingSession with an audio source the test feeds by hand and a recognizer that turns
 * each packet into one more word of a single turn, so that caption merging and timing can be
 * checked exactly. The fixed clock supplies the start instant and a UTC local zone, which makes
 * each saved clock time equal the start plus the caption offset. The tests cover a full start,
 * feed and stop run saved to Markdown, a second StartAsync, and a start that fails yet still
 * completes the session with its error.
 */
using System.Threading.Channels;
using Ixdano.Core;

namespace Ixdano.Tests.Core;

public sealed class RecordingSessionTests
{
    /// <summary>An audio source the test feeds by hand in place of the audio device.</summary>
    private sealed class FedAudio(Exception? startFailure = null) : IAudioSource
    {
        private readonly Channel<float[]> packets = Channel.CreateUnbounded<float[]>();

        public void Feed(float[] samples) => packets.Writer.TryWrite(samples);

        public Task StartAsync(CancellationToken cancellationToken = default) =>
            startFailure is null ? Task.CompletedTask : Task.FromException(startFailure);

        public IAsyncEnumerable<float[]> ReadAllAsync(CancellationToken cancellationToken = default) =>
            packets.Reader.ReadAllAsync(cancellationToken);

        public Task StopAsync(CancellationToken cancellationToken = default)
        {
            // Completing the writer ends the ReadAllAsync enumeration once the queued packets are
            // read, which is what lets the session finish after StopAsync.
            packets.Writer.TryComplete();
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>A speech engine stand-in: every packet is one word of one turn, final on Finish.</summary>
    private sealed class WordRecognizer : ISpeechRecognizer
    {
        private readonly Guid turn = Guid.NewGuid();
        private readonly List<string> words = [];
        private long samples;

        public IReadOnlyList<CaptionUpdate> AcceptSamples(float[] packet)
        {
            // The offset is taken before this packet is counted, so it marks where the packet
            // begins at 16 kHz: the 16000-sample first packet starts at 0 s and the second at 1 s.
            var offset = TimeSpan.FromSeconds(samples / 16000.0);
            samples += packet.Length;
            words.Add("word" + words.Count);
            // Every draft reuses one turn id and carries all words so far, so a later update
            // replaces the earlier one instead of adding a caption.
            return [new CaptionUpdate(turn, offset, string.Join(' ', words), false, "en")];
        }

        /// <summary>
        /// Finish opens a fresh turn marked final at the total samples seen: 16000 + 2,944,000
        /// samples gives 185 s.
        /// </summary>
        public IReadOnlyList<CaptionUpdate> Finish() =>
            [new CaptionUpdate(Guid.NewGuid(), TimeSpan.FromSeconds(samples / 16000.0), "closing words", true, "en")];

        public void Dispose() { }
    }

    [Fact]
    public async Task RecordingPublishesCaptionsAndSavesThemWithTheirTimes()
    {
        var audio = new FedAudio();
        var start = new DateTimeOffset(2026, 3, 5, 9, 58, 30, TimeSpan.Zero);
        await using var session = new RecordingSession(audio, new WordRecognizer(), new FixedClock(start));
        var published = new List<CaptionUpdate>();
        session.CaptionUpdated += published.Add;

        await session.StartAsync();
        audio.Feed(new float[16000]);
        audio.Feed(new float[16000 * 184]);
        var result = await session.StopAsync();

        Assert.Null(result.Error);
        Assert.Equal(["word0 word1", "closing words"], result.Captions.Select(c => c.Text));
        // Three events are published: the two drafts of the word turn and the closing caption. The
        // result holds only two captions because the drafts share a turn.
        Assert.Equal(3, published.Count);
        var directory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var path = await MarkdownTranscript.SaveAsync(result, directory);
            var markdown = await File.ReadAllTextAsync(path);
            Assert.Equal("transcript_2026-03-05_095830.md", Path.GetFileName(path));
            Assert.Contains("**Total segments:** 2", markdown);
            // The word turn keeps its first offset of 0 s, hence 09:58:30. The closing caption at
            // 185 s, which is 3 min 5 s, lands at 10:01:35.
            Assert.Contains("**09:58:30**  \nword0 word1\n\n", markdown);
            Assert.Contains("**10:01:35**  \nclosing words\n\n", markdown);
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public async Task SessionCannotStartTwice()
    {
        await using var session = new RecordingSession(new FedAudio(), new WordRecognizer());
        await session.StartAsync();
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.StartAsync());
    }

    [Fact]
    public async Task StartFailureStillCompletesWithTheError()
    {
        var failure = new IOException("device gone");
        await using var session = new RecordingSession(new FedAudio(failure), new WordRecognizer());

        Assert.Same(failure, await Assert.ThrowsAsync<IOException>(() => session.StartAsync()));
        // The failed start must still settle Completion with the same exception object, and the
        // ten-second wait turns a hang into a test failure.
        var result = await session.Completion.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Same(failure, result.Error);
        Assert.True(result.HasErrors);
    }

    private sealed class FixedClock(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
    }
}
