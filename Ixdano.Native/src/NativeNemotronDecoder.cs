/*
 * Owns one native sherpa-onnx online recognizer and one stream created from it, and forwards the
 * INemotronDecoder calls to the C API. The constructor builds the recognizer configuration and
 * exposes a UTF-8 native copy of it only for the duration of the create call. It then creates the
 * recognizer, then the stream, then sets the language. Result copies the native JSON result,
 * parses it into a NemotronResult and frees the native string. Dispose releases the stream before
 * the recognizer and zeroes both handles, so a later call or the finalizer does nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Ixdano.Native;

/// <summary>
/// Thin native wrapper around one recognizer and its recurrent stream state.
/// Keeping this boundary small makes session isolation testable with a fake
/// without shipping model files in the unit test project.
/// </summary>
internal sealed class NativeNemotronDecoder : INemotronDecoder, IDisposable
{
    /// <summary>
    /// If this library cannot be loaded, the first native call throws DllNotFoundException, which
    /// NemotronSpeechRecognizer wraps with a setup message.
    /// </summary>
    private const string Library = "sherpa-onnx-c-api";
    /// <summary>
    /// IntPtr.Zero means not created or already freed, and Dispose relies on that.
    /// </summary>
    private IntPtr recognizer;
    private IntPtr stream;

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr SherpaOnnxCreateOnlineRecognizer(IntPtr config);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void SherpaOnnxDestroyOnlineRecognizer(IntPtr recognizer);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr SherpaOnnxCreateOnlineStream(IntPtr recognizer);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void SherpaOnnxDestroyOnlineStream(IntPtr stream);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void SherpaOnnxOnlineStreamSetOption(
        IntPtr stream,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string key,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

    /// <summary>
    /// Samples must already be at the rate passed in; count is always the full array length.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void SherpaOnnxOnlineStreamAcceptWaveform(
        IntPtr stream,
        int sampleRate,
        float[] samples,
        int count);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int SherpaOnnxIsOnlineStreamReady(IntPtr recognizer, IntPtr stream);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int SherpaOnnxOnlineStreamIsEndpoint(IntPtr recognizer, IntPtr stream);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void SherpaOnnxDecodeOnlineStream(IntPtr recognizer, IntPtr stream);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void SherpaOnnxOnlineStreamReset(IntPtr recognizer, IntPtr stream);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void SherpaOnnxOnlineStreamInputFinished(IntPtr stream);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr SherpaOnnxGetOnlineStreamResultAsJson(
        IntPtr recognizer,
        IntPtr stream);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void SherpaOnnxDestroyOnlineStreamResultJson(IntPtr json);

    public NativeNemotronDecoder(
        string modelDirectory,
        string language,
        int numThreads,
        bool enableEndpoint = true,
        float endpointTrailingSilence = 1.2f,
        float maximumUtteranceSeconds = float.MaxValue)
    {
        var config = new SherpaOnnx.OnlineRecognizerConfig();
        // This is the same rate Accept passes with every waveform, so input must be resampled
        // before it arrives here.
        config.FeatConfig.SampleRate = Pcm16kConverter.OutputSampleRate;
        config.FeatConfig.FeatureDim = 80;
        config.ModelConfig.Transducer.Encoder = Path.Combine(modelDirectory, "encoder.int8.onnx");
        config.ModelConfig.Transducer.Decoder = Path.Combine(modelDirectory, "decoder.int8.onnx");
        config.ModelConfig.Transducer.Joiner = Path.Combine(modelDirectory, "joiner.int8.onnx");
        config.ModelConfig.Tokens = Path.Combine(modelDirectory, "tokens.txt");
        config.ModelConfig.Provider = "cpu";
        config.ModelConfig.NumThreads = numThreads;
        config.DecodingMethod = "greedy_search";
        config.EnableEndpoint = enableEndpoint ? 1 : 0;
        config.Rule1MinTrailingSilence = 2.4f;
        // Rule 1 is fixed at 2.4 s, while rule 2 and rule 3 come from the constructor arguments.
        config.Rule2MinTrailingSilence = endpointTrailingSilence;
        config.Rule3MinUtteranceLength = maximumUtteranceSeconds;

        try
        {
            // The native copy is released when the try block ends, after both create calls have
            // returned.
            using var nativeConfig = new Utf8RecognizerConfig(config);
            recognizer = SherpaOnnxCreateOnlineRecognizer(nativeConfig.Pointer);
            // A zero handle is the library's only failure signal here, for example when model
            // files do not load.
            if (recognizer == IntPtr.Zero)
            {
                throw new InvalidOperationException(
                    "Nemotron could not load this model. Choose the complete multilingual int8 model folder for the selected quality, or prepare its model again.");
            }

            stream = SherpaOnnxCreateOnlineStream(recognizer);
            if (stream == IntPtr.Zero)
            {
                throw new InvalidOperationException("Nemotron could not create a local speech stream.");
            }

            SherpaOnnxOnlineStreamSetOption(stream, "language", language);
        }
        catch
        {
            // Frees whatever was created before the failure, such as the recognizer when stream
            // creation failed, and then rethrows the original exception.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// The native functions return a nonzero int for true.
    /// </summary>
    public bool IsReady => SherpaOnnxIsOnlineStreamReady(recognizer, stream) != 0;

    public bool IsEndpoint => SherpaOnnxOnlineStreamIsEndpoint(recognizer, stream) != 0;

    public void Accept(float[] samples) =>
        SherpaOnnxOnlineStreamAcceptWaveform(stream, Pcm16kConverter.OutputSampleRate, samples, samples.Length);

    public void Decode() => SherpaOnnxDecodeOnlineStream(recognizer, stream);

    public void Reset() => SherpaOnnxOnlineStreamReset(recognizer, stream);

    public void InputFinished() => SherpaOnnxOnlineStreamInputFinished(stream);

    public NemotronResult Result()
    {
        var resultPointer = SherpaOnnxGetOnlineStreamResultAsJson(recognizer, stream);
        if (resultPointer == IntPtr.Zero)
        {
            throw new InvalidOperationException("Nemotron returned no speech result.");
        }

        try
        {
            // A missing JSON property makes GetProperty throw, but the finally block still frees
            // the native string.
            var json = Marshal.PtrToStringUTF8(resultPointer) ?? "";
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            return new NemotronResult(
                root.GetProperty("text").GetString() ?? "",
                root.GetProperty("start_time").GetDouble(),
                root.GetProperty("timestamps").EnumerateArray()
                    .Select(item => item.GetDouble())
                    .ToArray());
        }
        finally
        {
            // Freed in finally so that a parse failure does not leak the native result.
            SherpaOnnxDestroyOnlineStreamResultJson(resultPointer);
        }
    }

    public void Dispose()
    {
        if (stream != IntPtr.Zero)
        {
            // The stream goes first because it was created from the recognizer.
            SherpaOnnxDestroyOnlineStream(stream);
            stream = IntPtr.Zero;
        }

        if (recognizer != IntPtr.Zero)
        {
            SherpaOnnxDestroyOnlineRecognizer(recognizer);
            recognizer = IntPtr.Zero;
        }
        // The finalizer is no longer needed once the handles are gone.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases the native handles if Dispose was never called.
    /// </summary>
    ~NativeNemotronDecoder() => Dispose();
}
