/*
 * WebSocket connection to OpenAI's realtime transcription endpoint, authorized with the API key
 * as a bearer token. The endpoint defaults to the service and can be pointed elsewhere.
 */
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;

namespace Ixdano.Cloud;

internal sealed class RealtimeConnection : IRealtimeConnection
{
    public static readonly Uri DefaultEndpoint = new("wss://api.openai.com/v1/realtime?intent=transcription");

    private readonly ClientWebSocket socket;

    private RealtimeConnection(ClientWebSocket socket) => this.socket = socket;

    /// <summary>
    /// The socket is created here and handed to the new instance only after the handshake succeeds;
    /// until then this method owns it.
    /// </summary>
    public static async Task<IRealtimeConnection> ConnectAsync(string apiKey, CancellationToken cancellationToken, Uri? endpoint = null)
    {
        var socket = new ClientWebSocket();
        try
        {
            // The header must be set before ConnectAsync, because it travels with the handshake
            // request.
            socket.Options.SetRequestHeader("Authorization", "Bearer " + apiKey);
            await socket.ConnectAsync(endpoint ?? DefaultEndpoint, cancellationToken).ConfigureAwait(false);
            return new RealtimeConnection(socket);
        }
        catch
        {
            // No instance owns the socket yet, so it is released here before the failure is
            // rethrown.
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Each JSON event goes out as one complete text message.
    /// </summary>
    public Task SendAsync(string json, CancellationToken cancellationToken) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, cancellationToken);

    public async IAsyncEnumerable<string> ReceiveAllAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // A message larger than the buffer arrives over several receives and is assembled in
        // message.
        var buffer = new byte[16384];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
            // A close frame from the server ends the stream.
            if (result.MessageType == WebSocketMessageType.Close) yield break;
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            // GetBuffer can be longer than the data, so Length bounds the decode; decoding the
            // whole message keeps multi-byte characters split across fragments intact.
            yield return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            // Clearing the stream lets the next message reuse it.
            message.SetLength(0);
        }
    }

    public void Dispose() => socket.Dispose();
}
