/*
 * Turns raw capture packets (16, 24 or 32-bit integer PCM, or 32-bit float) into mono float
 * samples at 16 kHz, averaging the channels of each frame and resampling with NAudio's
 * WdlResampler when the device rate differs. Convert and Silence both go through Resample, which
 * keeps running input and output frame totals so each call returns only the samples owed so far.
 * Finish drains the resampler once, after which Convert and Silence throw. TrailingAudioSilence
 * separately watches samples in fixed blocks to tell when recent audio has stayed below a loudness
 * floor long enough.
 */
using System.Buffers.Binary;
using NAudio.Dsp;
using NAudio.Wave;

namespace Ixdano.Native;

public sealed record AudioOutputDevice(string Id, string Name, bool IsDefault);

/// <summary>Converts captured device PCM packets into 16 kHz mono float samples.</summary>
public sealed class Pcm16kConverter
{
    /// <summary>
    /// OfflineSpeakerDiarizer also checks its models against this rate and rejects any other.
    /// </summary>
    public const int OutputSampleRate = 16000;
    private readonly WaveFormat format;
    private readonly WdlResampler? resampler;
    /// <summary>
    /// Running totals across every call; Resample and Finish size their output as inputFrames ×
    /// 16000 / input rate minus outputFrames, so rounding never accumulates.
    /// </summary>
    private long inputFrames;
    private long outputFrames;
    /// <summary>
    /// Set by Finish; afterwards Convert and Silence throw ObjectDisposedException and Finish
    /// returns an empty array.
    /// </summary>
    private bool finished;

    public Pcm16kConverter(WaveFormat inputFormat)
    {
        // Extensible formats are reduced to their standard equivalent so the checks below see Pcm
        // or IeeeFloat rather than the extensible tag.
        format = inputFormat is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : inputFormat;
        if (format.SampleRate is < 8000 or > 384000 || format.Channels is < 1 or > 32)
            throw new NotSupportedException($"Unsupported output device format: {format}.");

        bool supported = (format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32) ||
            (format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample is 16 or 24 or 32);
        if (!supported)
            throw new NotSupportedException($"Unsupported output device sample format: {format}.");
        // Convert slices each sample at channel × bytes-per-sample inside a BlockAlign-sized
        // frame, so padded or mismatched layouts are rejected here.
        if (format.BlockAlign != format.Channels * format.BitsPerSample / 8)
            throw new NotSupportedException("The output device returned an invalid frame alignment.");

        if (format.SampleRate != OutputSampleRate)
        {
            resampler = new WdlResampler();
            resampler.SetMode(true, 2, false, 64, 32);
            resampler.SetFilterParms(0.693f, 0.707f);
            // Feed mode has ResamplePrepare take the caller's input frame count, which lets
            // Resample demand room for a whole packet.
            resampler.SetFeedMode(true);
            resampler.SetRates(format.SampleRate, OutputSampleRate);
        }
    }

    public int InputSampleRate => format.SampleRate;

    public int BytesPerFrame => format.BlockAlign;

    public float[] Convert(ReadOnlySpan<byte> bytes)
    {
        ObjectDisposedException.ThrowIf(finished, this);
        if (bytes.Length % format.BlockAlign != 0)
            throw new ArgumentException("An audio packet must contain complete PCM frames.", nameof(bytes));

        var mono = new float[bytes.Length / format.BlockAlign];
        int bytesPerSample = format.BitsPerSample / 8;
        for (int frame = 0; frame < mono.Length; frame++)
        {
            // Each channel is clamped to [-1, 1], with NaN or infinity counted as 0, before
            // averaging, so a stereo frame of 0.5 and NaN becomes 0.25.
            double sum = 0;
            for (int channel = 0; channel < format.Channels; channel++)
            {
                var sample = bytes.Slice(frame * format.BlockAlign + channel * bytesPerSample, bytesPerSample);
                // Integer PCM is divided by 2^(bits-1), so 16-bit -32768 maps to -1 and 32767 to
                // just under 1.
                float value = format.Encoding == WaveFormatEncoding.IeeeFloat
                    ? BinaryPrimitives.ReadSingleLittleEndian(sample)
                    : format.BitsPerSample switch
                    {
                        16 => BinaryPrimitives.ReadInt16LittleEndian(sample) / 32768f,
                        24 => ReadInt24(sample) / 8388608f,
                        32 => (float)(BinaryPrimitives.ReadInt32LittleEndian(sample) / 2147483648d),
                        _ => throw new InvalidOperationException()
                    };
                sum += float.IsFinite(value) ? Math.Clamp(value, -1f, 1f) : 0f;
            }
            mono[frame] = (float)(sum / format.Channels);
        }
        return Resample(mono);
    }

