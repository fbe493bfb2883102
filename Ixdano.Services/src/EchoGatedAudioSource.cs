/*
 * Yields the gate's output in place of each raw microphone frame, so the pace of microphone frames
 * decides how often the buffer that another source fills gets drained.
 */
using System.Runtime.CompilerServices;
using Ixdano.Core;

namespace Ixdano.Services;

public sealed class EchoGatedAudioSource : IAudioSource
{
    private readonly IAudioSource _microphone;
    private readonly EchoReferenceBuffer _reference;
    private readonly DualChannelEchoGate _gate;

    public EchoGatedAudioSource(
        IAudioSource microphone,
        EchoReferenceBuffer reference,
        DualChannelEchoGate? gate = null)
    {
        _microphone = microphone;
        _reference = reference;
        // Callers may pass a preconfigured gate; otherwise one is built from fixed constructor
        // values.
        _gate = gate ?? new DualChannelEchoGate(0.72f, 1.15f, 0.012f);
    }

    public Task StartAsync(CancellationToken cancellationToken = default)
        => _microphone.StartAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken = default)
        => _microphone.StopAsync(cancellationToken);

    public async IAsyncEnumerable<float[]> ReadAllAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var frame in _microphone.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            // Drain runs once per microphone frame, so the gate never sees any reference twice.
            var reference = _reference.Drain();
            yield return _gate.Filter(frame, reference);
        }
    }

    public ValueTask DisposeAsync() => _microphone.DisposeAsync();
}
