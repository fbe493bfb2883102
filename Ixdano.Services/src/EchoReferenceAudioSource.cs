/*
 * Hands each frame to the shared buffer just before yielding it, and leaves start, stop and
 * disposal to the inner source, so the buffer only fills while ReadAllAsync is being enumerated.
 */
using System.Runtime.CompilerServices;
using Ixdano.Core;

namespace Ixdano.Services;

public sealed class EchoReferenceAudioSource : IAudioSource
{
    private readonly IAudioSource _inner;
    private readonly EchoReferenceBuffer _reference;

    public EchoReferenceAudioSource(IAudioSource inner, EchoReferenceBuffer reference)
    {
        _inner = inner;
        _reference = reference;
    }

    public Task StartAsync(CancellationToken cancellationToken = default)
        => _inner.StartAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken = default)
        => _inner.StopAsync(cancellationToken);

    public async IAsyncEnumerable<float[]> ReadAllAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var frame in _inner.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            // The same array object goes to the buffer and to the caller.
            _reference.Append(frame);
            yield return frame;
        }
    }

    public ValueTask DisposeAsync() => _inner.DisposeAsync();
}
