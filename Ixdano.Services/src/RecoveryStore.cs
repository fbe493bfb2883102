/*
 * Keeps one JSON snapshot per recording in a directory so a later run can restore its captions
 * after an abnormal exit. Each file is named from the recording's start instant in UTC ticks.
 * SnapshotAsync writes to a temporary file and then moves it over the target, so the target holds
 * either the previous snapshot or the new complete one. A single-slot semaphore serialises
 * snapshot, recovery and deletion within one instance. Recovered entries carry an IOException that
 * marks them as interrupted.
 */
using Ixdano.Core;

namespace Ixdano.Services;

/// <summary>Atomically snapshots recording progress so an abnormal exit does not discard recognised text.</summary>
public sealed class RecoveryStore
{
    private readonly string directory;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public RecoveryStore(string directory) => this.directory = directory;

    public async Task SnapshotAsync(RecordingResult recording, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        string? staging = null;
        try
        {
            Directory.CreateDirectory(directory);
            var path = PathFor(recording.StartedAt);
            // The staging name ends in .tmp rather than .json, so RecoverAsync's *.json
            // enumeration never picks up a half-written file.
            staging = $"{path}.{Guid.NewGuid():N}.tmp";
            var snapshot = new Snapshot(recording.StartedAt, recording.EndedAt, recording.Captions, recording.Translations, recording.Error?.Message);
            await File.WriteAllTextAsync(staging, System.Text.Json.JsonSerializer.Serialize(snapshot), cancellationToken);
            // Overwriting replaces the earlier snapshot of the same recording in one step, so
            // repeated snapshots keep a single file per session.
            File.Move(staging, path, overwrite: true);
        }
        finally
        {
            // A staging file remains here only when the write or move failed or was cancelled;
            // after a successful move the staging path no longer exists.
            if (staging is not null && File.Exists(staging)) File.Delete(staging);
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<RecordingResult>> RecoverAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (!Directory.Exists(directory)) return [];
            var results = new List<RecordingResult>();
            foreach (var file in Directory.EnumerateFiles(directory, "*.json"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var snapshot = System.Text.Json.JsonSerializer.Deserialize<Snapshot>(await File.ReadAllTextAsync(file, cancellationToken));
                    // Snapshots without captions are skipped but left on disk, and files that fail
                    // to parse are skipped by the JsonException handler.
                    if (snapshot is not null && snapshot.Captions.Count > 0)
                        results.Add(new RecordingResult(snapshot.StartedAt, snapshot.EndedAt, snapshot.Captions, new IOException(snapshot.Error ?? "Recovered after an interrupted recording. The last turn may be incomplete."), snapshot.Translations));
                }
                catch (System.Text.Json.JsonException) { }
            }
            // Enumeration order is not defined, so results are sorted by start time, oldest first.
            return results.OrderBy(r => r.StartedAt).ToArray();
        }
        finally { _gate.Release(); }
    }

    public async Task DeleteAsync(DateTimeOffset startedAt, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try { File.Delete(PathFor(startedAt)); }
        finally { _gate.Release(); }
    }

    public Task DeleteAsync(RecordingResult recording, CancellationToken cancellationToken = default) => DeleteAsync(recording.StartedAt, cancellationToken);
    /// <summary>
    /// UtcTicks makes two offsets for the same instant, such as 10:00+02:00 and 08:00Z, map to the
    /// same file.
    /// </summary>
    private string PathFor(DateTimeOffset date) => Path.Combine(directory, $"session-{date.UtcTicks}.json");
    private sealed record Snapshot(DateTimeOffset StartedAt, DateTimeOffset EndedAt, IReadOnlyList<CaptionUpdate> Captions, IReadOnlyList<CaptionTranslation>? Translations, string? Error);
}
