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

public sealed class RecordingSession : IAsyncDisposable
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

    private async Task ProcessAudioAsync()
    {
        try
        {
            await foreach (var samples in audio.ReadAllAsync(CancellationToken.None)
                .ConfigureAwait(false))
            {
                Publish(recognizer.AcceptSamples(samples));
                // A recognizer can report a fatal failure without throwing; rethrowing it leaves
                // the loop and routes it into the error list.
                if (recognizer is IRecognitionFailureSource source &&
                    source.Failure is { } fatal)
                {
                    throw fatal;
                }
            }
        }
        catch (Exception exception)
        {
            AddError(exception);
        }
        finally
        {
            // Capture is stopped before Finish so no further samples arrive while the recognizer
            // flushes its final captions.
            await StopCaptureAsync().ConfigureAwait(false);
            try
            {
                Publish(recognizer.Finish());
                if (recognizer is IRecognitionFailureSource source &&
                    source.Failure is { } fatal)
                {
                    // If the loop already recorded this same exception, AddError skips it, so it
                    // appears once in the result.
                    AddError(fatal);
                }
            }
            catch (Exception exception)
            {
                AddError(exception);
            }
            Complete();
        }
    }

    private Task StopCaptureAsync()
    {
        lock (gate)
        {
            return captureStop ??= Task.Run(async () =>
            {
                try
                {
                    await audio.StopAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    AddError(exception);
                }
                finally
                {
                    // Set even when stopping throws, so the result always has an end time.
                    stoppedAt = clock.GetLocalNow();
                }
            });
        }
    }

    private void Publish(IReadOnlyList<CaptionUpdate> updates)
    {
        foreach (var update in updates)
        {
            var applied = transcript.Apply(update);
            // An update Apply returns null for is kept from subscribers.
            if (applied is null)
            {
                continue;
            }
            // Copied to a local so a concurrent unsubscribe cannot null the handler between the
            // check and the call.
            var handler = CaptionUpdated;
            if (handler is null)
            {
                continue;
            }
            // Each subscriber runs separately, so one that throws is recorded without stopping the
            // others or the loop.
            foreach (Action<CaptionUpdate> subscriber in handler.GetInvocationList())
            {
                try { subscriber(applied); }
                catch (Exception exception) { AddError(exception); }
            }
        }
    }

    private void AddError(Exception error)
    {
        lock (gate)
        {
            // Uses reference equality, which drops the same exception object reported twice.
            if (!errors.Contains(error))
            {
                errors.Add(error);
            }
        }
    }

    private void Complete()
    {
        Exception? error;
        lock (gate)
        {
            // With none the result has no error, with one it is that exception, and with two or
            // more they are wrapped together.
            error = errors.Count switch
            {
                0 => null,
                1 => errors[0],
                _ => new AggregateException(
                    "Recording ended with errors. Captured text is retained.",
                    errors)
            };
        }
        // TrySetResult lets only the first Complete set the result.
        completion.TrySetResult(new RecordingResult(
            startedAt,
            stoppedAt ?? clock.GetLocalNow(),
            transcript.Snapshot(),
            error,
            null));
    }

    public ValueTask DisposeAsync()
    {
        lock (gate)
        {
            // Concurrent DisposeAsync calls share the one disposal task.
            return new ValueTask(disposal ??= Task.Run(DisposeCoreAsync));
        }
    }

    private async Task DisposeCoreAsync()
    {
        await lifecycle.WaitAsync().ConfigureAwait(false);
        bool wasStarted;
        try
        {
            // Set under the semaphore so a later StartAsync throws ObjectDisposedException.
            disposed = true;
            wasStarted = started;
        }
        finally
        {
            lifecycle.Release();
        }
        if (wasStarted)
        {
            // Waits for Completion, so audio and recognizer are not disposed while the loop still
            // uses them.
            await StopAsync().ConfigureAwait(false);
        }
        try
        {
            await audio.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            // Runs even when disposing the audio source throws.
            recognizer.Dispose();
        }
    }
}
