/*
 * Indexing for ContextLibrary: walks one folder's supported text files, keeps the saved summary of
 * every file whose fingerprint is unchanged, and summarizes the rest through MeetingNotesService.
 * The entry reads "Indexing" while this runs and is saved after every file, so a reload after a
 * crash shows it as Paused with the summaries made so far.
 */
namespace Ixdano.Intelligence;

public sealed partial class ContextLibrary
{
    private async Task<ContextMemory> IndexCoreAsync(Guid id, IProgress<ContextIndexProgress>? progress, CancellationToken token)
    {
        ContextMemory memory = await UpdateAsync(id, memory => memory with { Status = "Indexing", Error = null }, token).ConfigureAwait(false);
        // Saved summaries not yet visited stay in the entry until the walk ends, so a paused or
        // failed run keeps them.
        Dictionary<string, ContextFileMemory> pending = memory.Files.ToDictionary(file => file.RelativePath, StringComparer.Ordinal);
        List<ContextFileMemory> files = [];
        int total = 0, reused = 0, failed = 0, skipped = 0;
        IReadOnlyList<ContextFileMemory> Current() => [.. files, .. pending.Values];
        ContextMemory Counted(ContextMemory stored, IReadOnlyList<ContextFileMemory> list, string status, string? error) =>
            stored with { Files = list, Status = status, Error = error, UpdatedAt = DateTimeOffset.UtcNow, TotalFiles = total, FailedFiles = failed, SkippedEntries = skipped };
        try
        {
            string root = SafeContextFiles.CanonicalRoot(memory.FolderPath);
            if (!string.Equals(root, memory.FolderPath, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            {
                throw new IOException("The context folder has moved or is now reached through a link.");
            }
            IReadOnlyList<string> paths = SafeContextFiles.ListFiles(root, out skipped);
            total = paths.Count;
            for (int index = 0; index < paths.Count; index++)
            {
                token.ThrowIfCancellationRequested();
                pending.Remove(paths[index], out ContextFileMemory? saved);
                ContextFileInput? input = null;
                try
                {
                    input = SafeContextFiles.ReadFile(root, paths[index]);
                }
                catch (Exception error) when (IsFileError(error))
                {
                }
                if (input is null || string.IsNullOrWhiteSpace(input.Text))
                {
                    skipped++;
                }
                else if (saved is not null && saved.Fingerprint == input.Fingerprint)
                {
                    // Same content: the summary is kept, with the size and time search checks.
                    files.Add(saved with { ByteCount = input.ByteCount, ModifiedAt = input.ModifiedAt, IsPartial = input.IsPartial });
                    reused++;
                }
                else
                {
                    try
                    {
                        string summary = await notesService.SummarizeFileAsync(input.RelativePath, input.Text, input.IsPartial, token).ConfigureAwait(false);
                        files.Add(new ContextFileMemory(input.RelativePath, input.ByteCount, input.ModifiedAt, input.Fingerprint, summary, DateTimeOffset.UtcNow, input.IsPartial));
                    }
                    catch (Exception error) when (error is ModelOutputException or ModelContextException)
                    {
                        failed++;
                    }
                }
                await UpdateAsync(id, stored => Counted(stored, Current(), "Indexing", null), token).ConfigureAwait(false);
                progress?.Report(new ContextIndexProgress(id, paths[index], index + 1, total, reused, failed, skipped));
            }
            // Saved files that were not found again are dropped.
            return await UpdateAsync(id, stored => Counted(stored, files.AsReadOnly(), "Indexed", null), CancellationToken.None).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            await UpdateAsync(id, stored => Counted(stored, Current(), "Paused", null), CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        catch (Exception error)
        {
            return await UpdateAsync(id, stored => Counted(stored, Current(), "Failed", error.Message), CancellationToken.None).ConfigureAwait(false);
        }
    }
}
