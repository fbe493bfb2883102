using Ixdano.Intelligence;

namespace Ixdano.Tests.Intelligence;

/// <summary>
/// A LlamaServerRuntime started on the llama-server stand-in (copied beside the tests by the
/// project reference) with a model file of its own; shared by one test class and stopped after it.
/// </summary>
public sealed class IntelligenceLlamaFixture : IAsyncLifetime
{
    public static string ExecutablePath { get; } =
        Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "llama-server.exe" : "llama-server");

    public string WorkDirectory { get; } = Path.Combine(Path.GetTempPath(), "ixdano-llama-" + Guid.NewGuid().ToString("N"));

    public string ModelPath => Path.Combine(WorkDirectory, "model.gguf");

    public LlamaServerRuntime Runtime { get; private set; } = null!;

    public LlamaServerOptions Options(string? executablePath = null, string? modelPath = null, int contextTokens = 8192) =>
        new(executablePath ?? ExecutablePath, modelPath ?? ModelPath, contextTokens, 2, TimeSpan.FromSeconds(30));

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(WorkDirectory);
        await File.WriteAllTextAsync(ModelPath, "stand-in weights");
        Runtime = new LlamaServerRuntime(Options());
        await Runtime.PrepareAsync();
    }

    public async Task DisposeAsync()
    {
        await Runtime.DisposeAsync();
        Directory.Delete(WorkDirectory, recursive: true);
    }
}
