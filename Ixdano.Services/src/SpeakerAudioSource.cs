/*
 * Wraps another audio source, forwarding start, stop and every chunk unchanged while keeping
 * copies of the chunks so TakeSamples can return the whole recording as one array. Retention is
 * capped by a sample count. When a chunk would pass the cap, everything kept so far is dropped and
 * nothing more is retained for the rest of the stream, while forwarding continues. TakeSamples
 * empties the buffer, so a later call returns only what arrived after it.
 */
using System.Runtime.CompilerServices;
using Ixdano.Core;

namespace Ixdano.Services;

/// <summary>Passes a capture stream through while retaining its samples for speaker analysis, up to a maximum duration.</summary>
public sealed class SpeakerAudioSource(IAudioSource source, TimeSpan? maximumDuration = null) : IAudioSource
{
    private readonly List<float[]> _buffers = [];
    /// <summary>
    /// At 16,000 samples per second, the default one hour gives a cap of 57,600,000 samples.
    /// </summary>
    private readonly long _maximumSamples = (long)((maximumDuration ?? TimeSpan.FromHours(1)).TotalSeconds * 16000d);
    private long _samples;
    public bool LimitExceeded { get; private set; }

    public Task StartAsync(CancellationToken cancellationToken = default)
        => source.StartAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken = default)
        => source.StopAsync(cancellationToken);

    public async IAsyncEnumerable<float[]> ReadAllAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var chunk in source.ReadAllAsync(cancellationToken))
        {
            // One hour at 16 kHz is roughly 230 MB. Keep passing audio through, but stop
            // retaining it so a long meeting cannot exhaust memory.
            if (!LimitExceeded)
            {
                // With the default cap, 57,599,000 samples kept and a 2,000-sample chunk arriving,
                // the total would be 57,601,000, so the buffer is discarded and the flag stays
                // set.
                if (_samples + chunk.Length > _maximumSamples)
                {
                    LimitExceeded = true;
                    _buffers.Clear();
                    _samples = 0;
                }
                else
                {
                    // The copy keeps retained audio unchanged if a consumer reuses or modifies the
                    // yielded array.
                    _buffers.Add((float[])chunk.Clone());
                    _samples += chunk.Length;
                }
            }
            yield return chunk;
        }
    }

    public float[] TakeSamples()
    {
        if (LimitExceeded) throw new InvalidOperationException("Speaker analysis supports recordings up to one hour. The full transcript is still available.");
        // checked raises OverflowException for counts above int.MaxValue instead of creating an
        // array with a wrapped length.
        var result = new float[checked((int)_samples)]; var offset = 0;
        foreach (var chunk in _buffers) { chunk.CopyTo(result, offset); offset += chunk.Length; }
        _buffers.Clear();
        _samples = 0;
        return result;
    }

    public async ValueTask DisposeAsync()
    {
        _buffers.Clear();
        _samples = 0;
        await source.DisposeAsync();
    }
}
