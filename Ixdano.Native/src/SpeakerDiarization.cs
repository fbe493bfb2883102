/*
 * Runs sherpa-onnx offline speaker diarization through its C API on 16 kHz mono audio and maps the
 * resulting speaker intervals onto captions. The constructor builds a native configuration from
 * two model files and keeps the native handle. Analyze uses that handle, and Dispose or the
 * finalizer releases it. Analyze hands the whole recording to one blocking native call, copies the
 * start-sorted native segment array into SpeakerSegment records, and frees both native objects.
 * AssignSpeakers is static: it turns speaker ids into numbered labels and picks each caption's
 * label from its time overlap with the segments.
 */
using System.Runtime.InteropServices;
using Ixdano.Core;

namespace Ixdano.Native;

/// <summary>One speaker-attributed interval from the local recording.</summary>
public sealed record SpeakerSegment(
    TimeSpan Start,
    TimeSpan End,
    int Speaker);

/// <summary>Native sherpa-onnx offline speaker diarization with explicit local model paths.</summary>
public sealed class OfflineSpeakerDiarizer : IDisposable
{
    private const string Library = "sherpa-onnx-c-api";
    /// <summary>
    /// Native diarizer handle, set to zero once disposed; Analyze treats zero as disposed.
    /// </summary>
    private nint handle;

