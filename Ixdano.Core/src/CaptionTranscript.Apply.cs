/*
 * Merges one caption update into the transcript's ordered caption list while holding gate. It
 * returns the stored caption when something changed and null when the update is ignored. positions
 * maps each turn id to its index in captions, so a known turn is replaced in place and a new turn
 * is appended.
 */
namespace Ixdano.Core;

public sealed partial class CaptionTranscript
{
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
                if (existing.IsFinal)
                {
                    return null;
                }

                if (string.IsNullOrWhiteSpace(update.Text))
                {
                    if (!update.IsFinal)
                    {
                        return null;
                    }

                    // A blank final update finalizes the caption with its existing text instead of
                    // erasing it.
                    update = update with { Text = existing.Text };
                }

                // Keep a caption's established timeline position stable.
                update = update with { Offset = existing.Offset };
                // The offset is pinned first, so an update that repeats the stored caption exactly
                // compares equal and reports no change.
                if (update == existing)
                {
                    return null;
                }
                captions[index] = update;
            }
            else
            {
                if (string.IsNullOrWhiteSpace(update.Text))
                {
                    return null;
                }

                positions.Add(update.TurnId, captions.Count);
                captions.Add(update);
            }

            return update;
        }
    }
}
