/*
 * Read-only access to an approved context folder. CanonicalRoot fixes the folder's final path and
 * refuses a folder that is itself a link, SafePath keeps every relative path inside that root, and
 * ListFiles and ReadFile give the indexer the supported text files as ContextFileInput snapshots.
 * Failures surface as IOException, UnauthorizedAccessException or DecoderFallbackException, the
 * types ContextLibrary treats as unreadable entries.
 */
using System.Security.Cryptography;
using System.Text;

namespace Ixdano.Intelligence;

internal static class SafeContextFiles
{
    /// <summary>Text beyond this many bytes is left out and the file is marked partial.</summary>
    private const int MaximumTextBytes = 128 * 1024;

    private static readonly HashSet<string> TextExtensions = new(
        [".txt", ".md", ".markdown", ".rst", ".csv", ".tsv", ".json", ".xml", ".yaml", ".yml", ".toml", ".ini", ".log",
         ".html", ".htm", ".css", ".cs", ".py", ".js", ".ts", ".java", ".c", ".h", ".cpp", ".hpp", ".go", ".rs", ".sql", ".sh", ".ps1"],
        StringComparer.OrdinalIgnoreCase);

    private static StringComparison PathComparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    public static string CanonicalRoot(string folderPath)
    {
        DirectoryInfo folder = new(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folderPath)));
        if (!folder.Exists)
        {
            throw new DirectoryNotFoundException("The context folder does not exist.");
        }
        if (folder.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new UnauthorizedAccessException("A link or reparse point cannot be used as a context folder.");
        }
        // Links among the parent folders are followed, so the root is the folder's final path.
        return folder.Parent is null ? folder.FullName : Path.Combine(FinalPath(folder.Parent), folder.Name);
    }

    public static string SafePath(string root, string relativePath)
    {
        string path = Path.GetFullPath(Path.Combine(root, relativePath));
        if (!path.StartsWith(Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar, PathComparison))
        {
            throw new UnauthorizedAccessException("The context file is outside its folder.");
        }
        return path;
    }

    /// <summary>
    /// Lists the supported text files under root in ordinal order of their relative paths. Links,
    /// other files and folders that cannot be read are left out and counted in skipped; hidden and
    /// system entries are not listed.
    /// </summary>
    public static IReadOnlyList<string> ListFiles(string root, out int skipped)
    {
        skipped = 0;
        List<string> files = [];
        Stack<string> folders = new([root]);
        EnumerationOptions options = new() { IgnoreInaccessible = false };
        while (folders.Count > 0)
        {
            FileSystemInfo[] entries;
            try
            {
                entries = new DirectoryInfo(folders.Pop()).GetFileSystemInfos("*", options);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                skipped++;
                continue;
            }
            foreach (FileSystemInfo entry in entries)
            {
                if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    skipped++;
                }
                else if (entry is DirectoryInfo)
                {
                    folders.Push(entry.FullName);
                }
                else if (TextExtensions.Contains(entry.Extension))
                {
                    files.Add(Path.GetRelativePath(root, entry.FullName));
                }
                else
                {
                    skipped++;
                }
            }
        }
        files.Sort(StringComparer.Ordinal);
        return files;
    }

    /// <summary>
    /// Reads one file as strict UTF-8. The fingerprint is the SHA-256 of all its bytes, while the
    /// text keeps only the first MaximumTextBytes.
    /// </summary>
    public static ContextFileInput ReadFile(string root, string relativePath)
    {
        FileInfo info = new(SafePath(root, relativePath));
        if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new UnauthorizedAccessException("A link cannot be read as a context file.");
        }
        long byteCount = info.Length;
        DateTimeOffset modifiedAt = new(info.LastWriteTimeUtc);
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] kept = new byte[MaximumTextBytes];
        byte[] buffer = new byte[81920];
        int keptCount = 0;
        bool isPartial = false;
        using (FileStream stream = info.OpenRead())
        {
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                hash.AppendData(buffer, 0, read);
                int take = Math.Min(read, kept.Length - keptCount);
                Array.Copy(buffer, 0, kept, keptCount, take);
                keptCount += take;
                isPartial |= take < read;
            }
        }
        // A cut file is decoded without flushing, so a character split at the cap is dropped
        // rather than refused as invalid.
        Decoder decoder = new UTF8Encoding(false, true).GetDecoder();
        char[] text = new char[decoder.GetCharCount(kept, 0, keptCount, !isPartial)];
        decoder.GetChars(kept, 0, keptCount, text, 0, !isPartial);
        return new ContextFileInput(relativePath, byteCount, modifiedAt, Convert.ToHexString(hash.GetHashAndReset()), new string(text), isPartial);
    }

    private static string FinalPath(DirectoryInfo folder)
    {
        string path = folder.Parent is null ? folder.FullName : Path.Combine(FinalPath(folder.Parent), folder.Name);
        FileSystemInfo? target = new DirectoryInfo(path).ResolveLinkTarget(true);
        return target is null ? path : FinalPath(new DirectoryInfo(target.FullName));
    }
}
