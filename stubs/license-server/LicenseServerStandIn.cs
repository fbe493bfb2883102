/*
 * STAND-IN: not the real Windows licence service. A small HTTP server on 127.0.0.1 for tests that
 * refuses every licensing operation. It issues no receipt, holds no key and grants nothing: each
 * request is answered with an error the licensing transport turns into a LicenseServiceException.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Ixdano.Stubs.LicenseServer;

public sealed class LicenseServerStandIn : IDisposable
{
    private static readonly string[] Operations = ["trial/start", "license/activate", "license/refresh", "license/deactivate"];
    private readonly HttpListener listener = new();
    private readonly string apiPrefix;

    /// <summary>Starts listening on a free 127.0.0.1 port under apiPrefix (for example "/api/").</summary>
    public LicenseServerStandIn(string apiPrefix = "/api/")
    {
        this.apiPrefix = apiPrefix;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Origin = new Uri($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add(Origin.ToString());
        listener.Start();
        _ = ServeAsync();
    }

    public Uri Origin { get; }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) { return; }
            try { await AnswerAsync(context).ConfigureAwait(false); }
            catch (Exception) { context.Response.Abort(); }
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var path = context.Request.Url?.AbsolutePath ?? "";
        var operation = path.StartsWith(apiPrefix, StringComparison.Ordinal) ? path[apiPrefix.Length..] : path;
        (int Status, string Code, string Message, bool Denial) answer;
        if (context.Request.HttpMethod != "POST" || !Operations.Contains(operation))
            answer = (404, "unknown_operation", $"The licence server does not offer {context.Request.HttpMethod} {path}.", false);
        else
        {
            string? installation = null;
            try
            {
                using var body = await JsonDocument.ParseAsync(context.Request.InputStream).ConfigureAwait(false);
                if (body.RootElement.ValueKind == JsonValueKind.Object && body.RootElement.TryGetProperty("installationID", out var id) && id.ValueKind == JsonValueKind.String)
                    installation = id.GetString();
            }
            catch (JsonException) { }
            answer = installation is null
                ? (400, "bad_request", $"The {operation} request names no installation.", false)
                : (403, operation.Replace('/', '_') + "_refused", $"The licence server refused {operation} for installation {installation}.", true);
        }
        var data = JsonSerializer.SerializeToUtf8Bytes(new { code = answer.Code, message = answer.Message, authoritativeDenial = answer.Denial });
        context.Response.StatusCode = answer.Status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = data.Length;
        await context.Response.OutputStream.WriteAsync(data).ConfigureAwait(false);
        context.Response.Close();
    }

    public void Dispose() => listener.Close();
}
