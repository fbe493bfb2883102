/*
 * Tests NemotronSpeechRecognizer on prepared model files and synthetic 16 kHz audio. The cases are
 * a full session over two tones, refusals at construction, and rejection of damaged encoder
 * metadata.
 */
using Ixdano.Core;
using Ixdano.Native;

namespace Ixdano.Tests.Native;

public sealed class NemotronRecognizerTests
{
    [Fact]
    public async Task RecordingLocallyGivesOneFinalCaptionPerUtteranceAndSavesThem()
    {
        using var folder = new NativeTestFolder();
        var recognizer = new NemotronSpeechRecognizer(folder.WriteModel(), "en-US", expectedChunkMilliseconds: 560);
        await using var session = new RecordingSession(new NativeTestAudioSource(NativeTestFolder.TwoVoices()), recognizer);

        await session.StartAsync();
        // Completion is awaited without StopAsync, because the audio source ends after its last
        // packet.
        var result = await session.Completion;

        Assert.Null(result.Error);
        Assert.Equal(["word1", "word2"], result.Captions.Select(caption => caption.Text));
        Assert.All(result.Captions, caption => Assert.True(caption.IsFinal && caption.Language == "en"));
        // There is one final caption per tone, at the tones' starts of 0.4 s and 3.4 s, and en-US
        // is reported as en.
        Assert.Equal([0.4, 3.4], result.Captions.Select(caption => Math.Round(caption.Offset.TotalSeconds, 2)));
        var markdown = await File.ReadAllTextAsync(await MarkdownTranscript.SaveAsync(result, folder.File("transcripts")));
        Assert.True(markdown.IndexOf("word1", StringComparison.Ordinal) is > 0 and var first &&
            markdown.IndexOf("word2", StringComparison.Ordinal) > first);
    }

    [Theory]
    [InlineData("xx", null, null, typeof(ArgumentException))]
    [InlineData("pt_BR", "joiner.int8.onnx", null, typeof(FileNotFoundException))]
    [InlineData("auto", null, 160, typeof(InvalidOperationException))]
    public void RecognizerRefusesWhatItCannotServe(string language, string? missing, int? expectedChunk, Type error)
    {
        using var folder = new NativeTestFolder();
        folder.WriteModel();
        if (missing is not null)
            File.Delete(folder.File(missing));

        // An unsupported code, a missing joiner file, and an expected chunk of 160 ms against the
        // model's 560 ms each raise their own exception type.
        var exception = Record.Exception(() => new NemotronSpeechRecognizer(folder.Path, language, expectedChunkMilliseconds: expectedChunk));

        Assert.IsType(error, exception);
    }

    [Theory]
    [InlineData("window_size", "560", 0)]
    [InlineData("chunk_size_ms", "five", 0)]
    [InlineData("chunk_size_ms", "100", 0)]
    [InlineData("chunk_size_ms", "560", 2)]
    public void CorruptEncoderMetadataIsRejected(string key, string value, int truncatedBytes)
    {
        using var folder = new NativeTestFolder();
        var encoder = NativeTestFolder.Encoder((key, value));
        // A truncation of 0 keeps the whole array, since [..^0] runs to the end. The two-byte row
        // cuts the trailing value "560" short.
        File.WriteAllBytes(folder.File("encoder.int8.onnx"), encoder[..^truncatedBytes]);

        // A missing chunk_size_ms key, a non-numeric value and a value of 100 are rejected like
        // the truncated file.
        Assert.Throws<InvalidDataException>(() => NemotronModelMetadata.ReadChunkMilliseconds(folder.File("encoder.int8.onnx")));
    }
}
