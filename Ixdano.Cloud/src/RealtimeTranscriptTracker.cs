/*
 * Turns the realtime service's transcription events into caption updates. Each committed turn is
 * paired with the item the service reports for its commit; deltas become draft captions and the
 * completed transcript the final caption, placed at the turn's start (16 kHz samples). A turn is
 * pending from Commit until its final or failure arrives. Receive runs on the reader while Begin,
 * Commit and DrainUpdates run on the audio thread, so all state is kept under one lock.
 */
using Ixdano.Core;
using System.Text.Json;

namespace Ixdano.Cloud;

internal sealed class RealtimeTranscriptTracker(string language)
{
    private const int SampleRate = 16000;
    private readonly object gate = new();
    private readonly Dictionary<Guid, long> starts = [];
    private readonly Queue<Guid> awaitingItem = new();
    private readonly Dictionary<string, Guid> items = [];
    private readonly Dictionary<Guid, string> drafts = [];
    private readonly HashSet<Guid> pending = [];
    private readonly List<CaptionUpdate> updates = [];

    public bool HasPending { get { lock (gate) return pending.Count > 0; } }

    public void Begin(Guid turnId, long startSample)
    {
        lock (gate) starts[turnId] = startSample;
    }

    public void Commit(Guid turnId)
    {
        lock (gate) { awaitingItem.Enqueue(turnId); pending.Add(turnId); }
    }

    public void Receive(string message)
    {
        using var document = JsonDocument.Parse(message);
        var root = document.RootElement;
        var type = root.GetProperty("type").GetString();
        // Events without an item (session, buffer and rate notices) carry no transcript.
        if (!root.TryGetProperty("item_id", out var itemId) || itemId.GetString() is not { } item) return;
        lock (gate)
        {
            if (type == "input_audio_buffer.committed")
            {
                // Commits are answered in the order they were sent, so a new item belongs to the
                // oldest turn still waiting; a repeated item changes nothing.
                if (!items.ContainsKey(item) && awaitingItem.TryDequeue(out var committed)) items[item] = committed;
                return;
            }
            // Events for an item no committed turn owns, or for a turn already resolved, are ignored.
            if (!items.TryGetValue(item, out var turn) || !pending.Contains(turn)) return;
            var offset = TimeSpan.FromTicks(starts[turn] * TimeSpan.TicksPerSecond / SampleRate);
            switch (type)
            {
                case "conversation.item.input_audio_transcription.delta":
                    var text = drafts.GetValueOrDefault(turn, "") + root.GetProperty("delta").GetString();
                    drafts[turn] = text;
                    updates.Add(new(turn, offset, text, false, language));
                    break;
                case "conversation.item.input_audio_transcription.completed":
                    pending.Remove(turn);
                    updates.Add(new(turn, offset, root.GetProperty("transcript").GetString() ?? "", true, language));
                    break;
                case "conversation.item.input_audio_transcription.failed":
                    // The turn is resolved without a final caption; its drafts stay unconfirmed.
                    pending.Remove(turn);
                    break;
            }
        }
    }

    public IReadOnlyList<CaptionUpdate> DrainUpdates()
    {
        lock (gate)
        {
            var drained = updates.ToArray();
            updates.Clear();
            return drained;
        }
    }
}
