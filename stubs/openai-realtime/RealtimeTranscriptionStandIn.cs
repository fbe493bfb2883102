/*
 * STAND-IN, not the real service: a plain replacement for OpenAI's realtime transcription
 * WebSocket service, serving 127.0.0.1 only, for tests. It checks the bearer key (a wrong key gets
 * the service's error event), answers session.update with session.updated echoing the session it
 * was sent, and answers each input_audio_buffer.commit with the committed event, then
 * transcription delta and completed events whose text is the length of the audio received for
 * that turn (24 kHz 16-bit PCM) in milliseconds. It stops when disposed or after two minutes.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Ixdano.Stubs.OpenAiRealtime;

public sealed class RealtimeTranscriptionStandIn : IAsyncDisposable
{
    private readonly HttpListener listener = new();
    private readonly CancellationTokenSource stopping = new(TimeSpan.FromMinutes(2));
    private readonly List<Task> sessions = [];
    private readonly string apiKey;
    private readonly int? closeAfterCommits;
    private readonly string? servedModel;
    private readonly Task serving;

    /// <param name="closeAfterCommits">Closes the connection after answering this many commits.</param>
    /// <param name="servedModel">Reports this transcription model in session.updated instead of the requested one.</param>
    public RealtimeTranscriptionStandIn(string apiKey, int? closeAfterCommits = null, string? servedModel = null)
    {
        this.apiKey = apiKey;
        this.closeAfterCommits = closeAfterCommits;
        this.servedModel = servedModel;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Endpoint = new Uri($"ws://127.0.0.1:{port}/v1/realtime?intent=transcription");
        stopping.Token.Register(listener.Stop);
        serving = ServeAsync();
    }

    public Uri Endpoint { get; }

    private async Task ServeAsync()
    {
        while (!stopping.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) when (stopping.IsCancellationRequested) { return; }
            lock (sessions) sessions.Add(Task.Run(() => HandleAsync(context)));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        if (!context.Request.IsWebSocketRequest) { context.Response.StatusCode = 400; context.Response.Close(); return; }
        using var socket = (await context.AcceptWebSocketAsync(null).ConfigureAwait(false)).WebSocket;
        var token = stopping.Token;
        try
        {
            if (context.Request.Headers["Authorization"] != "Bearer " + apiKey)
            {
                await SendAsync(socket, new JsonObject
                {
                    ["type"] = "error",
                    ["error"] = new JsonObject { ["type"] = "invalid_request_error", ["code"] = "invalid_api_key", ["message"] = "Incorrect API key provided." }
                }, token).ConfigureAwait(false);
                // The connection stays open, ignoring further events, until the client leaves.
                while (await ReceiveAsync(socket, token).ConfigureAwait(false) is not null) { }
                return;
            }

            await SendAsync(socket, new JsonObject { ["type"] = "session.created", ["session"] = new JsonObject { ["type"] = "transcription" } }, token).ConfigureAwait(false);
            long bufferedBytes = 0;
            var commits = 0;
            string? previousItem = null;
            while (await ReceiveAsync(socket, token).ConfigureAwait(false) is { } message)
            {
                var clientEvent = JsonNode.Parse(message)!;
                switch ((string?)clientEvent["type"])
                {
                    case "session.update":
                        var session = clientEvent["session"]!.DeepClone();
                        if (servedModel is not null) session["audio"]!["input"]!["transcription"]!["model"] = servedModel;
                        await SendAsync(socket, new JsonObject { ["type"] = "session.updated", ["session"] = session }, token).ConfigureAwait(false);
                        break;
                    case "input_audio_buffer.append":
                        bufferedBytes += Convert.FromBase64String((string)clientEvent["audio"]!).Length;
                        break;
                    case "input_audio_buffer.commit":
                        var item = "item_" + Guid.NewGuid().ToString("N");
                        await SendAsync(socket, new JsonObject { ["type"] = "input_audio_buffer.committed", ["item_id"] = item, ["previous_item_id"] = previousItem }, token).ConfigureAwait(false);
                        previousItem = item;
                        // 16-bit mono at 24 kHz: two bytes a sample, 48 bytes a millisecond.
                        var words = $"{bufferedBytes / 48} milliseconds of audio".Split(' ');
                        bufferedBytes = 0;
                        for (var index = 0; index < words.Length; index++)
                            await SendAsync(socket, new JsonObject { ["type"] = "conversation.item.input_audio_transcription.delta", ["item_id"] = item, ["content_index"] = 0, ["delta"] = (index == 0 ? "" : " ") + words[index] }, token).ConfigureAwait(false);
                        await SendAsync(socket, new JsonObject { ["type"] = "conversation.item.input_audio_transcription.completed", ["item_id"] = item, ["content_index"] = 0, ["transcript"] = string.Join(' ', words) }, token).ConfigureAwait(false);
                        if (++commits == closeAfterCommits)
                        {
                            // Closes its side, then reads on until the client leaves, so audio the
                            // client is still sending does not reset the connection.
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closing", token).ConfigureAwait(false);
                            while (await ReceiveAsync(socket, token).ConfigureAwait(false) is not null) { }
                            return;
                        }
                        break;
                }
            }
            if (socket.State == WebSocketState.CloseReceived)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", token).ConfigureAwait(false);
        }
        catch (Exception) when (token.IsCancellationRequested || socket.State != WebSocketState.Open)
        {
            // The client went away or the stand-in is stopping.
        }
    }

    private static Task SendAsync(WebSocket socket, JsonObject serverEvent, CancellationToken token) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(serverEvent.ToJsonString()), WebSocketMessageType.Text, true, token);

    /// <summary>Returns the next text message, or null when the client closes.</summary>
    private static async Task<string?> ReceiveAsync(WebSocket socket, CancellationToken token)
    {
        var buffer = new byte[65536];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, token).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
        }
    }

    public async ValueTask DisposeAsync()
    {
        stopping.Cancel();
        await serving.ConfigureAwait(false);
        Task[] running;
        lock (sessions) running = [.. sessions];
        await Task.WhenAll(running).ConfigureAwait(false);
        listener.Close();
        stopping.Dispose();
    }
}
