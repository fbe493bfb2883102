/*
 * Merges a stream of caption updates into one list with one entry per turn, ordered by when each
 * turn first showed non-empty text. Apply and Snapshot share the list and the turn index under a
 * single lock, so updates may arrive from several threads while readers get a copied array.
 */
namespace Ixdano.Core;

public sealed partial class CaptionTranscript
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
}
