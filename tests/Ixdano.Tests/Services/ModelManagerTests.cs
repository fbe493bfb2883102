/*
 * Tests ModelManager against a loopback HTTP server that serves fixed bytes. A plain file model
 * and a tar.bz2 archive model are downloaded, checked against size and SHA-256 and unpacked. Then
 * they are inspected and deleted, and a second prepare is checked to skip the network. A failed
 * checksum, a missing required file or a cancellation must leave the models folder empty. A
 * ProgressLog captures progress reports and can cancel the download from inside a report.
 */
using System.Formats.Tar;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ICSharpCode.SharpZipLib.BZip2;
using Ixdano.Services;

namespace Ixdano.Tests.Services;

public sealed class ModelManagerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("ixdano-models-").FullName;

    /// <summary>Serves fixed bytes by path on 127.0.0.1, one connection at a time, until disposed.</summary>
    private sealed class FileServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Url reads back from LocalEndpoint.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly Dictionary<string, byte[]> _files;
        public int Requests;

        public FileServer(Dictionary<string, byte[]> files)
        {
            _files = files;
            _listener.Start();
            // Not awaited: the accept loop runs until Dispose stops the listener, and the accept
            // that then throws ends the loop.
            _ = ServeAsync();
        }

        public string Url(string name) => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/{name}";

        private async Task ServeAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                using (client)
                {
                    try
                    {
                        // Interlocked because the loop runs apart from the test, which reads the
                        // count after each download.
                        Interlocked.Increment(ref Requests);
                        var stream = client.GetStream();
                        var reader = new StreamReader(stream);
                        // Takes the path from a request line such as "GET /single.onnx HTTP/1.1"
                        // and strips the leading slash to find the bytes.
                        var body = _files[(await reader.ReadLineAsync())!.Split(' ')[1].TrimStart('/')];
                        // Skips the request headers up to the blank line before answering.
                        while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                        // Content-Length plus Connection: close tells the client where the body
                        // ends and that the connection will not be reused.
                        await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                        await stream.WriteAsync(body);
                    }
                    catch (IOException) { }
                }
            }
        }

        public void Dispose() => _listener.Stop();
    }

    private sealed class ProgressLog(Action? onReport = null) : IProgress<ModelDownloadProgress>
    {
        public List<ModelDownloadProgress> Reports { get; } = [];
        /// <summary>
        /// Runs the optional callback after each report is recorded; the cancel case passes
        /// cancel.Cancel, so the first report cancels the download.
        /// </summary>
        public void Report(ModelDownloadProgress value) { Reports.Add(value); onReport?.Invoke(); }
    }

    /// <summary>
    /// Builds a tar archive in memory with one entry per name under root, each holding "data of "
    /// plus the name, and compresses it with BZip2.
    /// </summary>
    private static byte[] TarBzip2(string root, params string[] names)
    {
        var tar = new MemoryStream();
        // leaveOpen keeps the tar stream readable after disposing the writer, which writes the end
        // of the archive.
        using (var writer = new TarWriter(tar, leaveOpen: true))
            foreach (var name in names)
                writer.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, $"{root}/{name}") { DataStream = new MemoryStream(Encoding.UTF8.GetBytes("data of " + name)) });
        var packed = new MemoryStream();
        // IsStreamOwner = false keeps packed usable once the BZip2 stream is disposed to flush its
        // end, before packed is read.
        using (var bzip2 = new BZip2OutputStream(packed) { IsStreamOwner = false }) bzip2.Write(tar.ToArray());
        return packed.ToArray();
    }

    /// <summary>
    /// Size and lowercase hex SHA-256 come from data, so a model built from other bytes of the same
    /// length fails only the checksum.
    /// </summary>
    private static ModelDefinition Model(string id, byte[] data, string url, ModelPackage package, string entry, string? root, params string[] required) =>
        new(id, id, "test model", ModelKind.Speakers, data.Length, entry, url, Convert.ToHexStringLower(SHA256.HashData(data)), package, root, required);

    [Fact]
    public async Task PreparesFileAndTarBzip2ModelsThenInspectsAndDeletes()
    {
        var single = RandomNumberGenerator.GetBytes(200_000);
        var archive = TarBzip2("pack-1", "model.int8.onnx", "tokens.txt");
        using var server = new FileServer(new() { ["single.onnx"] = single, ["pack.tar.bz2"] = archive });
        var models = new ModelManager(_root, [
            Model("single", single, server.Url("single.onnx"), ModelPackage.File, "single.onnx", null, "single.onnx"),
            Model("pack", archive, server.Url("pack.tar.bz2"), ModelPackage.TarBzip2, "model.int8.onnx", "pack-1", "model.int8.onnx", "tokens.txt")]);

        Assert.Empty(await models.InspectAsync());
        foreach (var id in new[] { "single", "pack" })
        {
            var progress = new ProgressLog();
            await models.PrepareAsync(id, progress);
            Assert.True(await models.IsReadyAsync(id));
            Assert.Equal(1, progress.Reports[^1].Fraction);
        }
        Assert.Equal(single, File.ReadAllBytes(models.GetEntryPoint("single")));
        Assert.Equal("data of model.int8.onnx", File.ReadAllText(models.GetEntryPoint("pack")));
        // Preparing a ready model again makes no new request, so the count stays at two.
        await models.PrepareAsync("pack");
        Assert.Equal(2, server.Requests);
        // Only one folder per model id remains, with no download or unpacking files left behind.
        Assert.Equal(["pack", "single"], Directory.EnumerateFileSystemEntries(_root).Select(Path.GetFileName).Order());

        var storage = await models.InspectAsync();
        Assert.Equal(("single", single.Length, true, models.GetDirectory("single")),
            storage.Select(s => (s.Id, s.Bytes, s.IsReady, s.Directory)).First());
        // The archive model's size is that of its unpacked files, 23 plus 18 bytes, not that of
        // the compressed archive.
        Assert.Equal(Encoding.UTF8.GetByteCount("data of model.int8.onnxdata of tokens.txt"), storage[1].Bytes);

        await models.DeleteAsync("pack");
        Assert.False(await models.IsReadyAsync("pack"));
        Assert.Equal(["single"], (await models.InspectAsync()).Select(s => s.Id));
    }

    [Theory]
    [InlineData("checksum")]
    [InlineData("missing file")]
    [InlineData("cancel")]
    public async Task FailedOrCancelledPreparationLeavesNothingReadyOrBehind(string fault)
    {
        var archive = TarBzip2("pack-1", "model.int8.onnx");
        // Random bytes of the archive's length make the declared size match and the hash differ.
        var wrong = fault == "checksum" ? RandomNumberGenerator.GetBytes(archive.Length) : archive;
        using var server = new FileServer(new() { ["pack.tar.bz2"] = archive });
        // The required list asks for tokens.txt, which the archive lacks, in the missing-file
        // case.
        var models = new ModelManager(_root, [Model("pack", wrong, server.Url("pack.tar.bz2"), ModelPackage.TarBzip2, ".", "pack-1",
            fault == "missing file" ? ["model.int8.onnx", "tokens.txt"] : ["model.int8.onnx"])]);
        using var cancel = new CancellationTokenSource();
        var progress = new ProgressLog(fault == "cancel" ? cancel.Cancel : null);

        var error = await Record.ExceptionAsync(() => models.PrepareAsync("pack", progress, cancel.Token));

        // IsAssignableFrom lets subclasses such as TaskCanceledException pass for the cancel case.
        Assert.IsAssignableFrom(fault == "cancel" ? typeof(OperationCanceledException) : typeof(InvalidDataException), error);
        Assert.False(await models.IsReadyAsync("pack"));
        Assert.Empty(Directory.EnumerateFileSystemEntries(_root));
    }

    public void Dispose() => Directory.Delete(_root, true);
}
