/*
 * Merges a stream of caption updates into one list with one entry per turn, ordered by when each
 * turn first showed non-empty text. Apply and Snapshot share the list and the turn index under a
 * single lock, so updates may arrive from several threads while readers get a copied array.
 */
namespace Ixdano.Core;

public sealed class CaptionTranscript
{
    private readonly object gate = new();
    private readonly List<CaptionUpdate> captions = [];
    /// <summary>
    /// Maps each turn to its index in captions; entries are never removed, so stored indexes stay
    /// valid.
    /// </summary>
    private readonly Dictionary<Guid, int> positions = [];

    public IReadOnlyList<CaptionUpdate> Snapshot()
    {
        lock (gate)
        {
            // Copies under the lock so callers can iterate while Apply keeps changing the list.
            return Array.AsReadOnly(captions.ToArray());
        }
    }

    /// <summary>
    /// Applies one provider update. Returns the changed caption, or null when
    /// the update is stale or already committed.
    /// </summary>
    public CaptionUpdate? Apply(CaptionUpdate update)
    {
        ArgumentNullException.ThrowIfNull(update);
        if (update.Offset < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(update), "Caption offsets cannot be negative.");
        }

        lock (gate)
        {
            if (positions.TryGetValue(update.TurnId, out var index))
            {
                var existing = captions[index];
                // A final spoken word is an immutable transcript fact. Keeping it
                // committed prevents a delayed hypothesis from rewriting history.
                if (existing.IsFinal)
                {
                    return null;
                }

                // Some providers send a zero-text final sentinel. Keep the prior
                // non-empty hypothesis and update only its lifecycle state.
                if (string.IsNullOrWhiteSpace(update.Text))
                {
                    if (!update.IsFinal) return null;
                    update = update with { Text = existing.Text };
                }

                // A turn is positioned at the first non-empty update observed.
                // Later partials may refine text, but must not move an existing
                // caption.
                update = update with { Offset = existing.Offset };
                // Record equality compares every field, so a repeat with the same text, finality,
                // language and speaker reports no change.
                if (update == existing) return null;
                captions[index] = update;
            }
            else
            {
                // A turn whose first update is blank is not recorded, so a later blank final for
                // that turn is dropped too.
                if (string.IsNullOrWhiteSpace(update.Text)) return null;
                positions.Add(update.TurnId, captions.Count);
                captions.Add(update);
            }

            return update;
        }
    }
}
