/*
 * Captures audio from a Windows capture endpoint through WASAPI shared mode on a dedicated MTA
 * thread, or from a render endpoint in loopback mode for WasapiLoopbackAudioSource. Each packet
 * is converted by Pcm16kConverter, and gaps reported by AudioPacketTimeline are filled with
 * generated silence. The result is cut into fixed 3,200-sample arrays and queued
 * in a bounded channel. Call StartAsync once, read packets with ReadAllAsync, then call StopAsync
 * or DisposeAsync. The channel completes with the capture failure, if any, so readers see errors
 * from the capture thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;

namespace Ixdano.Native;

/// <summary>
/// IsDefault is true only for the endpoint whose ID matches the default communications endpoint, or
/// the default multimedia endpoint when that lookup fails.
/// </summary>
public sealed record AudioInputDevice(string Id, string Name, bool IsDefault);

/// <summary>
/// The state field moves 0 to 1 on start, 0 to 2 on a stop before start, and to 3 on dispose;
/// started and completed let the async methods wait on the capture thread.
/// </summary>
public sealed class WasapiMicrophoneAudioSource : Core.IAudioSource, IAsyncDisposable
{
    /// <summary>
    /// At 16,000 samples per second, 3,200 samples span 200 ms.
    /// </summary>
    private const int PacketSamples = 3_200;

    private readonly string? deviceId;
    /// <summary>
    /// Capture for a microphone; Render captures what an output endpoint plays, in loopback mode.
    /// </summary>
    private readonly DataFlow flow;
    /// <summary>
    /// Holds at most 600 packets. Writes use TryWrite, so a full queue throws in FlushPending and
    /// ends capture instead of blocking the capture thread.
    /// </summary>
    private readonly Channel<float[]> samples;
    private readonly ManualResetEventSlim stopRequested = new(false);
    private readonly TaskCompletionSource started = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource completed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Only the capture thread touches pending and pendingCount.
    /// </summary>
    private float[] pending = new float[PacketSamples];
    private int pendingCount;
    private int state;
    private Exception? failure;

    public WasapiMicrophoneAudioSource(string? deviceId = null)
        : this(deviceId, DataFlow.Capture)
    {
    }

    internal WasapiMicrophoneAudioSource(string? deviceId, DataFlow flow)
    {
        this.deviceId = deviceId;
        this.flow = flow;
        samples = Channel.CreateBounded<float[]>(new BoundedChannelOptions(600)
        {
            SingleReader = true,
            SingleWriter = true,
            FullMode = BoundedChannelFullMode.Wait,
            AllowSynchronousContinuations = false
        });
    }

    /// <summary>
    /// Each enumerated device is disposed right after its ID and name are read. The list is sorted
    /// with the default first, then by name, and is empty when no capture device is active.
    /// </summary>
    public static IReadOnlyList<AudioInputDevice> GetInputDevices() => GetDevices(DataFlow.Capture);

    internal static IReadOnlyList<AudioInputDevice> GetDevices(DataFlow flow)
    {
        using var enumerator = new MMDeviceEnumerator();
        string? defaultId = null;
        try
        {
            using var defaultDevice = enumerator.GetDefaultAudioEndpoint(flow, Role.Communications);
            defaultId = defaultDevice.ID;
        }
        catch (COMException)
        {
            try
            {
                using var defaultDevice = enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia);
                defaultId = defaultDevice.ID;
            }
            catch (COMException)
            {
                // No usable capture endpoint.
            }
        }

        var devices = new List<AudioInputDevice>();
        foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            using (device)
                devices.Add(new AudioInputDevice(device.ID, device.FriendlyName, device.ID == defaultId));
        }
        return devices.OrderByDescending(item => item.IsDefault).ThenBy(item => item.Name).ToArray();
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A second call throws, even after StopAsync or DisposeAsync.
        if (Interlocked.CompareExchange(ref state, 1, 0) != 0)
            throw new InvalidOperationException("A microphone source can be started only once.");

        var thread = new Thread(Capture)
        {
            IsBackground = true,
            Name = "Ixdano microphone audio"
        };
        try
        {
            thread.SetApartmentState(ApartmentState.MTA);
            thread.Start();
            // Completes when Capture starts the audio client and faults with Capture's exception,
            // so device errors surface here.
            await started.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Once the thread runs, setting stopRequested lets its own finally complete the
            // channel and completed. Only a thread that never started needs that done here.
            stopRequested.Set();
            if ((thread.ThreadState & ThreadState.Unstarted) != 0)
            {
                failure = exception;
                samples.Writer.TryComplete(exception);
                completed.TrySetResult();
            }
            throw;
        }
    }

    public IAsyncEnumerable<float[]> ReadAllAsync(CancellationToken cancellationToken = default)
    {
        return samples.Reader.ReadAllAsync(cancellationToken);
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // After DisposeAsync, stopping is a no-op and reports no failure.
        if (Volatile.Read(ref state) == 3)
            return;

        stopRequested.Set();
        // Moving from 0 to 2 means no thread exists, so the channel and both tasks are completed
        // here. Otherwise this waits for Capture's finally.
        if (Interlocked.CompareExchange(ref state, 2, 0) == 0)
        {
            samples.Writer.TryComplete();
            started.TrySetCanceled();
            completed.TrySetResult();
        }
        await completed.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        if (failure is not null)
            throw new IOException((flow == DataFlow.Render ? "System audio" : "Microphone") +
                " capture stopped unexpectedly. " + failure.Message, failure);
    }

    public async ValueTask DisposeAsync()
    {
        if (Volatile.Read(ref state) == 3)
            return;
        try
        {
            // Failures from StopAsync are swallowed, so disposing never throws for a capture that
            // already failed.
            await StopAsync().ConfigureAwait(false);
        }
        catch
        {
            // State cleanup must continue even when capture already failed.
        }
        Interlocked.Exchange(ref state, 3);
        stopRequested.Dispose();
    }

    private void Capture()
    {
        AudioClient? audioClient = null;
        Pcm16kConverter? converter = null;
        var running = false;

        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = string.IsNullOrWhiteSpace(deviceId)
                ? GetDefaultCaptureDevice(enumerator, flow)
                : enumerator.GetDevice(deviceId);
            if (device.DataFlow != flow || device.State != DeviceState.Active)
                throw new IOException(flow == DataFlow.Render
                    ? "The selected output is no longer available. Choose an active output device and try again."
                    : "The selected microphone is no longer available. Choose an active microphone or disable microphone capture.");

            audioClient = device.AudioClient;
            var format = audioClient.MixFormat;
            converter = new Pcm16kConverter(format);
            // The buffer duration is in 100-ns units: 200 × 10,000 = 2,000,000, which is 200 ms.
            // The mix format is used unchanged, so shared mode accepts it.
            audioClient.Initialize(
                AudioClientShareMode.Shared,
                flow == DataFlow.Render ? AudioClientStreamFlags.Loopback : AudioClientStreamFlags.None,
                200 * 10_000,
                0,
                format,
                Guid.Empty);

            var capture = audioClient.AudioCaptureClient;
            var timeline = new AudioPacketTimeline(format.SampleRate, Qpc100ns());
            audioClient.Start();
            running = true;
            started.TrySetResult();

            // Wait returns true once a stop is requested, so this polls the device every 20 ms
            // until then.
            while (!stopRequested.Wait(20))
            {
                if (!DrainPackets(capture, converter, timeline))
                    timeline.ObserveIdle();
                // Runs even after packets arrived, letting the timeline add silence for time that
                // passed with no data.
                WriteSilence(converter, timeline, timeline.IdleSilence(Qpc100ns()));
            }

            audioClient.Stop();
            running = false;
            // Packets captured before Stop are still converted, and any converter tail is emitted
            // before the channel closes.
            DrainPackets(capture, converter, timeline);
            Emit(converter.Finish());
        }
        catch (Exception exception)
        {
            failure = exception;
            started.TrySetException(exception);
        }
        finally
        {
            try
            {
                // The client is still running only when an exception left the loop early.
                if (running)
                    audioClient?.Stop();
                audioClient?.Dispose();
            }
            catch (Exception cleanup)
            {
                // ??= keeps the first error; a cleanup error is recorded only when capture itself
                // succeeded.
                failure ??= cleanup;
            }
            try
            {
                FlushPending();
            }
            catch (Exception cleanup)
            {
                failure ??= cleanup;
            }
            // A null failure completes the channel normally.
            samples.Writer.TryComplete(failure);
            completed.TrySetResult();
        }
    }

    private static MMDevice GetDefaultCaptureDevice(MMDeviceEnumerator enumerator, DataFlow flow)
    {
        try
        {
            return enumerator.GetDefaultAudioEndpoint(flow, Role.Communications);
        }
        catch (COMException)
        {
            // When no communications default exists, the multimedia default is tried, and its
            // failure propagates to Capture.
            return enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia);
        }
    }

    /// <summary>
    /// Returns false only when no packet was waiting, which tells the caller the device was idle.
    /// </summary>
    private bool DrainPackets(AudioCaptureClient capture, Pcm16kConverter converter, AudioPacketTimeline timeline)
    {
        var observed = false;
        while (capture.GetNextPacketSize() > 0)
        {
            observed = true;
            var address = capture.GetBuffer(
                out var frames,
                out var flags,
                out var devicePosition,
                out var qpcPosition);
            try
            {
                // Positions flagged with a timestamp error are not used for gap detection; the
                // packet's own data is still emitted.
                if (!flags.HasFlag(AudioClientBufferFlags.TimestampError))
                {
                    WriteSilence(
                        converter,
                        timeline,
                        timeline.SilenceBeforePacket(
                            qpcPosition,
                            devicePosition,
                            flags.HasFlag(AudioClientBufferFlags.DataDiscontinuity)));
                }

                float[] converted;
                if (flags.HasFlag(AudioClientBufferFlags.Silent))
                {
                    // Silent packets are replaced by generated silence and their buffer bytes are
                    // not read.
                    converted = converter.Silence(frames);
                }
                else
                {
                    // checked makes an oversized frame count throw rather than wrap into a short
                    // copy.
                    var raw = new byte[checked(frames * converter.BytesPerFrame)];
                    System.Runtime.InteropServices.Marshal.Copy(address, raw, 0, raw.Length);
                    converted = converter.Convert(raw);
                }
                timeline.Advance(frames);
                Emit(converted);
            }
            finally
            {
                // Always releases what GetBuffer handed out, even when conversion or Emit throws.
                capture.ReleaseBuffer(frames);
            }
        }
        return observed;
    }

    private void WriteSilence(Pcm16kConverter converter, AudioPacketTimeline timeline, long frames)
    {
        while (frames > 0)
        {
            // Silence is emitted in chunks of a fifth of a second of input frames. For example,
            // 20,000 frames at 48,000 Hz go out as 9,600, 9,600 and 800.
            var next = (int)Math.Min(frames, converter.InputSampleRate / 5);
            Emit(converter.Silence(next));
            timeline.Advance(next);
            frames -= next;
        }
    }

    private void Emit(ReadOnlySpan<float> buffer)
    {
        while (!buffer.IsEmpty)
        {
            // Example: with 3,000 samples pending and 500 arriving, 200 complete a packet that is
            // flushed, and 300 start the next.
            var copied = Math.Min(buffer.Length, PacketSamples - pendingCount);
            buffer[..copied].CopyTo(pending.AsSpan(pendingCount));
            pendingCount += copied;
            buffer = buffer[copied..];
            if (pendingCount == PacketSamples)
                FlushPending();
        }
    }

    private void FlushPending()
    {
        if (pendingCount == 0)
            return;
        // A full buffer is handed over as is and replaced below, so readers own every array they
        // receive; a partial one is copied to its exact length.
        var packet = pendingCount == pending.Length ? pending : pending[..pendingCount];
        if (!samples.Writer.TryWrite(packet))
            throw new IOException(flow == DataFlow.Render
                ? "Local transcription fell too far behind the system audio."
                : "Local microphone transcription fell too far behind.");
        pending = new float[PacketSamples];
        pendingCount = 0;
    }

    private static long Qpc100ns()
    {
        const double ticksTo100Ns = 10_000_000d;
        // Scales Stopwatch ticks to 100-ns units, the scale the timeline compares with packet QPC
        // positions.
        return (long)(System.Diagnostics.Stopwatch.GetTimestamp() * (ticksTo100Ns / System.Diagnostics.Stopwatch.Frequency));
    }
}
