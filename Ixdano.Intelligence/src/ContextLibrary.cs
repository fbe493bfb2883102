/*
 * Keeps an in-memory list of folder entries mirrored to a JSON file, loaded lazily on first use
 * and rewritten after every change. The gate semaphore guards both that list and the file. Every
 * public method that reads or changes the list loads it first, and saves while still holding gate.
 * The indexing semaphore lets only one IndexAsync or ForgetAsync run at a time, and ForgetAsync
 * always takes it before gate. SearchAsync works on a snapshot taken through ListAsync, so scoring
 * and budgeting run without holding either lock.
 */
using System.ComponentModel;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ixdano.Intelligence;

public sealed partial class ContextLibrary
{
    private MeetingNotesService notesService;
    /// <summary>
    /// Resolved to an absolute path at construction, so a relative directory is fixed against the
    /// working directory of that moment.
    /// </summary>
    private readonly string storagePath;
    private readonly SemaphoreSlim gate;
    private readonly SemaphoreSlim indexing;
    /// <summary>
    /// Null until the first LoadAsync, and reset to null when a load finds invalid entries, so the
    /// next call reads the file again.
    /// </summary>
    private List<ContextMemory>? memories;

    public ContextLibrary(string storageDirectory, MeetingNotesService notesService)
    {
        this.notesService = notesService;
        storagePath = Path.Combine(Path.GetFullPath(storageDirectory), "library.json");
        gate = new SemaphoreSlim(1);
        indexing = new SemaphoreSlim(1);
    }

