/*
 * Keeps only the newest samples up to the capacity under a lock, so one thread can append playback
 * audio while another drains it.
 */
namespace Ixdano.Services;

public sealed class EchoReferenceBuffer
{
    private readonly object _gate = new();
    private readonly List<float> _samples = [];
    private int _capacity;

    public EchoReferenceBuffer(int capacity = 32_000)
    {
        _capacity = capacity;
    }

    public void Append(ReadOnlySpan<float> samples)
    {
        if (samples.IsEmpty)
        {
            return;
        }

        lock (_gate)
        {
            // An input at least as long as the capacity replaces everything with its own last
            // _capacity samples.
            if (samples.Length >= _capacity)
            {
                _samples.Clear();
                var retained = samples[^_capacity..];
                foreach (var sample in retained)
                {
                    _samples.Add(sample);
                }

                return;
            }

            // Example: capacity 32000 holding 31000, appending 2000 gives overflow 1000, so the
            // 1000 oldest are dropped first.
            var overflow = _samples.Count + samples.Length - _capacity;
            if (overflow > 0)
            {
                _samples.RemoveRange(0, overflow);
            }

            foreach (var sample in samples)
            {
                _samples.Add(sample);
            }
        }
    }

    public float[] Drain()
    {
        lock (_gate)
        {
            if (_samples.Count == 0)
            {
                return [];
            }

            var drained = _samples.ToArray();
            _samples.Clear();
            return drained;
        }
    }
}
