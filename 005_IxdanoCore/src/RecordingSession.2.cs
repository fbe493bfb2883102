namespace Ixdano.Core;

public interface IAudioSource : IAsyncDisposable
{
    Task StartAsync(CancellationToken cancellationToken = default);
    IAsyncEnumerable<float[]> ReadAllAsync(CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
}

public interface ISpeechRecognizer : IDisposable
{
    IReadOnlyList<CaptionUpdate> AcceptSamples(float[] samples);
    IReadOnlyList<CaptionUpdate> Finish();
}

/// <summary>Optional recognizer capability that reports a recognition
/// fault without throwing from its calls.</summary>
public interface IRecognitionFailureSource { Exception? Failure { get; } }

/// <summary>
/// One-shot session: start once, stop, then read Completion; a session cannot be restarted.
/// </summary>
public sealed class RecordingSession : IAsyncDisposable
{
    private readonly IAudioSource audio;
    private readonly ISpeechRecognizer recognizer;
    private readonly CaptionTranscript transcript = new();
    private readonly TimeProvider clock;
    /// <summary>
    /// Serializes StartAsync, StopAsync and the disposed flag so start and dispose cannot
    /// interleave.
    /// </summary>
    private readonly SemaphoreSlim lifecycle = new(1, 1);
    private readonly object gate = new();
    private readonly List<Exception> errors = [];
    private readonly TaskCompletionSource<RecordingResult> completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Task? captureStop;
    private Task? disposal;
    private bool started;
    private bool disposed;
    private DateTimeOffset startedAt;
    private DateTimeOffset? stoppedAt;

    public RecordingSession(IAudioSource audio, ISpeechRecognizer recognizer,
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
                throw new InvalidOperationException("Create a new recording session for each recording.");
            }

            started = true;
            // Captured before the audio starts so caption offsets and the result share one origin.
            startedAt = clock.GetLocalNow();
            try
            {
                await audio.StartAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                AddError(exception);
                // On a failed start the session still completes with the error, so Completion
                // never hangs.
                await StopCaptureAsync().ConfigureAwait(false);
                Complete();
                throw;
            }
            // The background loop owns the recognizer from here on.
            _ = Task.Run(ProcessAudioAsync, CancellationToken.None);
        }
        finally
        {
            lifecycle.Release();
        }
    }

    public async Task<RecordingResult> StopAsync(CancellationToken cancellationToken = default)
    {
        // Waits without the caller's token so a cancelled stop cannot skip the release;
        // cancellation only abandons the wait for the result.
        await lifecycle.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            if (!started)
            {
                throw new InvalidOperationException("Recording has not started.");
            }

            // Not awaited: stopping the source ends ReadAllAsync, and the background loop then
            // finishes the recognizer and completes.
            _ = StopCaptureAsync();
        }
        finally
        {
            lifecycle.Release();
        }
        return await Completion.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs on the thread pool and is the only code that calls the recognizer, so AcceptSamples and
    /// Finish never overlap.
    /// </summary>
    private async Task ProcessAudioAsync()
    {
        try
        {
            await foreach (var samples in audio.ReadAllAsync().ConfigureAwait(false))
            {
                Publish(recognizer.AcceptSamples(samples));
                // A recognizer that reports faults without throwing is treated like one that
                // threw, ending the read loop.
                if (recognizer is IRecognitionFailureSource source && source.Failure is { } failure)
                {
                    throw failure;
                }
            }
        }
        catch (Exception exception)
        {
            AddError(exception);
        }
        finally
        {
            // The source is stopped before Finish so no more samples arrive while the last
            // captions are flushed.
            await StopCaptureAsync().ConfigureAwait(false);
            try
            {
                // Finish still runs after a fault so pending text is kept; its own failures are
                // recorded, not thrown.
                Publish(recognizer.Finish());
                if (recognizer is IRecognitionFailureSource source && source.Failure is { } failure)
                {
                    AddError(failure);
                }
            }
            catch (Exception exception)
            {
                AddError(exception);
            }
            Complete();
        }
    }

    // Stops the audio source once; every caller shares the same task.
    private Task StopCaptureAsync()
    {
        lock (gate)
        {
            return captureStop ??= Task.Run(async () =>
            {
                try
                {
                    await audio.StopAsync().ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    AddError(exception);
                }
                finally
                {
                    // Set in finally so a failed stop still records an end time.
                    stoppedAt = clock.GetLocalNow();
                }
            });
        }
    }

    private void Publish(IReadOnlyList<CaptionUpdate> updates)
    {
        foreach (var update in updates)
        {
            var merged = transcript.Apply(update);
            if (merged is null)
            {
                continue;
            }

            var updated = CaptionUpdated;
            if (updated is null)
            {
                continue;
            }

            // Handlers run one by one so a throwing subscriber cannot stop the others or the
            // recognition loop.
            foreach (Action<CaptionUpdate> handler in updated.GetInvocationList())
            {
                try
                {
                    handler(merged);
                }
                catch (Exception exception)
                {
                    AddError(exception);
                }
            }
        }
    }

    private void AddError(Exception error)
    {
        lock (gate)
        {
            // The same exception may arrive from both the loop and Finish; duplicates are recorded
            // once.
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
            // No error gives null, one is passed through as is, several are wrapped with the
            // captured text still kept.
            error = errors.Count switch
            {
                0 => null,
                1 => errors[0],
                _ => new AggregateException(
                    "Recording ended with errors. Captured text is retained.", errors),
            };
        }
        // TrySetResult lets a failed start and a normal loop end both call Complete; only the
        // first result counts.
        _ = completion.TrySetResult(new RecordingResult(
            startedAt,
            stoppedAt ?? clock.GetLocalNow(),
            transcript.Snapshot(),
            error));
    }

    public ValueTask DisposeAsync()
    {
        // One disposal owns the task; repeated calls must not run teardown twice.
        lock (gate)
        {
            // Every caller gets the same teardown task, so audio and recognizer are disposed once.
            return new ValueTask(disposal ??= Task.Run(DisposeCoreAsync));
        }
    }

    private async Task DisposeCoreAsync()
    {
        await lifecycle.WaitAsync().ConfigureAwait(false);
        bool shouldStop;
        try
        {
            disposed = true;
            // The flag is read under the lifecycle lock so a StartAsync racing disposal either
            // fails or gets stopped here.
            shouldStop = started;
        }
        finally
        {
            lifecycle.Release();
        }

        if (shouldStop)
        {
            // Waits for the loop to finish with the recognizer before disposing it.
            _ = await StopAsync().ConfigureAwait(false);
        }
        try
        {
            await audio.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            // In finally so the recognizer is released even if disposing the audio throws.
            recognizer.Dispose();
        }
    }
}
