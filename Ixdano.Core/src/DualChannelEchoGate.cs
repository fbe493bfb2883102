/*
 * Silences microphone frames that match the computer's playback. Each Filter call appends the
 * system chunk to a rolling history, then walks the microphone chunk in 20 ms frames and searches
 * nearby history for the best-matching system frame. The frame is zeroed only when that match is
 * strongly correlated and loud enough. Both chunks are treated as ending at the same instant, so
 * calls must pass paired audio, and Reset clears the history between streams.
 */
namespace Ixdano.Core;

/// <summary>
/// Removes microphone samples that are acoustically dominated by the paired
/// system-audio stream.
/// </summary>
public sealed class DualChannelEchoGate
{
    public const int SampleRate = 16000;
    private const int FrameSize = 320; // 20 ms
    private const int MaxLagSamples = 960; // 60 ms bounded acoustic/capture skew
    private const int HistoryCapacity = SampleRate * 2;

    private readonly float[] _systemHistory = new float[HistoryCapacity];
    private int _historyLength;
    private readonly float _correlationThreshold;
    private readonly float _dominanceRatio;
    private readonly float _minimumSystemRms;

    public DualChannelEchoGate(
        float correlationThreshold = 0.72f,
        float dominanceRatio = 1.15f,
        float minimumSystemRms = 0.012f)
    {
        _correlationThreshold = correlationThreshold;
        _dominanceRatio = dominanceRatio;
        _minimumSystemRms = minimumSystemRms;
    }

    public void Reset()
    {
        Array.Clear(_systemHistory);
        _historyLength = 0;
    }

    public float[] Filter(ReadOnlySpan<float> micSamples, ReadOnlySpan<float> systemSamples)
    {
        AppendSystemHistory(systemSamples);
        // History is updated even with no microphone input, so later calls still see the system
        // audio that came before them.
        if (micSamples.IsEmpty) return [];

        // Keep the primary microphone as the transcription source even when a
        // frame is uncertain. Aggressively removing user speech is worse than
        // briefly submitting a quiet echo collision.
        float[] filtered = micSamples.ToArray();
        if (_historyLength < FrameSize) return filtered;

        // Trailing samples that do not fill a whole frame are returned unchanged.
        var frames = filtered.Length / FrameSize;
        for (var frameIndex = 0; frameIndex < frames; frameIndex++)
        {
            var start = frameIndex * FrameSize;
            var microphone = filtered.AsSpan(start, FrameSize);
            var micRms = Rms(microphone);
            if (micRms < 0.002f) continue;

            // Earlier system samples may arrive after the corresponding
            // microphone echo. Search a short bounded lag window instead of
            // comparing only equal-length chunks.
            var historyEnd = _historyLength - (filtered.Length - (start + FrameSize));
            if (historyEnd < FrameSize) continue;
            var bestCorrelation = 0f;
            var bestSystemRms = 0f;
            // Steps of 4 give 481 positions per frame. Positive lags read earlier system audio;
            // negative lags read later audio, which lies outside the history for the last frame.
            for (var lag = -MaxLagSamples; lag <= MaxLagSamples; lag += 4)
            {
                var historyStart = historyEnd - FrameSize - lag;
                if (historyStart < 0 || historyStart + FrameSize > _historyLength) continue;
                var system = _systemHistory.AsSpan(historyStart, FrameSize);
                var systemRms = Rms(system);
                if (systemRms < _minimumSystemRms) continue;
                var correlation = NormalizedCorrelation(microphone, system);
                if (correlation <= bestCorrelation) continue;
                bestCorrelation = correlation;
                bestSystemRms = systemRms;
            }

            if (bestCorrelation < _correlationThreshold) continue;
            // With the default ratio of 1.15, a frame with mic RMS 0.2 is cleared only if its
            // matched system RMS is at least about 0.174.
            if (bestSystemRms * _dominanceRatio < micRms) continue;
            Array.Clear(filtered, start, FrameSize);
        }

        return filtered;
    }

    private void AppendSystemHistory(ReadOnlySpan<float> samples)
    {
        if (samples.IsEmpty) return;
        // A chunk at least as long as the history replaces it outright with its newest samples.
        if (samples.Length >= HistoryCapacity)
        {
            samples[^HistoryCapacity..].CopyTo(_systemHistory);
            _historyLength = HistoryCapacity;
            return;
        }

        // Drops just enough of the oldest samples to fit. Example: 31900 held plus 320 new gives
        // removed 220, leaving 31680 before the append brings it back to 32000.
        var removed = (_historyLength + samples.Length) - HistoryCapacity;
        if (removed > 0)
        {
            Array.Copy(_systemHistory, removed, _systemHistory, 0, _historyLength - removed);
            _historyLength -= removed;
        }

        samples.CopyTo(_systemHistory.AsSpan(_historyLength));
        _historyLength += samples.Length;
    }

    private static float Rms(ReadOnlySpan<float> frame)
    {
        double energy = 0;
        for (var index = 0; index < frame.Length; index++)
        {
            energy += frame[index] * frame[index];
        }
        return (float)Math.Sqrt(energy / frame.Length);
    }

    private static float NormalizedCorrelation(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        double dot = 0;
        double normA = 0;
        double normB = 0;
        for (var index = 0; index < a.Length; index++)
        {
            dot += a[index] * b[index];
            normA += a[index] * a[index];
            normB += b[index] * b[index];
        }
        var denominator = Math.Sqrt(normA * normB);
        // The absolute value makes a phase-inverted copy count as a match; near-silent input
        // returns 0.
        return !(denominator > 1e-9) ? 0f : (float)Math.Abs(dot / denominator);
    }
}
