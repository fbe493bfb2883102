namespace Ixdano.Services;

using System.Threading.Channels;

using Ixdano.Core;

/// <summary>Translates each caption's latest committed text one at a time.</summary>
public sealed class CaptionTranslationQueue : IAsyncDisposable
{
    private readonly Func<string, string, string, CancellationToken, Task<string>> _translate;
    private readonly Channel<Guid> _work = Channel.CreateUnbounded<Guid>(new()
    {
        SingleReader = true,
    });
    private readonly object _gate = new();
    private readonly Dictionary<Guid, CaptionUpdate> _latest = [];
    private readonly Dictionary<Guid, CaptionTranslation> _translations = [];
    private readonly HashSet<Guid> _queued = [];
    private readonly CancellationTokenSource _cancel = new();
    private readonly string _target;
    private readonly string _source;
    private readonly Task _worker;
    private bool _completed;

    public CaptionTranslationQueue(
        Func<string, string, string, CancellationToken, Task<string>> translate,
        string targetLanguage,
        string sourceLanguage = "auto")
    {
        _translate = translate;
        _target = targetLanguage;
        _source = sourceLanguage;
        _worker = Task.Run(RunAsync);
    }

    public event Action<TranslationUpdate>? Updated;

    /// <summary>Coalesces stale updates, save for the final text so an interim can never win.</summary>
    public void Enqueue(CaptionUpdate caption)
    {
        lock (_gate)
        {
            if (_completed)
                throw new InvalidOperationException("Translation has already finished.");
            // Once a final caption is stored, later interim updates for the same turn are ignored,
            // so the final text is always the one translated.
            if (_latest.TryGetValue(caption.TurnId, out var lastCaption) && lastCaption.IsFinal)
                return;
            _latest[caption.TurnId] = caption;
            // A turn sits in the channel at most once; later updates only replace its text, and
            // the worker reads the newest text when it dequeues.
            if (_queued.Add(caption.TurnId))
                _work.Writer.TryWrite(caption.TurnId);
        }
    }

    /// <summary>Translations of the latest text, ready before disposal.</summary>
    public IReadOnlyList<CaptionTranslation> Snapshot()
    {
        // Only translations whose source still matches the latest text are returned; stale ones
        // stay stored but hidden.
        lock (_gate)
            return [.. _translations.Values.Where(
                t => _latest.TryGetValue(t.TurnId, out var c) && c.Text == t.SourceText)];
    }

    /// <summary>Waits for queued translations, keeping any finished ones available.</summary>
    public async Task DrainAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // Marked under the lock so no caption can be queued after the channel is completed.
            _completed = true;
            _work.Writer.TryComplete();
        }
        await _worker.WaitAsync(cancellationToken);
    }

    private async Task RunAsync()
    {
        await foreach (var turn in _work.Reader.ReadAllAsync(_cancel.Token))
        {
            CaptionUpdate caption;
            string previous;
            lock (_gate)
            {
                // Removed before reading the text, so an update arriving during translation queues
                // the turn again.
                _queued.Remove(turn);
                caption = _latest[turn];
                previous = _translations.GetValueOrDefault(turn)?.Text ?? "";
            }
            if (string.IsNullOrWhiteSpace(caption.Text))
                continue;
            // An automatic or unknown setting falls back to each caption's own detected language.
            var sourceLanguage = _source is "auto" or "unknown" ? caption.Language : _source;
            if (sourceLanguage == _target)
            {
                Publish(caption, "", TranslationStatus.Skipped);
                continue;
            }
            // Translation cannot proceed without a concrete source language, so the previous
            // translation is kept and a failure reported.
            if (sourceLanguage is "auto" or "unknown" or "")
            {
                Publish(caption, previous, TranslationStatus.Failed,
                    "Choose the spoken language for local translation; its source language is not yet known.");
                continue;
            }

            Publish(caption, previous, TranslationStatus.Updating);
            try
            {
                var translation = await _translate(
                    caption.Text, sourceLanguage, _target, _cancel.Token);
                if (string.IsNullOrWhiteSpace(translation))
                    throw new InvalidDataException("The translator returned no text.");
                lock (_gate)
                {
                    // A newer text arrived while translating, so this result is stale; the queued
                    // newer text will be translated next instead.
                    if (_latest[turn].Text != caption.Text)
                        continue;
                    _translations[turn] = new(turn, caption.Text, translation.Trim(), _target);
                }
                Publish(caption, translation.Trim(), TranslationStatus.Ready);
            }
            catch (OperationCanceledException) when (_cancel.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                Publish(caption, previous, TranslationStatus.Failed, ex.Message);
            }
        }
    }

    private void Publish(
        CaptionUpdate caption, string text, TranslationStatus status, string? error = null)
    {
        lock (_gate)
        {
            // Status for superseded text is dropped, so listeners only see results for a caption's
            // current text; raised under the lock to keep order with updates.
            if (!_latest.TryGetValue(caption.TurnId, out var current) || current.Text != caption.Text)
                return;
            Updated?.Invoke(new(caption.TurnId, caption.Text, text, status, error));
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops an in-flight translation rather than waiting for the backlog.
        await _cancel.CancelAsync();
        _work.Writer.TryComplete();
        try
        {
            await _worker;
        }
        catch (OperationCanceledException)
        {
        }
        _cancel.Dispose();
    }
}
