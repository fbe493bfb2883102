/*
 * Checks that SpeakerAudioSource forwards every chunk of the source it wraps while keeping samples
 * only up to its time limit. PlayAsync replays fixed chunks of 8,000 samples, each filled with its
 * index, through a source limited to one second. Two chunks fit within the limit, three exceed it.
 */
using System.Runtime.CompilerServices;
using Ixdano.Core;
using Ixdano.Services;

namespace Ixdano.Tests.Services;

public sealed class SpeakerAudioSourceTests
{
    /// <summary>An audio source that plays back fixed chunks in place of the audio device.</summary>
    private sealed class Chunks(params float[][] chunks) : IAudioSource
    {
        public Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;

        public async IAsyncEnumerable<float[]> ReadAllAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Task.Yield makes each chunk arrive asynchronously, as a real device would deliver
            // it.
            foreach (var chunk in chunks) { await Task.Yield(); yield return chunk; }
        }
    }

    private static async Task<(SpeakerAudioSource Source, int Passed)> PlayAsync(int count)
    {
        var source = new SpeakerAudioSource(new Chunks([.. Enumerable.Range(0, count).Select(i => Enumerable.Repeat((float)i, 8000).ToArray())]), TimeSpan.FromSeconds(1));
        var passed = 0;
        await foreach (var chunk in source.ReadAllAsync()) passed += chunk.Length;
        return (source, passed);
    }

    [Fact]
    public async Task KeepsSamplesUpToItsLimitThenRefuses()
    {
        var (within, _) = await PlayAsync(2);
        var samples = within.TakeSamples();
        // Sample 7999 is from chunk 0 and sample 8000 from chunk 1, so chunks are kept whole and
        // in order.
        Assert.Equal((16000, 0f, 1f), (samples.Length, samples[7999], samples[8000]));

        var (beyond, passed) = await PlayAsync(3);
        // All 24,000 samples still reach the reader, so exceeding the limit affects only the
        // stored copy.
        Assert.Equal(24000, passed);
        Assert.True(beyond.LimitExceeded);
        Assert.Equal("Speaker analysis supports recordings up to one hour. The full transcript is still available.",
            Assert.Throws<InvalidOperationException>(beyond.TakeSamples).Message);
    }
}
