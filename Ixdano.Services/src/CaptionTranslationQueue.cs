/*
 * Keeps the newest caption of each turn and passes turn ids through a single-reader channel to one
 * background loop that translates them in arrival order. Enqueue and that loop share the caption,
 * translation and queued-id maps under one lock. A turn sits in the channel at most once, and an
 * edit made while it is being translated puts it back. Results for text that changed in the
 * meantime are neither stored nor published. Callers enqueue, then either drain to finish pending
 * work or dispose to cancel it.
 */
using Ixdano.Core;
using System.Threading.Channels;

namespace Ixdano.Services;

// Runs the ordered translation background service: the newest live text for each
// utterance wins and stale intermediate edits are skipped.
public sealed partial class CaptionTranslationQueue : IAsyncDisposable
{
    private readonly object _gate = new();
    private readonly Channel<Guid> _work = Channel.CreateUnbounded<Guid>(
        new UnboundedChannelOptions { SingleReader = true });
    private readonly List<Guid> _turnOrder = [];
    private readonly Dictionary<Guid, CaptionUpdate> _latest = [];
    /// <summary>
    /// Last successful translation per turn, tagged with the source text it was made from so stale
    /// entries can be recognised.
    /// </summary>
    private readonly Dictionary<Guid, CaptionTranslation> _translations = [];
    /// <summary>
    /// Turn ids now waiting in the channel, so several edits made before the worker reaches a turn
    /// cost only one pass.
    /// </summary>
    private readonly HashSet<Guid> _queued = [];
    private readonly Func<string, string, string, TranslationContext, CancellationToken, Task<string>> _translate;
    private readonly string _target;
    private readonly string _source;
    private readonly IReadOnlyList<string> _glossaryTerms;
    private readonly string _domainContext;
    private readonly bool _contextEnabled;
    private readonly CancellationTokenSource _cancel = new();
    private readonly Task _worker;
    /// <summary>
    /// Set by DrainAsync; after that, Enqueue throws instead of writing to a completed channel.
    /// </summary>
    private bool _completed;

    /// <summary>
    /// Raised on the worker thread while the gate is held, so a slow handler delays Enqueue and
    /// Snapshot.
    /// </summary>
    public event Action<TranslationUpdate>? Updated;

    public CaptionTranslationQueue(
        Func<string, string, string, CancellationToken, Task<string>> translate,
        string targetLanguage,
        string sourceLanguage = "auto")
        : this(
            (text, source, target, _, token) => translate(text, source, target, token),
            targetLanguage,
            sourceLanguage,
            [],
            "",
            contextEnabled: false)
    {
    }

    public CaptionTranslationQueue(
        Func<string, string, string, TranslationContext, CancellationToken, Task<string>> translateWithContext,
        string targetLanguage,
        string sourceLanguage = "auto",
        IReadOnlyList<string>? glossaryTerms = null,
        string domainContext = "",
        bool contextEnabled = true)
    {
        _translate = translateWithContext;
        _target = targetLanguage;
        _source = sourceLanguage;
        _glossaryTerms = glossaryTerms ?? [];
        _domainContext = domainContext ?? "";
        _contextEnabled = contextEnabled;
        _worker = Task.Run(RunAsync);
    }

    /// <summary>Coalesces stale updates, save for the final text so an interim can never win.</summary>
    public void Enqueue(CaptionUpdate caption)
    {
        lock (_gate)
        {
            if (_completed)
            {
                throw new InvalidOperationException("Translation has already finished.");
            }

            // Final is authoritative: a late live update for the same turn cannot regress it.
            if (_latest.TryGetValue(caption.TurnId, out var previous) && previous.IsFinal)
            {
                return;
            }

            // A turn keeps its first position even when later edits arrive, so context order
            // follows when turns began.
            if (!_latest.ContainsKey(caption.TurnId))
            {
                _turnOrder.Add(caption.TurnId);
            }

            _latest[caption.TurnId] = caption;
            // Add fails while the turn still waits in the channel; the worker reads the newest
            // caption when it gets there.
            if (_queued.Add(caption.TurnId))
            {
                _work.Writer.TryWrite(caption.TurnId);
            }
        }
    }

    /// <summary>Translations of the latest text, ready before disposal.</summary>
    public IReadOnlyList<CaptionTranslation> Snapshot()
    {
        lock (_gate)
        {
            // Leaves out turns edited since their last translation, until they are translated
            // again.
            return _translations.Values.Where(t => _latest.TryGetValue(t.TurnId, out var c) && c.Text == t.SourceText).ToArray();
        }
    }

