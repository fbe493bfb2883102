/*
 * The phases of one recording, in the order the window passes through them; Idle is the default
 * and the phase between recordings.
 */
namespace Ixdano.Windows;

internal enum RecordingPhase
{
    Idle,
    Starting,
    Recording,
    Stopping,
    Saving
}
