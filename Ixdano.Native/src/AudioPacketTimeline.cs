/*
 * Converts 100-nanosecond timestamps into frame positions at sampleRate, measured from an anchor
 * that moves to each new packet, and reports how many frames of silence belong before a packet.
 * Every check compares against frames, which only Advance increases. An optional device position
 * is kept in step with the timestamp clock through deviceFrameBase. ObserveIdle relaxes the
 * discontinuity and clock-jump checks for the next packet only, because SilenceBeforePacket clears
 * the flag again.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Ixdano.Native;

/// <summary>
/// Maps Windows' 100-nanosecond capture timestamps to a sample stream.
/// Shared audio engines can deliver short bursts asynchronously, so this
/// detects gaps instead of assuming every callback arrived in playback order.
/// </summary>
public sealed class AudioPacketTimeline
{
    private readonly int sampleRate;

    private long frames;
    private bool receivedPacket;
    private bool observedIdle;
    private long anchorQpc100ns;
    private long anchorFrame;
    private long? deviceFrameBase;
    /// <summary>
    /// 3,000,000 × 100 ns = 0.3 s, so IdleSilence fills only up to 0.3 s before the given time.
    /// </summary>
    private const long IdleGrace100ns = 3_000_000;

    public AudioPacketTimeline(int sampleRate, long startQpc100ns)
    {
        this.sampleRate = sampleRate;
        anchorQpc100ns = startQpc100ns;
    }

    public long Frames => frames;

    public long SilenceBeforePacket(
        long packetQpc100ns,
        long? devicePosition = null,
        bool discontinuity = false)
    {
        long nominalStart = ToFrame(packetQpc100ns);
        long packetStart = nominalStart;
        // 2 ms of frames, with a floor of 2 frames. At 48,000 Hz this is 96 frames.
        long tolerance = Math.Max(2, sampleRate / 500);
        if (receivedPacket && discontinuity)
        {
            // After the first packet, a discontinuity is accepted only when idle was observed and
            // the packet lands more than tolerance past the written frames.
            if (!observedIdle || nominalStart - frames <= tolerance)
            {
                throw new IOException(
                    "The output device reported lost or discontinuous system audio. " +
                    "Recording stopped to preserve the transcript.");
            }
        }
        if (devicePosition is not null)
        {
            // The first device position sets the base so that this position maps to the
            // timestamp's frame.
            deviceFrameBase ??= devicePosition.Value - nominalStart;
            packetStart = devicePosition.Value - deviceFrameBase.Value;
            if (Math.Abs(packetStart - nominalStart) > tolerance)
            {
                if (!observedIdle)
                {
                    throw new IOException(
                        "The output device's audio clock changed unexpectedly. " +
                        "Recording stopped to preserve transcript timing.");
                }

                // After idle, the timestamp wins and the device base is rebased to it.
                packetStart = nominalStart;
                deviceFrameBase = devicePosition.Value - packetStart;
            }
        }
        long delta = packetStart - frames;
        // A packet starting more than tolerance before the already-written frames cannot be
        // placed.
        if (delta < -tolerance)
        {
            throw new IOException(
                "System audio arrived too late to preserve the caption timeline. " +
                "Recording stopped; use a less busy output device and try again.");
        }

        // Gaps within tolerance yield no silence. With frames 1000 and tolerance 96, a packet
        // start of 1050 gives 0, while 1200 gives 200.
        long silence = Math.Max(0, delta > tolerance ? delta : 0);
        // Later ToFrame calls measure from where this packet begins.
        anchorFrame = frames + silence;
        anchorQpc100ns = packetQpc100ns;
        if (devicePosition is not null)
        {
            // Re-align the device base so that this device position equals the packet's start
            // frame.
            deviceFrameBase = devicePosition.Value - anchorFrame;
        }
        receivedPacket = true;
        observedIdle = false;
        return silence;
    }

    public long IdleSilence(long nowQpc100ns)
    {
        long quietSince = nowQpc100ns - IdleGrace100ns;
        // Does not move frames; the returned count still has to go through Advance.
        return Math.Max(0, ToFrame(quietSince) - frames);
    }

    public void ObserveIdle()
    {
        observedIdle = true;
    }

    public void Advance(int frameCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(frameCount);
        // Throws OverflowException instead of wrapping past long.MaxValue.
        checked
        {
            frames += frameCount;
        }
    }

    /// <summary>
    /// Adds the elapsed time × rate / 10^7, rounded, to anchorFrame, clamped at 0. At 48,000 Hz,
    /// 100,000 units (10 ms) after the anchor gives anchorFrame + 480.
    /// </summary>
    private long ToFrame(long qpc100ns)
    {
        return Math.Max(
            0,
            anchorFrame + (long)Math.Round(
                (qpc100ns - anchorQpc100ns) * (double)sampleRate / 10_000_000.0));
    }
}