    /// <summary>
    /// Stops new input and lets the worker finish every queued turn; cancelling the token only
    /// stops the waiting, not the worker.
    /// </summary>
    public async Task DrainAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            _completed = true;
            _work.Writer.TryComplete();
        }

        await _worker.WaitAsync(cancellationToken);
    }

    private async Task RunAsync()
    {
        await foreach (var turnId in _work.Reader.ReadAllAsync(_cancel.Token))
        {
            CaptionUpdate caption;
            string previousText;
            lock (_gate)
            {
                // Removing the id before reading the caption means any edit from here on re-queues
                // the turn for another pass.
                _queued.Remove(turnId);
                caption = _latest[turnId];
                previousText = _translations.GetValueOrDefault(turnId)?.Text ?? "";
            }

            if (string.IsNullOrWhiteSpace(caption.Text))
            {
                continue;
            }

            var sourceLanguage = ResolveSourceLanguage(caption);
            if (LanguagesMatch(sourceLanguage, _target))
            {
                Publish(caption, "", TranslationStatus.Skipped);
                continue;
            }

            // Unknown source has no meaningful local-model path.
            if (sourceLanguage is "auto" or "unknown" or "")
            {
                Publish(caption, previousText, TranslationStatus.Failed,
                    "Choose the spoken language for local translation; its source language is not yet known.");
                continue;
            }

            var context = BuildContext(turnId, sourceLanguage);

            // Keep the previous translation on screen until the new one is ready.
            Publish(caption, previousText, TranslationStatus.Updating);
            try
            {
                var raw = await _translate(caption.Text, sourceLanguage, _target, context, _cancel.Token);
                var translated = TranslationOutputSanitizer.Clean(raw, caption.Text);
                if (string.IsNullOrWhiteSpace(translated))
                {
                    throw new InvalidDataException("The translator returned no text.");
                }

                lock (_gate)
                {
                    // Checked after the await because Enqueue may have replaced the caption
                    // meanwhile; storing now would overwrite the older translation with one for
                    // text no longer current.
                    if (_latest[turnId].Text != caption.Text)
                    {
                        continue; // superseded while translating: a queued pass is pending
                    }

                    _translations[turnId] = new CaptionTranslation(turnId, caption.Text, translated, _target);
                }

                Publish(caption, translated, TranslationStatus.Ready);
            }
            catch (OperationCanceledException) when (_cancel.IsCancellationRequested)
            {
                // Only cancellation from disposal ends the loop; a cancellation raised by the
                // translator itself is reported as Failed below.
                throw;
            }
            catch (Exception error)
            {
                Publish(caption, previousText, TranslationStatus.Failed, error.Message);
            }
        }
    }

    /// <summary>
    /// Prefers the caption's own language, then the configured source, else the caption's value as
    /// is; caption "auto" with configured "fr" gives "fr", while both "auto" gives "auto".
    /// </summary>
    private string ResolveSourceLanguage(CaptionUpdate caption) =>
        string.IsNullOrWhiteSpace(caption.Language) is false
        && caption.Language is "auto" or "unknown" is false
            ? caption.Language
            : _source is "auto" or "unknown" is false
                ? _source
                : caption.Language;

    // Builds prior turns plus the session-stable glossary.
    private TranslationContext BuildContext(Guid currentId, string sourceLanguage)
    {
        // A queue built with the context-free constructor always sends the empty context.
        if (!_contextEnabled)
        {
            return TranslationContext.Empty;
        }

        var sourcePrimary = PrimaryLanguage(sourceLanguage);
        List<TranslationTurnPair> pairs = new(2);
        lock (_gate)
        {
            var index = _turnOrder.IndexOf(currentId);
            // Scans back from the current turn for at most two earlier turns that are final,
            // translated from their current text and in the same primary language; other turns are
            // passed over without counting.
            for (var cursor = index - 1; cursor >= 0 && pairs.Count < 2; cursor--)
            {
                var priorId = _turnOrder[cursor];
                if (!_latest.TryGetValue(priorId, out var priorCaption) || priorCaption.IsFinal is false
                    || !_translations.TryGetValue(priorId, out var translation)
                    || translation.SourceText != priorCaption.Text
                    || string.IsNullOrWhiteSpace(translation.Text)
                    || !string.Equals(PrimaryLanguage(ResolveSourceLanguage(priorCaption)), sourcePrimary,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Inserting at the front keeps the pairs oldest first although the scan runs
                // newest first.
                pairs.Insert(0, new TranslationTurnPair(priorCaption.Text, translation.Text));
            }
        }

        return new TranslationContext(pairs, _glossaryTerms, _domainContext);
    }

    // Compares primary subtags, so region variants such as en-US match en, keeps full
    // Chinese tags apart, and ignores undecided languages.
    private static bool LanguagesMatch(string source, string target)
    {
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(target)
                                              || source is "auto" or "unknown" or ""
                                              || target is "auto" or "unknown")
        {
            return false;
        }

        return string.Equals(PrimaryLanguage(source), PrimaryLanguage(target),
            StringComparison.OrdinalIgnoreCase);
    }

    private static string PrimaryLanguage(string code)
    {
        // Trims, turns underscores into hyphens and lowercases, so "en_US" becomes "en-us" and
        // then "en".
        var normalized = (code ?? "").Trim().Replace('_', '-').ToLowerInvariant();
        // Chinese tags keep their script or region, so "zh-Hans" and "zh-Hant" do not count as the
        // same language.
        if (normalized.StartsWith("zh", StringComparison.Ordinal))
        {
            return normalized;
        }

        var separator = normalized.IndexOf('-');
        return separator > 0 ? normalized[..separator] : normalized;
    }

    private void Publish(
        CaptionUpdate caption, string text, TranslationStatus status, string? error = null)
    {
        lock (_gate)
        {
            // Drops the update when the turn has since been edited, so subscribers never see a
            // status for superseded text.
            if (!_latest.TryGetValue(caption.TurnId, out var current) || current.Text != caption.Text)
            {
                return;
            }

            Updated?.Invoke(new TranslationUpdate(caption.TurnId, caption.Text, text, status, error));
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first makes the channel read or the translator call throw, so the worker
        // stops without finishing queued turns.
        await _cancel.CancelAsync();
        _work.Writer.TryComplete();
        try
        {
            // Only cancellation is swallowed; any other fault from the worker propagates out of
            // DisposeAsync.
            await _worker;
        }
        catch (OperationCanceledException)
        {
        }

        _cancel.Dispose();
    }
}
