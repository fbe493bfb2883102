/*
 * Captures what a Windows output endpoint plays, through WASAPI loopback in shared mode, as 16 kHz
 * mono packets. The capture itself is WasapiMicrophoneAudioSource's, run on a render endpoint: the
 * selected one, or the default output when no id is given.
 */
using NAudio.CoreAudioApi;

namespace Ixdano.Native;

public sealed class WasapiLoopbackAudioSource(string? deviceId = null) : Core.IAudioSource
{
    private readonly WasapiMicrophoneAudioSource capture = new(deviceId, DataFlow.Render);

    /// <summary>
    /// Active output endpoints, the default first, then by name.
    /// </summary>
    public static IReadOnlyList<AudioOutputDevice> GetOutputDevices() =>
        WasapiMicrophoneAudioSource.GetDevices(DataFlow.Render)
            .Select(device => new AudioOutputDevice(device.Id, device.Name, device.IsDefault))
            .ToArray();

    public Task StartAsync(CancellationToken cancellationToken = default) =>
        capture.StartAsync(cancellationToken);

    public IAsyncEnumerable<float[]> ReadAllAsync(CancellationToken cancellationToken = default) =>
        capture.ReadAllAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken = default) =>
        capture.StopAsync(cancellationToken);

    public ValueTask DisposeAsync() => capture.DisposeAsync();
}
