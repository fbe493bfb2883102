/*
 * One realtime transcription session: sends client JSON events and streams the server's JSON
 * events until the server closes the connection.
 */
namespace Ixdano.Cloud;

internal interface IRealtimeConnection : IDisposable
{
    Task SendAsync(string json, CancellationToken cancellationToken);
    IAsyncEnumerable<string> ReceiveAllAsync(CancellationToken cancellationToken);
}
