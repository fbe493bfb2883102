/*
 * Audio input with start, stop, a stream of float-array sample buffers, and asynchronous disposal.
 */
namespace Ixdano.Core;

public interface IAudioSource : IAsyncDisposable
{
    Task StartAsync(CancellationToken cancellationToken = default);
    IAsyncEnumerable<float[]> ReadAllAsync(CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
}
