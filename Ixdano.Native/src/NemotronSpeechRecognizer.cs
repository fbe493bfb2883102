/*
 * Turns batches of float samples into CaptionUpdate items for one recording. The constructor
 * validates the language, vocabulary, thread count and model files. It reads the chunk length and
 * window size from the encoder metadata and creates a native decoder. AcceptSamples sanitizes the
 * input, feeds it in 200 ms pieces to both the trailing-silence tracker and the decoder, and
 * drains results after each piece. Drain emits a partial or final caption, and at an endpoint it
 * resets the decoder and starts a new turn. Finish pads with silence, closes the input and emits a
 * final caption, after which AcceptSamples throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixdano.Core;

namespace Ixdano.Native;

/// <summary>
/// Runs Nemotron streaming RNNT through ONNX Runtime. Decoder/encoder state is
/// created once per recognizer and never leaks from another session.
/// </summary>
public sealed class NemotronSpeechRecognizer : ISpeechRecognizer
{
    private readonly INemotronDecoder decoder;
    /// <summary>
    /// Groups all updates of one utterance; it is replaced after each endpoint.
    /// </summary>
    private Guid turnId = Guid.NewGuid();
    /// <summary>
    /// Fixed by the first caption emitted in a turn and cleared at the endpoint.
    /// </summary>
    private TimeSpan? turnOffset;
    private string lastText = "";
    /// <summary>
    /// Counts only caller samples, never the padding. It makes Finish skip empty recordings and
    /// caps caption offsets.
    /// </summary>
    private long realSamples;
    private bool finished;
    private bool disposed;
    private readonly string sourceLanguage = "unknown";
    /// <summary>
    /// 16,000 samples is 1 s at 16 kHz; this default stays in effect with the decoder-only
    /// constructor.
    /// </summary>
    private readonly int finalPaddingSamples = 16_000;
    /// <summary>
    /// 19,200 samples is 1.2 s at 16 kHz, the same length as the decoder's endpointTrailingSilence
    /// of 1.2f.
    /// </summary>
    private readonly TrailingAudioSilence silence = new(19_200);
    /// <summary>
    /// Matched case-insensitively, so "EN-us" is accepted.
    /// </summary>
    private static readonly HashSet<string> SupportedLanguageSet = new(
        [
            "auto", "en", "en-US", "en-GB", "es", "es-US", "es-ES", "fr", "fr-FR",
            "fr-CA", "it", "it-IT", "pt", "pt-BR", "pt-PT", "nl", "nl-NL", "de",
            "de-DE", "tr", "tr-TR", "ru", "ru-RU", "ar", "ar-AR", "hi", "hi-IN",
            "ja", "ja-JP", "ko", "ko-KR", "vi", "vi-VN", "uk", "uk-UA", "pl", "pl-PL",
            "sv", "sv-SE", "cs", "cs-CZ", "nb", "nb-NO", "da", "da-DK", "bg",
            "bg-BG", "fi", "fi-FI", "hr", "hr-HR", "sk", "sk-SK", "zh", "zh-CN",
            "hu", "hu-HU", "ro", "ro-RO", "et", "et-EE"
        ],
        StringComparer.OrdinalIgnoreCase);

    public static bool SupportsVocabularyBoosting => false;

    /// <summary>
    /// A sorted snapshot of the set, taken once.
    /// </summary>
    public static IReadOnlyList<string> SupportedLanguages { get; } = [.. SupportedLanguageSet.Order()];
    public int ChunkMilliseconds { get; } = 560;

    public NemotronSpeechRecognizer(
        string modelDirectory,
        string language = "auto",
        int numThreads = 2,
        int? expectedChunkMilliseconds = null,
        IReadOnlyList<string>? vocabulary = null,
        bool vocabularyEnabled = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelDirectory);
        // "pt_BR" becomes "pt-BR", and a blank value becomes "auto".
        language = string.IsNullOrWhiteSpace(language) ? "auto" : language.Trim().Replace('_', '-');
        if (!SupportedLanguageSet.Contains(language))
        {
            throw new ArgumentException(
                $"Language '{language}' is not supported by this Nemotron model. Choose Auto or a supported transcription language.",
                nameof(language));
        }
        // "pt-BR" is reported as "pt", and "auto" is reported as "unknown".
        sourceLanguage = language.Equals("auto", StringComparison.OrdinalIgnoreCase)
            ? "unknown"
            : language.Split('-')[0].ToLowerInvariant();
        // Throws only when vocabulary is enabled and has at least one non-blank entry; otherwise
        // the vocabulary is ignored.
        if (vocabularyEnabled && vocabulary?.Any(value => !string.IsNullOrWhiteSpace(value)) == true)
        {
            // These sherpa-onnx v1.13.3 Windows binaries do not export the
            // context-graph setter. Do not advertise a feature that cannot be
            // applied to an admitted session stream.
            throw new NotSupportedException(
                "Custom vocabulary is unavailable with this published Nemotron runtime. It requires the newer, separately validated Sherpa decoder build.");
        }
        // Accepts 1 to 32 threads.
        ArgumentOutOfRangeException.ThrowIfLessThan(numThreads, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(numThreads, 32);

        var directory = Path.GetFullPath(modelDirectory);
        foreach (var required in (string[])["encoder.int8.onnx", "decoder.int8.onnx", "joiner.int8.onnx", "tokens.txt"])
        {
            var path = Path.Combine(directory, required);
            // A zero-length file counts as missing.
            if (!File.Exists(path) || new FileInfo(path).Length == 0)
            {
                throw new FileNotFoundException(
                    $"Nemotron model file is missing or empty: {path}. Run the model setup script or choose the extracted model folder.",
                    path);
            }
        }

        ChunkMilliseconds = NemotronModelMetadata.ReadChunkMilliseconds(Path.Combine(directory, "encoder.int8.onnx"));
        // 160 samples is 10 ms at 16 kHz. A window of 121 gives (121 + 4) × 160 = 20,000 samples,
        // and the minimum is 16,000.
        finalPaddingSamples = Math.Max(
            16_000,
            (NemotronModelMetadata.ReadWindowSizeFrames(Path.Combine(directory, "encoder.int8.onnx")) + 4) * 160);
        // The silence threshold is at least 19,200 samples, or the padding length if that is
        // longer.
        silence = new TrailingAudioSilence(Math.Max(19_200, finalPaddingSamples));
        // Checked before any native load, so a mismatch throws without touching the runtime.
        if (expectedChunkMilliseconds is { } expected && expected != ChunkMilliseconds)
        {
            throw new InvalidOperationException(
                $"The selected quality requires the {expected} ms Nemotron model, but this folder contains {ChunkMilliseconds} ms weights. Prepare the matching model first.");
        }

        try
        {
            // Every recording needs its own recurrent context. Never let one
            // turn endpoint clear another session, model or utterance.
            decoder = new NativeNemotronDecoder(
                directory,
                language,
                numThreads,
                enableEndpoint: true,
                endpointTrailingSilence: 1.2f,
                maximumUtteranceSeconds: float.MaxValue);
        }
        catch (DllNotFoundException exception)
        {
            throw new InvalidOperationException(
                "The local speech runtime could not load. Extract the complete published Windows x64 folder, including sherpa-onnx-c-api.dll and onnxruntime.dll, then try again.",
                exception);
        }
        catch (BadImageFormatException exception)
        {
            throw new InvalidOperationException(
                "The local speech runtime does not match this process architecture. Use the Windows x64 build.",
                exception);
        }
    }

    /// <summary>
    /// Keeps the field defaults: 560 ms chunks, 16,000 samples of padding, a 19,200-sample silence
    /// threshold and the "unknown" language.
    /// </summary>
    internal NemotronSpeechRecognizer(INemotronDecoder decoder)
    {
        this.decoder = decoder;
    }

    public IReadOnlyList<CaptionUpdate> AcceptSamples(float[] samples)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(samples);
        if (finished)
        {
            throw new InvalidOperationException("This recording's speech stream has already finished.");
        }

        var updates = new List<CaptionUpdate>();
        // 3,200 samples is 200 ms at 16 kHz.
        const int chunkSamples = 200 * 16;
        for (int start = 0; start < samples.Length; start += chunkSamples)
        {
            int count = Math.Min(chunkSamples, samples.Length - start);
            var chunk = new float[count];
            for (int index = 0; index < count; index++)
            {
                float sample = samples[start + index];
                // NaN and infinity become 0, and everything else is clamped to [-1, 1].
                chunk[index] = float.IsFinite(sample) ? Math.Clamp(sample, -1f, 1f) : 0f;
            }
            realSamples += count;
            // The silence tracker sees the piece before Drain checks CanReset, so that check
            // reflects the latest audio.
            silence.Accept(chunk);
            decoder.Accept(chunk);
            Drain(updates, finalizing: false);
        }
        return updates;
    }

    public IReadOnlyList<CaptionUpdate> Finish()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (finished)
        {
            // A second Finish returns nothing and does not touch the decoder.
            return [];
        }

        finished = true;
        if (realSamples == 0)
        {
            // With no real audio there is no padding or decode pass, and no caption.
            return [];
        }

        var updates = new List<CaptionUpdate>();
        // sherpa-onnx v1.13.3 finalizes a non-empty held utterance when its
        // input is finished. Keep the silence samples out of the transcript.
        decoder.Accept(new float[finalPaddingSamples]);
        decoder.InputFinished();
        Drain(updates, finalizing: true);
        // With isFinal true, any non-blank text is emitted even if it repeats the last partial.
        Emit(decoder.Result(), isFinal: true, updates);
        return updates;
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        decoder.Dispose();
    }

    private void Drain(List<CaptionUpdate> updates, bool finalizing)
    {
        // Without at least one decode step there is no new result to read.
        bool ran = false;
        while (decoder.IsReady)
        {
            decoder.Decode();
            ran = true;
        }
        if (!ran)
        {
            return;
        }

        var result = decoder.Result();
        // Do not turn ordinary trailing silence into a final caption. Latest
        // wins requires every new candidate to remain cancellable.
        bool endpoint = !finalizing && silence.CanReset && decoder.IsEndpoint;
        Emit(result, endpoint, updates);
        if (endpoint)
        {
            // Reset the decoder while clearing the non-empty utterance result
            // stored by sherpa-onnx v1.13.3, so following speech does not
            // accumulate into the old caption.
            decoder.Reset();
            // The next caption starts a new turn with a fresh offset and no text to deduplicate
            // against.
            turnId = Guid.NewGuid();
            turnOffset = null;
            lastText = "";
        }
    }

    private void Emit(NemotronResult result, bool isFinal, List<CaptionUpdate> updates)
    {
        var text = result.Text.Trim();
        // Blank text is never emitted, and a non-final caption identical to the previous one is
        // skipped.
        if (text.Length == 0 || !isFinal && text == lastText)
        {
            return;
        }

        // Uses the first finite non-negative timestamp, or 0 if there is none. A start of 3.5 with
        // a first timestamp of 0.24 gives 3.74 s.
        var localSeconds = result.Timestamps.FirstOrDefault(value => double.IsFinite(value) && value >= 0);
        var absoluteSeconds = result.StartTime + localSeconds;
        if (!double.IsFinite(absoluteSeconds) || absoluteSeconds < 0)
        {
            throw new InvalidOperationException("Nemotron returned an invalid caption timestamp.");
        }

        // Set once per turn and capped at the real audio duration. With 48,000 real samples, the
        // cap is 3 s.
        turnOffset ??= TimeSpan.FromSeconds(Math.Min(absoluteSeconds, realSamples / 16_000.0));
        updates.Add(new CaptionUpdate(
            turnId,
            turnOffset.Value,
            text,
            isFinal,
            sourceLanguage));
        lastText = text;
    }
}
