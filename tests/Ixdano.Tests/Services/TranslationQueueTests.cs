/*
 * Drives CaptionTranslationQueue with a translator that reports each call on a channel and blocks
 * on a semaphore until the test releases it. The test can therefore enqueue while a translation is
 * in flight. It checks that the queue coalesces updates per turn, ignores drafts after a final
 * text, and drops edited turns from Snapshot until retranslated. It also checks that it refuses
 * work after DrainAsync and publishes Failed or Skipped outcomes.
 */
using System.Threading.Channels;
using Ixdano.Core;
using Ixdano.Services;

namespace Ixdano.Tests.Services;

public sealed class TranslationQueueTests
{
    [Fact]
    public async Task NewestTextWinsFinalStaysAndEditedTurnsAreLeftOutOfSnapshot()
    {
        var started = Channel.CreateUnbounded<string>();
        var release = new SemaphoreSlim(0);
        // The queue is built with target "en" then source "fr", which is why calls report "fr>en".
        await using var queue = new CaptionTranslationQueue(async (text, source, target, token) =>
        {
            started.Writer.TryWrite($"{source}>{target} {text}");
            await release.WaitAsync(token);
            return text.ToUpperInvariant();
        }, "en", "fr");
        // Bounded to 5 s so a missing call fails the test instead of hanging.
        async Task<string> NextCall() => await started.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();

        queue.Enqueue(new(a, TimeSpan.Zero, "un", false));
        Assert.Equal("fr>en un", await NextCall());
        queue.Enqueue(new(a, TimeSpan.Zero, "un deux", false));
        queue.Enqueue(new(a, TimeSpan.Zero, "un deux trois", true));
        queue.Enqueue(new(a, TimeSpan.Zero, "late draft", false));
        queue.Enqueue(new(b, TimeSpan.Zero, "salut", false));
        release.Release();
        // While "un" was blocked, the two later drafts were replaced by the final text and the
        // draft sent after it was dropped, so one call covers them all.
        Assert.Equal("fr>en un deux trois", await NextCall());
        release.Release();
        Assert.Equal("fr>en salut", await NextCall());
        release.Release();
        // Polls up to 500 × 10 ms until both turns have translations.
        for (var i = 0; i < 500 && queue.Snapshot().Count < 2; i++) await Task.Delay(10);
        queue.Enqueue(new(b, TimeSpan.Zero, "salut toi", false));
        // A new draft for b removes b's earlier translation from Snapshot at once, before the new
        // call runs.
        Assert.Equal(["un deux trois"], queue.Snapshot().Select(t => t.SourceText));

        Assert.Equal("fr>en salut toi", await NextCall());
        release.Release();
        await queue.DrainAsync();
        // Ordering by TurnId == b puts turn a first.
        Assert.Equal(["UN DEUX TROIS", "SALUT TOI"], queue.Snapshot().OrderBy(t => t.TurnId == b).Select(t => t.Text));
        // After DrainAsync the queue refuses new captions.
        Assert.Throws<InvalidOperationException>(() => queue.Enqueue(new(b, TimeSpan.Zero, "more", true)));
    }

    [Theory]
    [InlineData("fr", "unknown", TranslationStatus.Failed, "engine down")]
    [InlineData("auto", "unknown", TranslationStatus.Failed, "Choose the spoken language")]
    [InlineData("auto", "en-US", TranslationStatus.Skipped, null)]
    public async Task PublishesTheOutcomeOfATurn(string source, string captionLanguage, TranslationStatus status, string? error)
    {
        var updates = new List<TranslationUpdate>();
        // The translator always throws, so only the source language and the caption's own language
        // decide each row.
        await using var queue = new CaptionTranslationQueue((_, _, _, _) => throw new InvalidOperationException("engine down"), "en", source);
        queue.Updated += updates.Add;

        // Rows: with source "fr" the engine error is published; with "auto" and an unknown caption
        // language an ask to choose the spoken language is published; "en-US" against target "en"
        // is skipped with no error.
        queue.Enqueue(new(Guid.NewGuid(), TimeSpan.Zero, "hello", true, captionLanguage));
        await queue.DrainAsync();

        var last = updates[^1];
        Assert.Equal((status, "hello"), (last.Status, last.SourceText));
        Assert.StartsWith(error ?? "", last.Error ?? "");
        Assert.Equal(error is null, last.Error is null);
        // A failed or skipped turn adds nothing to Snapshot.
        Assert.Empty(queue.Snapshot());
    }
}
