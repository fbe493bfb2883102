/*
 * Downloads, checks and unpacks local model packages described by a fixed catalog, one folder per
 * model id under a chosen directory. PrepareAsync streams the package to a temporary file, checks
 * its byte count and SHA-256 against the definition, unpacks it into a staging folder, confirms
 * the required files and only then moves the result into place. IsReady, InspectAsync and
 * DeleteAsync work from the same folder layout. PrepareAsync and DeleteAsync share a per-id gate,
 * so work on one model runs one call at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;

namespace Ixdano.Services;

public sealed record ModelDownloadProgress(string Id, string Stage, long BytesReceived, long? TotalBytes)
{
    /// <summary>
    /// Null when the total is unknown or zero; otherwise received over total, clamped to 0..1, so 3
    /// of 4 bytes gives 0.75 and an overshoot still gives 1.
    /// </summary>
    public double? Fraction => TotalBytes is > 0 ? Math.Clamp((double)BytesReceived / TotalBytes.Value, 0, 1) : null;
}

public sealed record ModelStorageEntry(string Id, string Name, long Bytes, bool IsReady, string Directory);
/// <summary>
/// Built-in list of models with their download address, expected size and checksum, packaging and
/// the files that must exist once unpacked.
/// </summary>
public static class ModelCatalog
{
    /// <summary>
    /// Throws ArgumentException for an id not in Items; SingleOrDefault also throws if two items
    /// share an id.
    /// </summary>
    public static ModelDefinition Get(string id) => Items.SingleOrDefault(m => m.Id == id) ?? throw new ArgumentException("Unknown model.", nameof(id));
    /// <summary>
    /// The archive unpacks into a folder with the same name as the file stem, so root serves both
    /// in the address and as ArchiveRoot. The entry point "." makes the model folder itself the
    /// entry point, and four files must be present.
    /// </summary>
    private static ModelDefinition Speech(string id, string name, string description, string ms, long size, string hash)
    {
        var root = $"sherpa-onnx-nemotron-3.5-asr-streaming-0.6b-{ms}ms-int8-2026-06-11";
        return new(id, name, description, ModelKind.Speech, size, ".", $"https://github.com/k2-fsa/sherpa-onnx/releases/download/asr-models/{root}.tar.bz2", hash,
          ModelPackage.TarBzip2, root, "encoder.int8.onnx","decoder.int8.onnx","joiner.int8.onnx","tokens.txt");
    }
    /// <summary>
    /// A single-file model that needs no unpacking: the file name is its entry point and its only
    /// required file.
    /// </summary>
    private static ModelDefinition Gguf(string id, string name, string description, ModelKind kind, string repo, string revision, string file, long size, string hash)
        => new(id, name, description, kind, size, file, $"https://huggingface.co/{repo}/resolve/{revision}/{file}", hash, ModelPackage.File, null, file);
    public static IReadOnlyList<ModelDefinition> Items { get; } =
    [
      Speech("nemotron-fast","Nemotron · Low latency","160 ms chunks · more CPU work","160",475_273_363,"a81909a1780d84cff16d73c15e13e67d9d81d8839faf14870d507d8499f7a61a"),
      Speech("nemotron-accurate","Nemotron · CPU efficient","1120 ms chunks · recommended for CPU","1120",475_276_334,"adbdd5e9fef87300c37cebfcfc4f1ebe56845c860c8a760af0a1dd65ce9beed3"),
      Speech("nemotron-balanced","Nemotron · Balanced","560 ms streaming chunks; compatible with the prototype","560",475_271_763,"c6bf5e0df765f9d5b43bc9e0536d4b4b3e7d40bdf5ecf13e45f134c51c05ae3a"),
      Gguf("translation-4b","TranslateGemma 4B","Local text translation · smaller download", ModelKind.Translation,"mradermacher/translategemma-4b-it-GGUF","d37868f759d2f817a43d28dd80cf9f982ffa62fd","translategemma-4b-it.Q4_K_M.gguf",2_489_909_760,"81200d03e843d2ec1ece6eeafe7d13cb6e5211e1fcd336ade55790b683a08330"),
      Gguf("translation-12b","TranslateGemma 12B","Local text translation · more memory required", ModelKind.Translation,"mradermacher/translategemma-12b-it-GGUF","41d7c8aa650b26791225ad9d0597e674e680da96","translategemma-12b-it.Q4_K_M.gguf",7_300_794_112,"b7aac4b4be7ab0c49b6556c29c4467e74313df7f1e95d9f9676bb2adf0afa528"),
      Gguf("notes-qwen","Qwen 3.5 4B","Local meeting notes and folder context", ModelKind.Notes,"unsloth/Qwen3.5-4B-GGUF","e87f176479d0855a907a41277aca2f8ee7a09523","Qwen3.5-4B-Q4_K_M.gguf",2_740_937_888,"00fe7986ff5f6b463e62455821146049db6f9313603938a70800d1fb69ef11a4"),
      new("llama-runtime","Local text runtime","llama.cpp b11500 · Windows x64 CPU", ModelKind.Runtime,19_483_311,"llama-server.exe","https://github.com/ggml-org/llama.cpp/releases/download/b11500/llama-b11500-bin-win-cpu-x64.zip","cbead2b8dce29312ba80e82190abe8d44a03d24daad4fbbb02dc821c430d8e4c",ModelPackage.Zip,null,"llama-server.exe"),
      new("speaker-segmentation","Speaker segmentation","Local speaker turns · pyannote 3.0", ModelKind.Speakers,6_958_444,"model.int8.onnx","https://github.com/k2-fsa/sherpa-onnx/releases/download/speaker-segmentation-models/sherpa-onnx-pyannote-segmentation-3-0.tar.bz2","24615ee884c897d9d2ba09bb4d30da6bb1b15e685065962db5b02e76e4996488",ModelPackage.TarBzip2,"sherpa-onnx-pyannote-segmentation-3-0","model.int8.onnx","LICENSE"),
      new("speaker-embedding","Speaker embeddings","Anonymous voices · NeMo TitaNet small", ModelKind.Speakers,40_257_283,"nemo_en_titanet_small.onnx","https://github.com/k2-fsa/sherpa-onnx/releases/download/speaker-recongition-models/nemo_en_titanet_small.onnx","ad4a1802485d8b34c722d2a9d04249662f2ece5d28a7a039063ca22f515a789e",ModelPackage.File,null,"nemo_en_titanet_small.onnx")
    ];
}

/// <summary>
/// Keeps one folder per model under its directory. A download and its unpacked files stay in
/// hidden paths beside that folder until size, SHA-256 and every required file check out, so a
/// cancelled or failed preparation never leaves a folder that counts as ready.
/// </summary>
public sealed class ModelManager
{
    private readonly string _directory;
    private readonly IReadOnlyList<ModelDefinition> _items;
    private readonly HttpClient _http;
    /// <summary>
    /// One gate per model id, so preparing and removing the same model never overlap.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _gates = new();

    public ModelManager(string directory, IReadOnlyList<ModelDefinition>? items = null, HttpClient? httpClient = null)
    {
        // Made absolute once so every folder derived from it is absolute, whatever the current
        // directory later becomes.
        _directory = Path.GetFullPath(directory);
        _items = items ?? ModelCatalog.Items;
        _http = httpClient ?? new HttpClient();
    }

    /// <summary>
    /// Looks the id up first, so an unknown id throws instead of producing a path.
    /// </summary>
    public string GetDirectory(string id) => Path.Combine(_directory, Get(id).Id);

    /// <summary>
    /// The definition's RelativeEntryPoint inside the model's folder; "." gives the folder itself.
    /// </summary>
    public string GetEntryPoint(string id) => Path.GetFullPath(Path.Combine(GetDirectory(id), Get(id).RelativeEntryPoint));

    /// <summary>
    /// Checks the disk synchronously and wraps the answer; a token that is already cancelled throws
    /// before the check.
    /// </summary>
    public Task<bool> IsReadyAsync(string id, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(IsReady(Get(id)));
    }

    public async Task PrepareAsync(string id, IProgress<ModelDownloadProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var model = Get(id);
        var gate = _gates.GetOrAdd(model.Id, _ => new SemaphoreSlim(1, 1));
        // Awaited before the try, so a cancelled wait never reaches the finally and never releases
        // a gate it did not take.
        await gate.WaitAsync(cancellationToken);
        // Both temporary paths sit in the same parent directory as the final folder, so the later
        // Directory.Move stays within one volume.
        var download = Path.Combine(_directory, $".{model.Id}.download");
        var staging = Path.Combine(_directory, $".{model.Id}.staging");
        try
        {
            // A model that is already ready returns here, and the finally still cleans up and
            // releases the gate.
            if (IsReady(model)) return;
            Directory.CreateDirectory(_directory);
            // Clears leftovers from an interrupted earlier run; the FileMode.CreateNew below would
            // fail if the file still existed.
            DeletePath(download);
            DeletePath(staging);
            long received = 0;
            // ResponseHeadersRead lets the body be copied in 80 KB pieces instead of being
            // buffered whole in memory.
            using (var response = await _http.GetAsync(model.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var output = new FileStream(download, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous);
                var buffer = new byte[81920];
                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    received += read;
                    // The total reported is the catalog size, not any Content-Length from the
                    // server.
                    progress?.Report(new(model.Id, "Downloading", received, model.DownloadBytes));
                }
            }

            progress?.Report(new(model.Id, "Verifying", received, model.DownloadBytes));
            // The size check comes first, so a short or oversized download fails without being
            // hashed.
            if (received != model.DownloadBytes)
                throw new InvalidDataException($"The download of {model.Name} has {received} bytes instead of {model.DownloadBytes}.");
            await using (var stream = File.OpenRead(download))
            {
                // Lowercase hex compared case-insensitively, so the catalog may store the hash in
                // either case.
                var hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken));
                if (!string.Equals(hash, model.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"The download of {model.Name} does not match its SHA-256 checksum.");
            }

            progress?.Report(new(model.Id, "Unpacking", received, model.DownloadBytes));
            Directory.CreateDirectory(staging);
            switch (model.Package)
            {
                case ModelPackage.Zip:
                    ZipFile.ExtractToDirectory(download, staging);
                    break;
                case ModelPackage.TarBzip2:
                    await using (var file = File.OpenRead(download))
                    await using (var bzip2 = new ICSharpCode.SharpZipLib.BZip2.BZip2InputStream(file))
                        await System.Formats.Tar.TarFile.ExtractToDirectoryAsync(bzip2, staging, false, cancellationToken);
                    break;
                default:
                    // Plain files are moved into staging under their entry-point name, which for
                    // single-file models is the required file.
                    File.Move(download, Path.Combine(staging, model.RelativeEntryPoint));
                    break;
            }

            // An archive that unpacks into its own folder names it as ArchiveRoot; that folder
            // becomes the model's folder.
            var root = model.ArchiveRoot is null ? staging : Path.Combine(staging, model.ArchiveRoot);
            // Checks only the listed files; extra files in the package are kept.
            var missing = model.RequiredFiles.FirstOrDefault(file => !File.Exists(Path.Combine(root, file)));
            if (missing is not null)
                throw new InvalidDataException($"{model.Name} is missing {missing} after unpacking.");
            var target = GetDirectory(model.Id);
            // Any existing folder, such as one missing files, is removed because Directory.Move
            // fails when the target exists.
            DeletePath(target);
            Directory.Move(root, target);
            progress?.Report(new(model.Id, "Ready offline", received, model.DownloadBytes));
        }
        finally
        {
            // Runs on success, failure or cancellation. After a move these paths may no longer
            // exist, which DeletePath ignores, and when ArchiveRoot is set the rest of staging is
            // removed here.
            DeletePath(download);
            DeletePath(staging);
            gate.Release();
        }
    }

    /// <summary>
    /// One entry per catalog model that has its folder on disk: bytes of that folder, readiness and folder.
    /// </summary>
    public Task<IReadOnlyList<ModelStorageEntry>> InspectAsync()
    {
        // Runs synchronously on the calling thread and returns a completed task. Models without a
        // folder are skipped; folders that are present but not ready are still listed.
        IReadOnlyList<ModelStorageEntry> entries = _items.Where(model => Directory.Exists(GetDirectory(model.Id))).Select(model =>
        {
            var directory = GetDirectory(model.Id);
            // Sums every file in every subfolder, so the figure covers anything placed in the
            // folder, not only required files.
            var bytes = new DirectoryInfo(directory).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);
            return new ModelStorageEntry(model.Id, model.Name, bytes, IsReady(model), directory);
        }).ToArray();
        return Task.FromResult(entries);
    }

    public async Task DeleteAsync(string id)
    {
        var model = Get(id);
        // The same gate as PrepareAsync, so a delete waits for a running preparation of that model
        // to finish or fail.
        var gate = _gates.GetOrAdd(model.Id, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync();
        try { DeletePath(GetDirectory(model.Id)); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Looks ids up in this instance's list, which can differ from ModelCatalog.Items when one is
    /// passed to the constructor.
    /// </summary>
    private ModelDefinition Get(string id) => _items.SingleOrDefault(m => m.Id == id) ?? throw new ArgumentException("Unknown model.", nameof(id));

    private bool IsReady(ModelDefinition model)
    {
        var directory = GetDirectory(model.Id);
        // An empty RequiredFiles list makes the folder's presence alone count as ready.
        return Directory.Exists(directory) && model.RequiredFiles.All(file => File.Exists(Path.Combine(directory, file)));
    }

    /// <summary>
    /// Deletes a file or a whole folder tree at the path and does nothing when neither exists.
    /// </summary>
    private static void DeletePath(string path)
    {
        if (File.Exists(path)) File.Delete(path);
        else if (Directory.Exists(path)) Directory.Delete(path, true);
    }
}
