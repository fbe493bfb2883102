/*
 * Tests ContextLibrary from end to end. It adds a folder once even when the path is written
 * differently, indexes its text files into summaries through MeetingNotesService, searches them,
 * and reuses summaries of unchanged files on a later run. It also covers disabling and forgetting
 * a folder, pausing on cancel with the progress made so far persisted, refusing relative paths
 * that leave the root, and leaving a malformed library file untouched. Each test works in its own
 * temporary directory, which Dispose deletes. The class shares the fixture's local model runtime,
 * except one test that uses a scripted runtime.
 */
using System.Text.Json;
using Ixdano.Intelligence;
using Ixdano.Tests.Intelligence;

namespace Ixdano.Tests.Context;

public sealed class ContextLibraryTests(IntelligenceLlamaFixture fixture) : IClassFixture<IntelligenceLlamaFixture>, IDisposable
{
    private readonly DirectoryInfo directory = Directory.CreateTempSubdirectory("ixdano-context-");

    public void Dispose() => directory.Delete(recursive: true);

    [Fact]
    public async Task FolderIsIndexedSearchedRefreshedDisabledAndForgotten()
    {
        string folder = directory.CreateSubdirectory("docs").FullName;
        string roadmap = Path.Combine(folder, "roadmap.md");
        await File.WriteAllTextAsync(Path.Combine(folder, "budget.txt"), "Quarterly figures for travel.");
        await File.WriteAllTextAsync(roadmap, "Budget review in spring.");
        await File.WriteAllBytesAsync(Path.Combine(folder, "photo.png"), [137, 80, 78, 71]);
        var library = new ContextLibrary(Path.Combine(directory.FullName, "library"), new MeetingNotesService(fixture.Runtime));
        async Task<string[]> Search(string query) => [.. (await library.SearchAsync(query)).Select(match => match.RelativePath)];

        ContextMemory added = await library.AddFolderAsync(folder);
        // A trailing separator must resolve to the same memory, not a second one.
        Assert.Equal(added.Id, (await library.AddFolderAsync(folder + Path.DirectorySeparatorChar)).Id);
        Assert.Single(await library.ListAsync());

        var progress = new ContextProgressLog();
        ContextMemory indexed = await library.IndexAsync(added.Id, progress);
        // The PNG counts as one skipped entry, not as a failed file, so only the two text files
        // are indexed.
        Assert.Equal(("Indexed", 2, 2, 0, 1), (indexed.Status, indexed.Files.Count, indexed.TotalFiles, indexed.FailedFiles, indexed.SkippedEntries));
        // One report comes per file, and none reuses a summary on the first run.
        Assert.Equal([(1, 0), (2, 0)], progress.Reports.Select(report => (report.Completed, report.Reused)));
        Assert.Equal(["budget.txt", "roadmap.md"], await Search("budget"));
        Assert.Equal(["roadmap.md"], await Search("spring"));

        await library.IndexAsync(added.Id, progress);
        // Unchanged files keep their summaries, so all 2 are reused.
        Assert.Equal(2, progress.Reports[^1].Reused);

        await File.WriteAllTextAsync(roadmap, "Budget review moved to autumn.");
        // Once roadmap.md is rewritten, search must stop returning it even before the library is
        // indexed again.
        Assert.Equal(["budget.txt"], await Search("budget"));
        await library.IndexAsync(added.Id, progress);
        // Only budget.txt is unchanged, so 1 summary is reused and roadmap.md is summarized again.
        Assert.Equal(1, progress.Reports[^1].Reused);
        Assert.Equal(["roadmap.md"], await Search("autumn"));

        await library.SetEnabledAsync(added.Id, false);
        Assert.Empty(await Search("budget"));
        await library.ForgetAsync(added.Id);
        Assert.Empty(await library.ListAsync());
    }

