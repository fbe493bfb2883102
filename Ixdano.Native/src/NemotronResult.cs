/*
 * Decoded text, its start time and token timestamps, in seconds.
 */
namespace Ixdano.Native;

internal sealed record NemotronResult(string Text, double StartTime, double[] Timestamps);
