/*
 * Drives one capture-to-caption run: StartAsync starts the audio source and launches a background
 * loop that feeds each sample batch to the recognizer and publishes the caption updates it
 * returns. When the stream ends or fails, capture is stopped, the recognizer is finished and
 * Completion resolves with the transcript and any collected errors. StopAsync and DisposeAsync
 * trigger the same one-time capture stop and wait for that result. The lifecycle semaphore orders
 * start, stop and dispose, while gate guards the error list and the memoized stop and disposal
 * tasks.
 */
using System.Collections.Concurrent;

namespace Ixdano.Core;

public sealed partial class RecordingSession : IAsyncDisposable
{
    private readonly IAudioSource audio;
    private readonly ISpeechRecognizer recognizer;
    private readonly TimeProvider clock;
    /// <summary>
    /// Memoized so audio.StopAsync runs once, whichever of the start-failure path, StopAsync or the
    /// processing loop asks first.
    /// </summary>
    private Task? captureStop;
    private Task? disposal;
    /// <summary>
    /// Never reset, which makes a session single-use.
    /// </summary>
    private bool started;
    private bool disposed;
    private DateTimeOffset startedAt;
    private DateTimeOffset? stoppedAt;
    private readonly CaptionTranscript transcript = new();
    private readonly SemaphoreSlim lifecycle = new(1, 1);
    private readonly object gate = new();
    private readonly List<Exception> errors = [];
    /// <summary>
    /// Continuations run asynchronously, so code awaiting StopAsync does not run inline on the
    /// processing thread that calls TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource<RecordingResult> completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public RecordingSession(
        IAudioSource audio,
        ISpeechRecognizer recognizer,
        TimeProvider? clock = null)
    {
        this.audio = audio ?? throw new ArgumentNullException(nameof(audio));
        this.recognizer = recognizer ?? throw new ArgumentNullException(nameof(recognizer));
        this.clock = clock ?? TimeProvider.System;
    }

    public event Action<CaptionUpdate>? CaptionUpdated;

    public Task<RecordingResult> Completion => completion.Task;
    public DateTimeOffset StartedAt => startedAt;
    public IReadOnlyList<CaptionUpdate> Captions => transcript.Snapshot();

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (started)
            {
                throw new InvalidOperationException(
                    "Create a new recording session for each recording.");
            }
            started = true;
            // Taken before the audio source starts, so a start failure still reports a start time.
            startedAt = clock.GetLocalNow();
            try
            {
                await audio.StartAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                AddError(exception);
                await StopCaptureAsync().ConfigureAwait(false);
                Complete();
                throw;
            }

            // Not awaited: StartAsync returns once audio is running, and the loop reports its
            // outcome only through Completion.
            _ = Task.Run(ProcessAudioAsync, CancellationToken.None);
        }
        finally
        {
            lifecycle.Release();
        }
    }

    public async Task<RecordingResult> StopAsync(
        CancellationToken cancellationToken = default)
    {
        // Takes no cancellation token, so a caller's cancellation cannot keep the stop request
        // from being issued.
        await lifecycle.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            if (!started)
            {
                throw new InvalidOperationException("Recording has not started.");
            }
            // Not awaited under the semaphore; the result comes from Completion, and cancellation
            // ends only this caller's wait while stopping continues.
            _ = StopCaptureAsync();
        }
        finally
        {
            lifecycle.Release();
        }
        return await Completion.WaitAsync(cancellationToken).ConfigureAwait(false);
    }
}