    public float[] Silence(int frames)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(frames);
        ObjectDisposedException.ThrowIf(finished, this);
        // Zero-filled frames take the same path as real audio so the running frame totals stay
        // aligned with elapsed time.
        return Resample(new float[frames]);
    }

    public float[] Finish()
    {
        if (finished)
            return [];
        finished = true;
        if (resampler is null)
            return [];

        // Whatever Resample still owes because the resampler produced less than expected is pulled
        // out here, in one final flush with zero input frames.
        int remaining = checked((int)(inputFrames * OutputSampleRate / format.SampleRate - outputFrames));
        if (remaining <= 0)
            return [];

        resampler.ResamplePrepare(8, 1, out _, out _);
        var tail = new float[remaining];
        int produced = resampler.ResampleOut(tail, 0, 0, remaining, 1);
        // A short flush throws rather than returning a truncated tail.
        if (produced != remaining)
            throw new InvalidOperationException("The audio resampler could not drain its final samples.");
        outputFrames += produced;
        return tail;
    }

    private float[] Resample(float[] mono)
    {
        inputFrames += mono.Length;
        if (resampler is null)
        {
            outputFrames += mono.Length;
            return mono;
        }
        if (mono.Length == 0)
            return [];

        if (resampler.ResamplePrepare(mono.Length, 1, out var input, out var inputOffset) != mono.Length)
            throw new InvalidOperationException("The audio resampler could not accept the complete packet.");
        mono.CopyTo(input, inputOffset);

        // Example at 44.1 kHz with 100-frame packets: the owed totals are 36, 72, 108, then 145,
        // so the fourth packet yields 37 frames instead of 36.
        int expected = checked((int)(inputFrames * OutputSampleRate / format.SampleRate - outputFrames));
        var output = new float[expected];
        int produced = resampler.ResampleOut(output, 0, mono.Length, expected, 1);
        outputFrames += produced;
        // While its filter fills, the resampler may yield fewer frames than expected; the
        // shortfall stays owed through the running totals.
        if (produced != output.Length)
            Array.Resize(ref output, produced);
        return output;
    }

    /// <summary>
    /// Builds the value in the low 24 bits, then shifts left and arithmetically right by 8 to
    /// sign-extend it, so bytes FF FF FF give -1.
    /// </summary>
    private static int ReadInt24(ReadOnlySpan<byte> bytes) =>
        (bytes[0] | bytes[1] << 8 | bytes[2] << 16) << 8 >> 8;
}

/// <summary>Tracks whether the most recent audio has stayed quiet for a required number of samples.</summary>
internal sealed class TrailingAudioSilence
{
    private readonly int requiredSamples;
    private const int FrameSamples = 320;
    private const double RmsThresholdSquared = 1e-06;
    /// <summary>
    /// Quiet samples counted in whole 320-sample blocks; the count is capped at requiredSamples and
    /// reset to 0 by any loud block.
    /// </summary>
    private int quietSamples;
    private int frameSamples;
    private double frameEnergy;

    public TrailingAudioSilence(int requiredSamples)
    {
        this.requiredSamples = requiredSamples;
    }

    /// <summary>
    /// The partial block collected so far must also be quiet, so a loud sound that has not yet
    /// closed a block still prevents a reset.
    /// </summary>
    public bool CanReset =>
        quietSamples >= requiredSamples &&
        (frameSamples == 0 || frameEnergy < RmsThresholdSquared * frameSamples);

    public void Accept(float[] samples)
    {
        foreach (var sample in samples)
        {
            double value = float.IsFinite(sample) ? Math.Clamp(sample, -1f, 1f) : 0f;
            frameEnergy += value * value;
            if (++frameSamples == FrameSamples)
            {
                // A block is quiet when its mean square is below 1e-6, that is an RMS under 0.001.
                // With requiredSamples 1000 the count goes 320, 640, 960, then stays at 1000.
                quietSamples = frameEnergy < RmsThresholdSquared * FrameSamples
                    ? Math.Min(requiredSamples, quietSamples + FrameSamples)
                    : 0;
                frameEnergy = 0;
                frameSamples = 0;
            }
        }
    }
}
