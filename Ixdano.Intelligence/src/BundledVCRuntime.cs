/*
 * Copies the packaged C++ runtime DLLs from the application's native\vc-runtime folder into the
 * executable's folder. StageAsync validates a JSON manifest. It then reads and hashes every listed
 * file into memory before writing anything, so one bad file stops the run before any file is
 * written. Each target is written through a temporary file that is then moved over it, and targets
 * whose length and SHA-256 already match are skipped. EnsureNotLinked guards each path before use,
 * and a semaphore lets only one run proceed at a time.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using static System.IO.Path;

namespace Ixdano.Intelligence;

internal static partial class BundledVCRuntime
{
    /// <summary>
    /// Each of these names must appear in the manifest, compared case-insensitively; the manifest
    /// may list more.
    /// </summary>
    internal static readonly string[] RequiredFiles = ["msvcp140.dll", "vcruntime140.dll", "vcruntime140_1.dll"];
    /// <summary>
    /// Count of one makes concurrent callers wait; the outer finally releases it even when staging
    /// throws.
    /// </summary>
    private static readonly SemaphoreSlim Staging = new(1, 1);

    private sealed record RuntimeManifest(int FormatVersion, string Architecture, List<RuntimeFile> Files);
    private sealed record RuntimeFile(string Name, long Length, string Sha256);

    internal static async Task StageAsync(string applicationDirectory, string executablePath, CancellationToken cancellationToken)
    {
        await Staging.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var source = Combine(GetFullPath(applicationDirectory), "native", "vc-runtime");
            var destination = GetDirectoryName(GetFullPath(executablePath));
            EnsureNotLinked(source);
            EnsureNotLinked(destination!);
            EnsureNotLinked(executablePath);
            var manifestPath = Combine(source, "manifest.json");
            EnsureNotLinked(manifestPath);
            // The 64 KiB cap is enforced before the manifest is loaded into memory.
            if (!File.Exists(manifestPath) || new FileInfo(manifestPath).Length > 64 * 1024)
                throw new InvalidDataException("The app-local C++ runtime is missing. Reinstall the complete Ixdano Windows package.");
            var manifestBytes = await File.ReadAllBytesAsync(manifestPath, cancellationToken).ConfigureAwait(false);
            var manifest = JsonSerializer.Deserialize<RuntimeManifest>(manifestBytes, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Example: three entries of 1 MiB each pass, but an entry over 64 MiB, a 63-character
            // hash, or two names differing only in case fail; the lengths are summed as long and
            // the total is capped at 64 MiB.
            bool valid = manifest is { FormatVersion: 1, Architecture: "x64", Files: { Count: >= 3 and <= 32 } files }
                && !files.Any(file => file is null || file.Name is null || !RuntimeFileName().IsMatch(file.Name) || file.Length is < 1 or > 64 * 1024 * 1024
                    || file.Sha256 is null || file.Sha256.Length != 64 || !file.Sha256.All(Uri.IsHexDigit))
                && files.Select(file => file.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() == files.Count
                && !RequiredFiles.Any(name => !files.Any(file => string.Equals(file.Name, name, StringComparison.OrdinalIgnoreCase)))
                && files.Sum(file => file.Length) <= 64L * 1024 * 1024;
            if (!valid) throw new InvalidDataException("The packaged C++ runtime manifest is invalid. Reinstall the complete Ixdano Windows package.");

            var verified = new List<(RuntimeFile File, byte[] Bytes)>();
            foreach (var file in manifest!.Files)
            {
                var sourcePath = Combine(source, file.Name);
                EnsureNotLinked(sourcePath);
                if (!File.Exists(sourcePath) || new FileInfo(sourcePath).Length != file.Length)
                    throw new InvalidDataException($"The packaged C++ runtime is incomplete: {file.Name}.");
                var bytes = await File.ReadAllBytesAsync(sourcePath, cancellationToken).ConfigureAwait(false);
                // The length is checked again on the bytes actually read, since the file may
                // change after the FileInfo check.
                if (bytes.LongLength != file.Length || !string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"The packaged C++ runtime failed verification: {file.Name}.");
                verified.Add((file, bytes));
            }

            foreach (var (file, bytes) in verified)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var target = Combine(destination!, file.Name);
                EnsureNotLinked(target);
                // A target that already matches is left alone, so a repeated run writes nothing.
                if (Matches(target, file)) continue;
                // The temporary file sits beside the target so the move is a rename within one
                // folder; CreateNew throws rather than reuse an existing name.
                var temporary = Combine(destination!, $".ixdano-crt-{Guid.NewGuid():N}.tmp");
                try
                {
                    await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous))
                    {
                        await output.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                        // Bytes reach the disk before the rename exposes them under the runtime
                        // name.
                        output.Flush(flushToDisk: true);
                    }
                    // Checked again because a link could appear while the temporary file was being
                    // written.
                    EnsureNotLinked(destination!);
                    EnsureNotLinked(target);
                    // A failed move is ignored only if the target already holds the expected
                    // bytes; otherwise the IOException propagates after the finally deletes the
                    // temporary file.
                    try { File.Move(temporary, target, overwrite: true); }
                    catch (IOException) when (Matches(target, file)) { }
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
        }
        finally { Staging.Release(); }
    }

    private static bool Matches(string path, RuntimeFile file)
    {
        if (!File.Exists(path) || new FileInfo(path).Length != file.Length) return false;
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return string.Equals(Convert.ToHexString(SHA256.HashData(input)), file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static void EnsureNotLinked(string path)
    {
        var full = GetFullPath(path);
        // Walks up to the root, where GetDirectoryName returns null; components that don't exist
        // yet, such as an unwritten target, are skipped.
        for (var current = full; current is not null; current = GetDirectoryName(current))
        {
            if (!File.Exists(current) && !Directory.Exists(current)) continue;
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("C++ runtime files and their parent directories must not be links or reparse points.");
        }
    }

    /// <summary>
    /// Allows only these base names, optionally with an underscore suffix of letters, digits and
    /// underscores, as in vcruntime140_1.dll.
    /// </summary>
    [GeneratedRegex(@"^(?:msvcp140(?:_[a-zA-Z0-9_]+)?|vcruntime140(?:_[a-zA-Z0-9_]+)?|vccorlib140|concrt140)\.dll$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RuntimeFileName();
}
