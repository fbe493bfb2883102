/*
 * Feeds audio samples to the recognizer, merges the resulting caption updates into the transcript
 * and raises them to subscribers, recording failures instead of throwing them. When audio ends or
 * fails, capture stops, the recognizer is flushed, and completion receives a RecordingResult
 * holding the snapshot and the errors. Disposal stops a started session and then releases audio
 * and recognizer.
 */
namespace Ixdano.Core;

public sealed partial class RecordingSession
{
    private async Task ProcessAudioAsync()
    {
        try
        {
            await foreach (var samples in audio.ReadAllAsync().ConfigureAwait(false))
            {
                Publish(recognizer.AcceptSamples(samples));
                // Rethrowing ends the read loop so teardown in finally begins.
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
            // Runs after normal or failed reading: capture stops, Finish flushes pending results,
            // and Complete runs even if Finish throws.
            await StopCaptureAsync().ConfigureAwait(false);
            try
            {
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
                    // stoppedAt is set even when StopAsync throws; Complete uses the current time
                    // only if it is still null.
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

            // Each handler is called separately, so a throwing subscriber is recorded without
            // skipping the remaining handlers.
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
            // A failure instance is kept once, for example when it is thrown from the loop and
            // reported again after Finish.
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
            // One error is reported as is, and two or more are wrapped together. The snapshot is
            // kept in every case.
            error = errors.Count switch
            {
                0 => null,
                1 => errors[0],
                _ => new AggregateException(
                    "Recording ended with errors. Captured text is retained.", errors),
            };
        }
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
            shouldStop = started;
        }
        finally
        {
            lifecycle.Release();
        }

        if (shouldStop)
        {
            _ = await StopAsync().ConfigureAwait(false);
        }
        try
        {
            await audio.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            // The recognizer is disposed even if disposing audio throws.
            recognizer.Dispose();
        }
    }
}
