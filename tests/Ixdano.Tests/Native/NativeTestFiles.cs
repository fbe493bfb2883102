using System.Runtime.CompilerServices;
using System.Text;
using Ixdano.Core;

namespace Ixdano.Tests.Native;

/// <summary>A temporary folder for the sherpa-onnx stand-in's model files, deleted on dispose.</summary>
internal sealed class NativeTestFolder : IDisposable
{
    public string Path { get; } =
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ixdano-native-" + Guid.NewGuid().ToString("N"));

    public NativeTestFolder() => Directory.CreateDirectory(Path);

    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>The four files the recognizer requires; the encoder carries 560 ms metadata.</summary>
    public string WriteModel()
    {
        System.IO.File.WriteAllBytes(File("encoder.int8.onnx"), Encoder(("chunk_size_ms", "560"), ("window_size", "56")));
        foreach (var name in new[] { "decoder.int8.onnx", "joiner.int8.onnx", "tokens.txt" })
            System.IO.File.WriteAllText(File(name), "stand-in");
        return Path;
    }

    /// <summary>An ONNX ModelProto: ir_version (field 1), a graph (field 7), then metadata_props (field 14).</summary>
    public static byte[] Encoder(params (string Key, string Value)[] metadata)
    {
        var bytes = new List<byte> { 0x08, 0x08, 0x3A, 0x03, 1, 2, 3 };
        foreach (var (key, value) in metadata)
        {
            byte[] k = Encoding.UTF8.GetBytes(key), v = Encoding.UTF8.GetBytes(value);
            bytes.AddRange([0x72, (byte)(k.Length + v.Length + 4), 0x0A, (byte)k.Length, .. k, 0x12, (byte)v.Length, .. v]);
        }
        return [.. bytes];
    }

    /// <summary>Two voices, 220 Hz then 660 Hz, each 1 s, at 0.4 s and 3.4 s of 6.4 s of 16 kHz audio.</summary>
    public static float[] TwoVoices() =>
        [.. Tone(0, 0.4), .. Tone(220, 1), .. Tone(0, 2), .. Tone(660, 1), .. Tone(0, 2)];

    private static IEnumerable<float> Tone(double hertz, double seconds) =>
        Enumerable.Range(0, (int)(seconds * 16000)).Select(i => (float)(0.3 * Math.Sin(2 * Math.PI * hertz * i / 16000)));

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>Plays prepared 16 kHz audio in 200 ms packets in place of the loopback device.</summary>
internal sealed class NativeTestAudioSource(float[] audio) : IAudioSource
{
    public Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public async IAsyncEnumerable<float[]> ReadAllAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        foreach (var packet in audio.Chunk(3200))
        {
            await Task.Yield();
            yield return packet;
        }
    }

    public Task StopAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