    [Fact]
    public async Task FailedSummaryIsCountedAndCancelPausesWithTheSummariesSoFar()
    {
        string folder = directory.CreateSubdirectory("notes").FullName;
        foreach (string name in (string[])["a.txt", "b.txt", "c.txt"])
        {
            await File.WriteAllTextAsync(Path.Combine(folder, name), "Text of " + name);
        }
        using var cancellation = new CancellationTokenSource();
        string storage = Path.Combine(directory.FullName, "library");
        var library = new ContextLibrary(storage, new MeetingNotesService(new ContextScriptedRuntime(cancellation)));
        ContextMemory added = await library.AddFolderAsync(folder);

        // The scripted runtime cancels this token once it reaches c.txt, the third file.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => library.IndexAsync(added.Id, null, cancellation.Token));

        // A fresh library over the same storage reads what the cancelled run saved. b.txt counts
        // as failed, and only a.txt's summary was kept.
        ContextMemory paused = Assert.Single(await new ContextLibrary(storage, new MeetingNotesService(fixture.Runtime)).ListAsync());
        Assert.Equal(("Paused", 1, 3), (paused.Status, paused.FailedFiles, paused.TotalFiles));
        Assert.Equal("a.txt", Assert.Single(paused.Files).RelativePath);
    }

    [Theory]
    [InlineData("../outside.txt")]
    [InlineData("inner/../../outside.txt")]
    [InlineData("/etc/passwd")]
    public void RelativePathThatEscapesTheRootIsRefused(string relativePath)
    {
        string root = SafeContextFiles.CanonicalRoot(directory.CreateSubdirectory("root").FullName);

        // Each case climbs above the root or is absolute, while a path that stays inside resolves
        // under the canonical root.
        Assert.Throws<UnauthorizedAccessException>(() => SafeContextFiles.SafePath(root, relativePath));
        Assert.Equal(Path.Combine(root, "inner", "kept.txt"), SafeContextFiles.SafePath(root, Path.Combine("inner", "kept.txt")));
    }

    [Fact]
    public async Task LibraryFileWithInvalidEntriesIsRefusedAndLeftUntouched()
    {
        string storage = directory.CreateSubdirectory("library").FullName;
        string file = Path.Combine(storage, "library.json");
        string json = $$"""[{"Id":"{{Guid.NewGuid()}}","Name":"docs","FolderPath":{{JsonSerializer.Serialize(directory.FullName)}},"IsEnabled":true,"UpdatedAt":"2026-01-01T00:00:00+00:00","Files":[{"RelativePath":"a.txt","ByteCount":1,"ModifiedAt":"2026-01-01T00:00:00+00:00","Fingerprint":"AB","Summary":" ","UpdatedAt":"2026-01-01T00:00:00+00:00","IsPartial":false}]}]""";
        await File.WriteAllTextAsync(file, json);
        var library = new ContextLibrary(storage, new MeetingNotesService(fixture.Runtime));

        await Assert.ThrowsAsync<InvalidDataException>(() => library.ListAsync());
        await Assert.ThrowsAsync<InvalidDataException>(() => library.AddFolderAsync(directory.CreateSubdirectory("other").FullName));
        // The file must keep its exact bytes, so the refused AddFolderAsync wrote nothing.
        Assert.Equal(json, await File.ReadAllTextAsync(file));
    }

    private sealed class ContextProgressLog : IProgress<ContextIndexProgress>
    {
        public List<ContextIndexProgress> Reports { get; } = [];

        public void Report(ContextIndexProgress value) => Reports.Add(value);
    }

    /// <summary>
    /// Summarizes a.txt, answers b.txt with thinking output the service refuses, and cancels the
    /// run when asked about c.txt.
    /// </summary>
    private sealed class ContextScriptedRuntime(CancellationTokenSource cancellation) : ILocalTextRuntime
    {
        public Task<int> CountPromptTokensAsync(LocalTextRequest request, CancellationToken cancellationToken = default) => Task.FromResult(1);

        public Task<string> GenerateAsync(LocalTextRequest request, CancellationToken cancellationToken = default)
        {
            string prompt = request.Messages[^1].Content;
            // Asking about c.txt cancels the test's source, then throws if the token passed in is
            // already cancelled.
            if (prompt.Contains("c.txt", StringComparison.Ordinal))
            {
                cancellation.Cancel();
                cancellationToken.ThrowIfCancellationRequested();
            }
            return Task.FromResult(prompt.Contains("b.txt", StringComparison.Ordinal) ? "<think>" : "A short file summary.");
        }
    }
}
