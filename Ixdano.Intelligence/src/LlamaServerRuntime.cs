/*
 * Runs llama.cpp's server program for one model on a free port of 127.0.0.1 and sends every
 * request through the server's own HTTP API. PrepareAsync starts the process once, staging the
 * app-local C++ runtime first on Windows, and waits until /health reports ready; a missing
 * program, an early exit or the startup timeout fails with a clear message. A request has its chat
 * template applied by the server (/apply-template with the template arguments), its prompt counted
 * (/tokenize), and is completed (/completion) within its output cap. DisposeAsync stops the
 * process.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;

namespace Ixdano.Intelligence;

public sealed class LlamaServerRuntime : ILocalTextRuntime, IAsyncDisposable
{
    /// <summary>Used when the options give no startup timeout; loading a model can take a while.</summary>
    private static readonly TimeSpan DefaultStartupTimeout = TimeSpan.FromMinutes(2);
    private readonly LlamaServerOptions options;
    /// <summary>Serialises starting and stopping, so concurrent callers share one server.</summary>
    private readonly SemaphoreSlim lifecycle = new(1, 1);
    private readonly HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private Process? process;
    private Uri? address;
    private bool staged;
    private string lastError = "";

    public LlamaServerRuntime(LlamaServerOptions options) => this.options = options;

    /// <summary>
    /// Starts the server unless it is already running; a server that has exited is started again.
    /// </summary>
    public async Task PrepareAsync(CancellationToken cancellationToken = default)
    {
        await lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (process is { HasExited: false })
            {
                return;
            }
            await StopAsync().ConfigureAwait(false);
            if (!File.Exists(options.ExecutablePath))
            {
                throw new FileNotFoundException("The local text runtime is missing. Prepare it again in Settings → Models.", options.ExecutablePath);
            }
            if (OperatingSystem.IsWindows() && !staged)
            {
                await BundledVCRuntime.StageAsync(AppContext.BaseDirectory, options.ExecutablePath, cancellationToken).ConfigureAwait(false);
                staged = true;
            }

            int port = FreePort();
            var start = new ProcessStartInfo(options.ExecutablePath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (string argument in new[]
            {
                "--model", options.ModelPath,
                "--ctx-size", options.ContextTokens.ToString(CultureInfo.InvariantCulture),
                "--threads", options.Threads.ToString(CultureInfo.InvariantCulture),
                "--host", "127.0.0.1",
                "--port", port.ToString(CultureInfo.InvariantCulture),
                "--jinja",
            })
            {
                start.ArgumentList.Add(argument);
            }

            var started = new Process { StartInfo = start };
            // The server logs to both streams; they are drained so it never blocks, and the last
            // error line explains an early exit.
            started.OutputDataReceived += (_, _) => { };
            started.ErrorDataReceived += (_, line) => { if (!string.IsNullOrWhiteSpace(line.Data)) lastError = line.Data; };
            started.Start();
            started.BeginOutputReadLine();
            started.BeginErrorReadLine();
            process = started;
            address = new Uri($"http://127.0.0.1:{port}/");

            using var startup = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            startup.CancelAfter(options.StartupTimeout ?? DefaultStartupTimeout);
            try
            {
                while (true)
                {
                    if (started.HasExited)
                    {
                        await started.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
                        throw new InvalidOperationException(
                            $"The local text runtime stopped while loading the model (exit code {started.ExitCode}). {lastError}".TrimEnd());
                    }
                    try
                    {
                        // The server answers 503 while the model loads and 200 once it is ready.
                        using var health = await http.GetAsync(new Uri(address, "health"), startup.Token).ConfigureAwait(false);
                        if (health.IsSuccessStatusCode)
                        {
                            return;
                        }
                    }
                    catch (HttpRequestException)
                    {
                        // Not listening yet.
                    }
                    await Task.Delay(100, startup.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                await StopAsync().ConfigureAwait(false);
                throw new TimeoutException("The local text runtime did not become ready in time.");
            }
            catch
            {
                await StopAsync().ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            lifecycle.Release();
        }
    }

    /// <summary>
    /// Refuses a prompt over the request's input limit before any generation.
    /// </summary>
    public async Task<string> GenerateAsync(LocalTextRequest request, CancellationToken cancellationToken = default)
    {
        string prompt = await PromptAsync(request, cancellationToken).ConfigureAwait(false);
        int tokens = await CountAsync(prompt, cancellationToken).ConfigureAwait(false);
        if (tokens > request.MaximumInputTokens)
        {
            throw new ModelContextException($"The request needs {tokens} prompt tokens, more than its limit of {request.MaximumInputTokens}.");
        }
        JsonElement completion = await PostAsync("completion", new { prompt, n_predict = request.MaximumOutputTokens }, cancellationToken).ConfigureAwait(false);
        return completion.GetProperty("content").GetString() ?? "";
    }

    public async Task<int> CountPromptTokensAsync(LocalTextRequest request, CancellationToken cancellationToken = default) =>
        await CountAsync(await PromptAsync(request, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);

    public async ValueTask DisposeAsync()
    {
        await lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopAsync().ConfigureAwait(false);
        }
        finally
        {
            lifecycle.Release();
        }
        http.Dispose();
    }

    /// <summary>The whole prompt as the model's chat template renders it.</summary>
    private async Task<string> PromptAsync(LocalTextRequest request, CancellationToken cancellationToken)
    {
        await PrepareAsync(cancellationToken).ConfigureAwait(false);
        JsonElement templated = await PostAsync("apply-template", new
        {
            messages = request.Messages.Select(message => new { role = message.Role, content = message.Content }),
            chat_template_kwargs = request.TemplateArguments ?? new Dictionary<string, object>(),
        }, cancellationToken).ConfigureAwait(false);
        return templated.GetProperty("prompt").GetString() ?? "";
    }

    /// <summary>Counts the tokens the completion evaluates, special tokens included.</summary>
    private async Task<int> CountAsync(string prompt, CancellationToken cancellationToken)
    {
        JsonElement tokens = await PostAsync("tokenize", new { content = prompt, add_special = true }, cancellationToken).ConfigureAwait(false);
        return tokens.GetProperty("tokens").GetArrayLength();
    }

    private async Task<JsonElement> PostAsync(string path, object body, CancellationToken cancellationToken)
    {
        using var response = await http.PostAsJsonAsync(new Uri(address!, path), body, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken).ConfigureAwait(false);
    }

    private async Task StopAsync()
    {
        var running = process;
        process = null;
        if (running is null)
        {
            return;
        }
        if (!running.HasExited)
        {
            running.Kill(entireProcessTree: true);
        }
        await running.WaitForExitAsync().ConfigureAwait(false);
        running.Dispose();
    }

    /// <summary>Asks the system for an unused loopback port.</summary>
    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