    [DllImport(Library, EntryPoint = "SherpaOnnxCreateOfflineSpeakerDiarization", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SherpaOnnxCreateOfflineSpeakerDiarization(nint config);

    [DllImport(Library, EntryPoint = "SherpaOnnxDestroyOfflineSpeakerDiarization", CallingConvention = CallingConvention.Cdecl)]
    private static extern void SherpaOnnxDestroyOfflineSpeakerDiarization(nint handle);

    [DllImport(Library, EntryPoint = "SherpaOnnxOfflineSpeakerDiarizationGetSampleRate", CallingConvention = CallingConvention.Cdecl)]
    private static extern int SherpaOnnxOfflineSpeakerDiarizationGetSampleRate(nint handle);

    /// <summary>
    /// The float array is passed as a pointer to its elements for the duration of the call; a
    /// non-zero result is later freed with DestroyResult.
    /// </summary>
    [DllImport(Library, EntryPoint = "SherpaOnnxOfflineSpeakerDiarizationProcessWithCallback", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SherpaOnnxOfflineSpeakerDiarizationProcessWithCallback(
        nint handle, float[] samples, int count, Progress callback, nint context);

    [DllImport(Library, EntryPoint = "SherpaOnnxOfflineSpeakerDiarizationResultGetNumSegments", CallingConvention = CallingConvention.Cdecl)]
    private static extern int SherpaOnnxOfflineSpeakerDiarizationResultGetNumSegments(nint result);

    /// <summary>
    /// Returns a separate native array of NativeSegment structs ordered by start time, which
    /// Analyze frees with DestroySegment.
    /// </summary>
    [DllImport(Library, EntryPoint = "SherpaOnnxOfflineSpeakerDiarizationResultSortByStartTime", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SherpaOnnxOfflineSpeakerDiarizationResultSortByStartTime(nint result);

    [DllImport(Library, EntryPoint = "SherpaOnnxOfflineSpeakerDiarizationDestroySegment", CallingConvention = CallingConvention.Cdecl)]
    private static extern void SherpaOnnxOfflineSpeakerDiarizationDestroySegment(nint segments);

    [DllImport(Library, EntryPoint = "SherpaOnnxOfflineSpeakerDiarizationDestroyResult", CallingConvention = CallingConvention.Cdecl)]
    private static extern void SherpaOnnxOfflineSpeakerDiarizationDestroyResult(nint result);

    public OfflineSpeakerDiarizer(
        string segmentationModelPath,
        string embeddingModelPath,
        int numThreads = 2,
        int? speakerCount = null)
    {
        foreach (var path in new[] { segmentationModelPath, embeddingModelPath })
        {
            // Zero-length files are treated the same as missing ones.
            if (!File.Exists(path) || new FileInfo(path).Length == 0)
                throw new FileNotFoundException(
                    "Prepare both speaker segmentation and speaker embedding models first.", path);
        }

        // A null speakerCount matches neither range pattern, so only a count that is actually
        // given must lie in 1–16.
        if (numThreads is < 1 or > 32 || speakerCount is < 1 or > 16)
            throw new ArgumentOutOfRangeException(nameof(numThreads));

        var config = new SherpaOnnx.OfflineSpeakerDiarizationConfig();
        config.Segmentation.Pyannote.Model = Path.GetFullPath(segmentationModelPath);
        config.Segmentation.Provider = "cpu";
        config.Segmentation.NumThreads = numThreads;
        config.Embedding.Model = Path.GetFullPath(embeddingModelPath);
        config.Embedding.Provider = "cpu";
        config.Embedding.NumThreads = numThreads;
        // -1 when no count is given, so clustering relies on Threshold rather than a fixed number
        // of speakers.
        config.Clustering.NumClusters = speakerCount ?? -1;
        config.Clustering.Threshold = 0.5f;
        // The native config is disposed at the end of the constructor, after the create call has
        // used its pointer.
        using var nativeConfig = new Utf8NativeConfig<SherpaOnnx.OfflineSpeakerDiarizationConfig>(config);
        handle = SherpaOnnxCreateOfflineSpeakerDiarization(nativeConfig.Pointer);
        if (handle == IntPtr.Zero)
            throw new InvalidOperationException("The local speaker models could not be loaded.");
        if (SherpaOnnxOfflineSpeakerDiarizationGetSampleRate(handle) != Pcm16kConverter.OutputSampleRate)
        {
            // When the constructor throws, the caller gets no instance to dispose, so the handle
            // is freed here before the exception.
            Dispose();
            throw new InvalidOperationException("The selected speaker models do not support 16 kHz meeting audio.");
        }
    }

    public IReadOnlyList<SpeakerSegment> Analyze(float[] mono16k, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(handle == IntPtr.Zero, this);
        cancellationToken.ThrowIfCancellationRequested();
        if (mono16k.Length == 0)
            return [];
        // Bad values are rejected, not clamped: a single NaN or a value of 1.01 fails the whole
        // call.
        if (mono16k.Any(value => !float.IsFinite(value) || value < -1f || value > 1f))
            throw new ArgumentException("Speaker input must be finite, normalized 16 kHz mono audio.", nameof(mono16k));

        // Progress reports are ignored. Cancellation is checked only before and after the native
        // call, so a running analysis cannot be interrupted.
        Progress callback = (_, _, _) => 0;
        var result = SherpaOnnxOfflineSpeakerDiarizationProcessWithCallback(handle, mono16k, mono16k.Length, callback, IntPtr.Zero);
        // Keeps the delegate reachable until the native call has returned, because the function
        // pointer handed to native code does not keep it alive.
        GC.KeepAlive(callback);
        try
        {
            // A cancellation noticed here still lets the finally blocks free the native result.
            cancellationToken.ThrowIfCancellationRequested();
            if (result == IntPtr.Zero)
                throw new InvalidOperationException(
                    "Local speaker analysis failed. The transcript remains available without speaker labels.");

            int count = SherpaOnnxOfflineSpeakerDiarizationResultGetNumSegments(result);
            // Bounds the count before it sizes the list and drives the pointer arithmetic below.
            if (count is < 0 or > 1_000_000)
                throw new InvalidDataException("The speaker runtime returned an invalid segment count.");

            var sorted = SherpaOnnxOfflineSpeakerDiarizationResultSortByStartTime(result);
            try
            {
                if (count > 0 && sorted == IntPtr.Zero)
                    throw new InvalidDataException("The speaker runtime returned no segments.");

                // NativeSegment holds a float start, a float end and an int speaker in that order,
                // so element i sits at sorted + i × 12 bytes.
                int structSize = Marshal.SizeOf<NativeSegment>();
                var segments = new List<SpeakerSegment>(count);
                for (int index = 0; index < count; index++)
                {
                    var native = Marshal.PtrToStructure<NativeSegment>(sorted + index * structSize);
                    if (!float.IsFinite(native.Start) || !float.IsFinite(native.End) ||
                        native.Start < 0 || native.End < native.Start || native.Speaker < 0)
                        throw new InvalidDataException("The speaker runtime returned an invalid segment.");
                    // End is capped at the audio length (48,000 samples give 3 s), so no segment
                    // runs past the recording.
                    segments.Add(new SpeakerSegment(
                        TimeSpan.FromSeconds(native.Start),
                        TimeSpan.FromSeconds(Math.Min(native.End, mono16k.Length / (double)Pcm16kConverter.OutputSampleRate)),
                        native.Speaker));
                }
                return segments;
            }
            finally
            {
                // The inner finally frees the sorted array before the outer one frees the result,
                // both on success and on every throw.
                if (sorted != IntPtr.Zero)
                    SherpaOnnxOfflineSpeakerDiarizationDestroySegment(sorted);
            }
        }
        finally
        {
            if (result != IntPtr.Zero)
                SherpaOnnxOfflineSpeakerDiarizationDestroyResult(result);
        }
    }

    public static IReadOnlyList<CaptionUpdate> AssignSpeakers(
        IReadOnlyList<CaptionUpdate> captions,
        IReadOnlyList<SpeakerSegment> segments,
        TimeSpan recordingDuration)
    {
        var orderedSegments = segments.OrderBy(item => item.Start).ToArray();
        // Speaker ids are numbered in order of first appearance among the start-sorted segments,
        // so whoever speaks earliest becomes Speaker 1 whatever raw id the runtime gave.
        var labels = orderedSegments
            .Select(item => item.Speaker)
            .Distinct()
            .Select((speaker, index) => (speaker, label: $"Speaker {index + 1}"))
            .ToDictionary(item => item.speaker, item => item.label);
        var result = new List<CaptionUpdate>(captions.Count);

        for (int index = 0; index < captions.Count; index++)
        {
            var caption = captions[index];
            // A caption is taken to last until the next caption's Offset, and the last one until
            // recordingDuration; captions are read in the order given.
            var end = index + 1 < captions.Count ? captions[index + 1].Offset : recordingDuration;
            // Single-segment overlaps under 0.15 s are dropped before summing per speaker, so
            // brief grazes at caption edges count for nothing.
            var overlap = orderedSegments
                .Select(segment => (
                    segment.Speaker,
                    seconds: Math.Max(0, (Min(segment.End, end) - Max(segment.Start, caption.Offset)).TotalSeconds)))
                .Where(item => item.seconds >= 0.15)
                .GroupBy(item => item.Speaker)
                .Select(group => (speaker: group.Key, seconds: group.Sum(item => item.seconds)))
                .ToArray();
            var total = overlap.Sum(item => item.seconds);
            // A speaker counts when their overlap is at least 0.15 s and at least 15% of the
            // total. Example: A with 2.0 s and B with 0.3 s give a total of 2.3 s and a bar of
            // 0.345 s, so only A labels the caption; with B at 0.5 s the bar is 0.375 s and the
            // caption gets Multiple speakers.
            var significant = overlap.Where(item => item.seconds >= Math.Max(0.15, total * 0.15)).ToArray();
            // With no significant overlap Speaker stays null; the dictionary lookup always
            // succeeds because every segment speaker received a label.
            string? label = significant switch
            {
                { Length: 0 } => null,
                { Length: 1 } => labels[significant[0].speaker],
                _ => "Multiple speakers"
            };
            // The with expression produces a new caption, so the input list is left as it was.
            result.Add(caption with { Speaker = label });
        }
        return result;
    }

    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;
    private static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;

    /// <summary>
    /// Zeroing the handle makes repeat calls harmless and lets Analyze detect use after disposal.
    /// </summary>
    public void Dispose()
    {
        if (handle != IntPtr.Zero)
        {
            SherpaOnnxDestroyOfflineSpeakerDiarization(handle);
            handle = IntPtr.Zero;
        }
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Frees the native diarizer if the object is dropped without Dispose being called.
    /// </summary>
    ~OfflineSpeakerDiarizer() => Dispose();

    /// <summary>
    /// The layout must match the native segment struct field for field, because Analyze reads raw
    /// native memory through it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeSegment
    {
        public float Start;
        public float End;
        public int Speaker;
    }

    /// <summary>
    /// Callback type the native process call invokes; Analyze's instance ignores all its arguments.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Progress(int processed, int total, IntPtr context);
}