    public async Task<IReadOnlyList<ContextMemory>> ListAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await LoadAsync(cancellationToken).ConfigureAwait(false);
            // Copies the list so callers keep a stable snapshot after later adds or removals.
            return Array.AsReadOnly(memories!.ToArray());
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<ContextMemory> AddFolderAsync(string folderPath, CancellationToken cancellationToken = default)
    {
        // Canonicalises on the thread pool before taking gate, so slow file-system work does not
        // block other library calls.
        string root = await Task.Run(() => SafeContextFiles.CanonicalRoot(folderPath), cancellationToken).ConfigureAwait(false);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await LoadAsync(cancellationToken).ConfigureAwait(false);
            // Matching ignores case only on Windows. Adding a folder that is already present
            // returns the saved entry instead of creating a second one.
            ContextMemory? existing = memories!.FirstOrDefault(memory => string.Equals(memory.FolderPath, root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
            if (existing is not null)
            {
                return existing;
            }
            ContextMemory memory = new(Guid.NewGuid(), Path.GetFileName(root), root, true, DateTimeOffset.UtcNow, Array.Empty<ContextFileMemory>(), "Not indexed", null, 0, 0, 0);
            memories.Add(memory);
            await SaveAsync(cancellationToken).ConfigureAwait(false);
            return memory;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task SetEnabledAsync(Guid id, bool enabled, CancellationToken cancellationToken = default)
    {
        await UpdateAsync(id, memory => memory with { IsEnabled = enabled }, cancellationToken).ConfigureAwait(false);
    }

    public async Task ForgetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Waiting on indexing first means an entry is never removed while an index run holds that
        // semaphore.
        await indexing.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await LoadAsync(cancellationToken).ConfigureAwait(false);
                memories!.RemoveAll(memory => memory.Id == id);
                await SaveAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        }
        finally
        {
            indexing.Release();
        }
    }

    public async Task<ContextMemory> IndexAsync(Guid id, IProgress<ContextIndexProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        await indexing.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Task.Run gets CancellationToken.None, so the work always starts and indexing is
            // released only after it finishes. The caller's token is still handed to the work
            // itself.
            return await Task.Run(() => IndexCoreAsync(id, progress, cancellationToken), CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            indexing.Release();
        }
    }

    public async Task<IReadOnlyList<ContextMatch>> SearchAsync(string query, int maxResults = 8, int maxCharacters = 10000, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxResults, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxCharacters, 1);
        IReadOnlyList<ContextMemory> snapshot = await ListAsync(cancellationToken).ConfigureAwait(false);
        return await Task.Run<IReadOnlyList<ContextMatch>>(() =>
        {
            // Terms are lowercase runs of two or more letters, digits or underscores. A query with
            // none of these returns no matches.
            HashSet<string> terms = Words(query).ToHashSet(StringComparer.Ordinal);
            if (terms.Count == 0)
            {
                return Array.Empty<ContextMatch>();
            }
            List<ContextMatch> candidates = [];
            foreach (ContextMemory memory in snapshot.Where(memory => memory.IsEnabled))
            {
                try
                {
                    // A folder is skipped when its stored path no longer canonicalises to itself,
                    // or cannot be resolved at all.
                    if (!string.Equals(SafeContextFiles.CanonicalRoot(memory.FolderPath), memory.FolderPath, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                    {
                        continue;
                    }
                }
                catch (Exception error) when (IsFileError(error))
                {
                    continue;
                }
                foreach (ContextFileMemory file in memory.Files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        string path = SafeContextFiles.SafePath(memory.FolderPath, file.RelativePath);
                        FileInfo info = new(path);
                        // Files whose size or write time differ from what was indexed are left
                        // out, so stale summaries are not offered.
                        if (!info.Exists || info.Length != file.ByteCount || info.LastWriteTimeUtc != file.ModifiedAt.UtcDateTime)
                        {
                            continue;
                        }
                        string[] words = Words(file.Summary).ToArray();
                        HashSet<string> pathTerms = Words(file.RelativePath).ToHashSet(StringComparer.Ordinal);
                        // Each query term adds 3 if it appears in the relative path, plus ln(1 +
                        // its occurrences in the summary). Example: for the query "budget report",
                        // the path finance/budget.txt and a summary mentioning budget twice,
                        // budget gives 3 + ln 3 ≈ 4.10 and report gives 0, for a total of ≈ 4.10.
                        double score = terms.Sum(term => (pathTerms.Contains(term) ? 3d : 0d) + Math.Log(1 + words.Count(word => word == term)));
                        if (score > 0d)
                        {
                            candidates.Add(new ContextMatch(memory.Id, memory.Name, path, file.RelativePath, file.Summary, file.IsPartial, file.UpdatedAt, score));
                        }
                    }
                    catch (Exception error) when (IsFileError(error))
                    {
                    }
                }
            }
            List<ContextMatch> selected = [];
            int remaining = maxCharacters;
            // Highest score comes first, and ties fall back to ordinal relative-path order so
            // results are deterministic.
            foreach (ContextMatch candidate in candidates.OrderByDescending(candidate => candidate.Score).ThenBy(candidate => candidate.RelativePath, StringComparer.Ordinal))
            {
                // Each pick costs its summary, path and folder-name lengths plus 64. Candidates
                // that are too large are skipped rather than ending the loop, so a smaller later
                // one can still fit. With 10000 allowed, a 9000-character summary, a 20-character
                // path and a 10-character name cost 9094, leaving 906.
                int cost = candidate.Summary.Length + candidate.RelativePath.Length + candidate.FolderName.Length + 64;
                if (cost <= remaining)
                {
                    selected.Add(candidate);
                    remaining -= cost;
                    if (selected.Count >= maxResults)
                    {
                        break;
                    }
                }
            }
            return selected.AsReadOnly();
        }, cancellationToken).ConfigureAwait(false);
    }

    private async Task<ContextMemory> UpdateAsync(Guid id, Func<ContextMemory, ContextMemory> update, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await LoadAsync(cancellationToken).ConfigureAwait(false);
            int index = memories!.FindIndex(memory => memory.Id == id);
            if (index < 0)
            {
                // Raised when the entry was removed, for example by ForgetAsync, after the caller
                // got its id.
                throw new KeyNotFoundException("The context folder is no longer in the library.");
            }
            // The record is replaced rather than changed in place, and the new one is saved before
            // gate is released.
            ContextMemory result = memories[index] = update(memories[index]);
            await SaveAsync(cancellationToken).ConfigureAwait(false);
            return result;
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        if (memories is not null)
        {
            return;
        }
        if (!File.Exists(storagePath))
        {
            memories = [];
            return;
        }
        await using FileStream stream = File.OpenRead(storagePath);
        List<ContextMemory>? loaded = await JsonSerializer.DeserializeAsync<List<ContextMemory>>(stream, (JsonSerializerOptions?)null, cancellationToken).ConfigureAwait(false);
        // A JSON null leaves memories unset and throws. Nothing is written here, so the file on
        // disk stays as it was.
        memories = loaded ?? throw new InvalidDataException("The context library could not be read. Its existing file has not been replaced.");
        if (memories.Any(memory => memory is null || memory.Id == Guid.Empty || string.IsNullOrWhiteSpace(memory.FolderPath) || string.IsNullOrWhiteSpace(memory.Name) || memory.Files is null
            || memory.Files.Any(file => file is null || string.IsNullOrWhiteSpace(file.RelativePath) || file.ByteCount < 0L || string.IsNullOrWhiteSpace(file.Fingerprint) || string.IsNullOrWhiteSpace(file.Summary))))
        {
            // Cleared so invalid data is never cached and the next call retries the read.
            memories = null;
            throw new InvalidDataException("The context library contains invalid entries.");
        }
        // File lists become read-only copies, and an entry saved with status Indexing shows as
        // Paused after a reload.
        memories = memories.Select(memory => memory with { Files = Array.AsReadOnly(memory.Files.ToArray()), Status = memory.Status == "Indexing" ? "Paused" : memory.Status }).ToList();
    }

    private Task SaveAsync(CancellationToken cancellationToken) => Persistence.SaveJsonAsync(storagePath, memories, cancellationToken);

    /// <summary>
    /// Only these exception types count as unreadable files or folders and are skipped during
    /// search; anything else propagates.
    /// </summary>
    private static bool IsFileError(Exception error) => error is IOException or UnauthorizedAccessException or DecoderFallbackException or Win32Exception;

    private static IEnumerable<string> Words(string text) => Regex.Matches(text.ToLowerInvariant(), "[\\p{L}\\p{N}_]{2,}").Select(match => match.Value);
}
