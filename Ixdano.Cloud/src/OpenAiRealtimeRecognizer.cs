/*
 * Splits incoming audio into speech turns, resamples each turn to 16-bit PCM at the 24000 Hz
 * session rate, and streams it over a realtime transcription connection. ClientSpeechTurns frames
 * and sanitizes samples, finds voice by RMS, and emits packets tagged with a turn id. The
 * recognizer encodes each packet with a per-turn Pcm24kEncoder, sends append messages, and sends a
 * commit when a packet is final. A background reader confirms the session settings, which
 * ConnectAsync waits for, and hands other messages to the transcript tracker. After connecting,
 * send and receive errors are stored once as Failure instead of being thrown, and Finish waits
 * until no turn is pending before closing.
 */
using Ixdano.Core;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Ixdano.Cloud;

/// <summary>
/// StartSample is the stream position of the turn's first sample and is the same on every packet of
/// a turn; a final packet may carry no samples and only closes the turn.
/// </summary>
internal sealed record TurnAudio(Guid TurnID, long StartSample, float[] Samples, bool IsFinal);

/// <summary>
/// Voice-activity segmenter: frames are 320 samples, and up to 3200 samples of unvoiced audio kept
/// before speech become the start of the next turn.
/// </summary>
internal sealed class ClientSpeechTurns
{
    private const int FrameSize = 320;
    private readonly Queue<float[]> preroll = new();
    private readonly float[] frame = new float[FrameSize];
    /// <summary>
    /// Number of samples filled in frame so far, from 0 to FrameSize.
    /// </summary>
    private int used;
    /// <summary>
    /// Count of samples already passed through Process, preroll included, used to place turn starts
    /// on the stream timeline.
    /// </summary>
    private long processed;
    private Guid? turn;
    private long start;
    private int turnSamples;
    /// <summary>
    /// Consecutive unvoiced samples at the end of the current turn; any voiced frame resets it to
    /// zero.
    /// </summary>
    private int silenceSamples;
    private bool finished;

    public IReadOnlyList<TurnAudio> Accept(float[] samples)
    {
        if (finished) throw new InvalidOperationException("The cloud speech segmenter has finished.");
        var output = new List<TurnAudio>();
        foreach (var value in samples)
        {
            // NaN and infinities become silence and values are clamped to [-1, 1], so later RMS
            // and quantizing see bounded input.
            frame[used++] = float.IsFinite(value) ? Math.Clamp(value, -1, 1) : 0;
            // The frame buffer is reused, so a copy is passed because preroll and output packets
            // keep the array.
            if (used == FrameSize) { Process([.. frame], output); used = 0; }
        }
        return output;
    }
    public IReadOnlyList<TurnAudio> Finish()
    {
        if (finished) return [];
        finished = true;
        var output = new List<TurnAudio>();
        // A trailing partial frame is still processed, with a shorter length in the RMS average.
        if (used > 0) { Process(frame[..used], output); used = 0; }
        // An open turn is closed with an empty final packet so the receiver can commit it.
        if (turn is { } active) { output.Add(new(active, start, [], true)); turn = null; }
        preroll.Clear();
        return output;
    }

    private void Process(float[] samples, List<TurnAudio> output)
    {
        // RMS over the frame; a frame whose samples all have magnitude 0.003 just counts as
        // voiced.
        var voiced = Math.Sqrt(samples.Sum(value => (double)value * value) / samples.Length) >= 0.003;
        if (turn is null)
        {
            // Whole oldest chunks are dropped until at most 3200 samples remain, so with
            // 320-sample frames at most ten frames are kept.
            if (!voiced) { preroll.Enqueue(samples); while (preroll.Sum(chunk => chunk.Length) > 3200) preroll.Dequeue(); processed += samples.Length; return; }
            // The turn is backdated by the preroll: with processed 6400 and 3200 queued, start is
            // 3200 and turnSamples starts at 3200.
            turn = Guid.NewGuid(); var queued = preroll.Sum(chunk => chunk.Length); start = processed - queued; turnSamples = queued; silenceSamples = 0;
            if (queued > 0) output.Add(new(turn.Value, start, preroll.SelectMany(chunk => chunk).ToArray(), false));
            preroll.Clear();
        }
        turnSamples += samples.Length; silenceSamples = voiced ? 0 : silenceSamples + samples.Length; processed += samples.Length;
        // A turn ends after 9600 samples of trailing silence or 240000 samples in total; with the
        // 3:2 resampling to 24000 Hz these are 0.6 s and 15 s of 16 kHz input.
        var complete = silenceSamples >= 9600 || turnSamples >= 240000;
        output.Add(new(turn.Value, start, samples, complete));
        // The current frame goes out in the final packet above; the next voiced frame starts a new
        // turn id.
        if (complete) { turn = null; silenceSamples = 0; turnSamples = 0; }
    }
}

/// <summary>
/// Linear-interpolation resampler producing three output samples for every two inputs, keeping its
/// position across calls so chunk boundaries stay continuous.
/// </summary>
internal sealed class Pcm24kEncoder
{
    /// <summary>
    /// Counts of input and output samples since the turn began; output k sits at input time 2k/3.
    /// </summary>
    private long inputs;
    private long outputs;
    private float previous;
    private bool finished;

    public byte[] Encode(float[] samples, bool final = false)
    {
        if (finished) throw new InvalidOperationException("The audio encoder has finished.");
        var words = new List<short>(samples.Length * 3 / 2 + 2);
        foreach (var value in samples)
        {
            var sample = float.IsFinite(value) ? Math.Clamp(value, -1, 1) : 0;
            // The first input is emitted unchanged as output 0.
            if (inputs == 0) { words.Add(Quantize(sample)); outputs++; }
            else while (outputs * 2 <= inputs * 3)
            {
                // Output time minus the previous input index: for inputs 1 and 2 the outputs get
                // fractions 2/3, then 1/3 and 1, so three inputs yield four outputs.
                var fraction = (outputs * 2 - (inputs - 1) * 3) / 3d;
                words.Add(Quantize((float)(previous + (sample - previous) * fraction))); outputs++;
            }
            previous = sample; inputs++;
        }
        if (final)
        {
            // The final call pads with the last sample up to inputs*3/2 outputs, e.g. two inputs
            // give two outputs plus one pad.
            while (outputs < inputs * 3 / 2) { words.Add(Quantize(previous)); outputs++; }
            finished = true;
        }
        var bytes = new byte[words.Count * 2];
        for (var index = 0; index < words.Count; index++) BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(index * 2), words[index]);
        return bytes;
    }

    /// <summary>
    /// Scales by 32768 and clamps, so 1.0 becomes 32767 and -1.0 becomes -32768.
    /// </summary>
    private static short Quantize(float sample) => (short)Math.Clamp((int)Math.Round(sample * 32768f), short.MinValue, short.MaxValue);
}

/// <summary>Streams PCM audio events and returns confirmed captions; drafts remain unconfirmed.</summary>
public sealed class OpenAiRealtimeRecognizer : ISpeechRecognizer, IRecognitionFailureSource
{
    public const string Model = "gpt-live-transcribe";

    private readonly IRealtimeConnection? connection;
    private readonly CancellationTokenSource lifetime = new();
    private readonly RealtimeTranscriptTracker transcript;
    private readonly ClientSpeechTurns segmenter = new();
    private readonly TimeSpan finishTimeout;
    private readonly TimeSpan operationTimeout;
    /// <summary>
    /// Completes once the server confirms the session, or faults through Fail; continuations run
    /// asynchronously so the reader thread does not run them inline.
    /// </summary>
    private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completed when a finish is requested and nothing is pending, or by Fail, so Finish never
    /// waits for a failed session.
    /// </summary>
    private readonly TaskCompletionSource drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Pcm24kEncoder? encoder;
    private Guid? encodingTurn;
    private int turnSamples;
    private Exception? failure;
    private Task reader = Task.CompletedTask;
    /// <summary>
    /// Set before Finish waits so the reader's SignalDrained after each message can complete
    /// drained.
    /// </summary>
    private int finishRequested;
    private int connectionStopped;
    private bool finished;
    private bool disposed;

    public Exception? Failure => Volatile.Read(ref failure);

    private OpenAiRealtimeRecognizer(
        IRealtimeConnection connection,
        string language,
        TimeSpan finishTimeout,
        TimeSpan operationTimeout)
    {
        this.connection = connection;
        this.finishTimeout = finishTimeout;
        this.operationTimeout = operationTimeout;
        // The tracker gets "unknown" in place of "auto".
        transcript = new RealtimeTranscriptTracker(language == "auto" ? "unknown" : language);
    }

    public static async Task<OpenAiRealtimeRecognizer> ConnectAsync(string apiKey, string language = "auto", CancellationToken cancellationToken = default, Uri? endpoint = null)
    {
        language = NormalizeLanguage(language);
        return await ConnectAsync(
            await RealtimeConnection.ConnectAsync(apiKey, cancellationToken, endpoint).ConfigureAwait(false),
            language,
            TimeSpan.FromSeconds(30),
            TimeSpan.FromSeconds(20),
            cancellationToken).ConfigureAwait(false);
    }

    internal static async Task<OpenAiRealtimeRecognizer> ConnectAsync(
        IRealtimeConnection connection,
        string language,
        TimeSpan finishTimeout,
        TimeSpan operationTimeout,
        CancellationToken cancellationToken)
    {
        var recognizer = new OpenAiRealtimeRecognizer(connection, NormalizeLanguage(language), finishTimeout, operationTimeout);
        try
        {
            // The reader starts before session.update is sent so the session.updated reply is not
            // missed.
            recognizer.reader = recognizer.ReceiveAsync();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, recognizer.lifetime.Token);
            // The wait is bounded by operationTimeout, by the caller's token, and by disposal
            // through lifetime.
            timeout.CancelAfter(operationTimeout);
            await connection.SendAsync(BuildSessionUpdate(language), timeout.Token).ConfigureAwait(false);
            await recognizer.ready.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
            return recognizer;
        }
        catch
        {
            // Any failure during setup, including a rejected session, disposes the recognizer and
            // rethrows.
            recognizer.Dispose();
            throw;
        }
    }

    public IReadOnlyList<CaptionUpdate> AcceptSamples(float[] samples)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (finished) throw new InvalidOperationException("The OpenAI transcription session has finished.");
        // After a failure audio is dropped but captions already received are still returned.
        if (Failure is null)
        {
            try
            {
                SendTurns(segmenter.Accept(samples));
            }
            catch (Exception error)
            {
                Fail(error);
            }
        }

        return transcript.DrainUpdates();
    }

    public IReadOnlyList<CaptionUpdate> Finish()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (finished) return [];
        finished = true;
        try
        {
            if (Failure is null) SendTurns(segmenter.Finish());
            // The flag is written before SignalDrained so that whichever of this thread and the
            // reader sees no pending turns completes drained.
            Volatile.Write(ref finishRequested, 1);
            SignalDrained();
            if (Failure is null) drained.Task.WaitAsync(finishTimeout).GetAwaiter().GetResult();
        }
        catch (TimeoutException)
        {
            // The timeout is recorded as the failure; captions gathered so far are still returned
            // below.
            Fail(new TimeoutException("OpenAI did not finalize every speech turn within 30 seconds. Received captions are retained; unfinished captions remain drafts."));
        }
        catch (Exception error)
        {
            Fail(error);
        }
        finally
        {
            // The connection is stopped on every path, success or failure.
            StopConnection();
        }

        return transcript.DrainUpdates();
    }

    private void SendTurns(IReadOnlyList<TurnAudio> packets)
    {
        foreach (var packet in packets)
        {
            if (Failure is not null) return;
            if (encodingTurn is null)
            {
                encodingTurn = packet.TurnID;
                transcript.Begin(packet.TurnID, packet.StartSample);
                encoder = new();
                turnSamples = 0;
            }
            // Packets of one turn must arrive contiguously; a different id before the final packet
            // fails the session through the caller's catch.
            if (encodingTurn != packet.TurnID) throw new InvalidOperationException("Cloud audio turn ordering was interrupted.");

            turnSamples += packet.Samples.Length;
            Append(encoder!.Encode(packet.Samples));
            if (packet.IsFinal)
            {
                // Turns shorter than 1600 input samples are padded with silence before being
                // committed.
                if (turnSamples < 1600) Append(encoder.Encode(new float[1600 - turnSamples]));
                Append(encoder.Encode([], final: true));
                // The tracker learns of the commit before the commit message is sent, so a reply
                // read on the reader thread comes after it.
                transcript.Commit(packet.TurnID);
                Send(JsonSerializer.Serialize(new { type = "input_audio_buffer.commit" }));
                encoder = null;
                encodingTurn = null;
            }
        }
    }

    private void Append(byte[] pcm)
    {
        if (pcm.Length > 0)
            Send(JsonSerializer.Serialize(new { type = "input_audio_buffer.append", audio = Convert.ToBase64String(pcm) }));
    }

    private void Send(string json)
    {
        // Each send is limited to operationTimeout and is cancelled when StopConnection cancels
        // lifetime; the caller blocks until the send completes.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        cancellation.CancelAfter(operationTimeout);
        connection!.SendAsync(json, cancellation.Token).GetAwaiter().GetResult();
    }

    private async Task ReceiveAsync()
    {
        try
        {
            await foreach (var message in connection!.ReceiveAllAsync(lifetime.Token).ConfigureAwait(false))
            {
                // Messages still arriving after cancellation are ignored.
                if (lifetime.IsCancellationRequested) break;
                using var document = JsonDocument.Parse(message);
                var root = document.RootElement;
                var type = root.GetProperty("type").GetString() ?? "";
                if (type == "session.updated")
                {
                    ValidateSession(root.GetProperty("session"));
                    ready.TrySetResult();
                    continue;
                }
                // An error event fails the whole session through the catch below.
                if (type == "error") throw new InvalidOperationException("OpenAI rejected the transcription request. Check the API key, account access, and selected language. Earlier captions are retained.");
                transcript.Receive(message);
                SignalDrained();
            }

            // The server closing the stream on its own counts as a failure; after StopConnection
            // it does not.
            if (!lifetime.IsCancellationRequested)
                Fail(new IOException("The OpenAI transcription connection ended before recording finished."));
        }
        catch (Exception error) when (!lifetime.IsCancellationRequested)
        {
            Fail(error);
        }
        catch (Exception) when (lifetime.IsCancellationRequested)
        {
        }
    }

    private static void ValidateSession(JsonElement session)
    {
        // A missing property makes GetProperty throw, which also fails the session.
        var input = session.GetProperty("audio").GetProperty("input");
        var format = input.GetProperty("format");
        // The reply must echo the model, the 24000 Hz PCM format and disabled server turn
        // detection, because turns are committed by this client.
        if (session.GetProperty("type").GetString() != "transcription"
            || input.GetProperty("transcription").GetProperty("model").GetString() != Model
            || format.GetProperty("type").GetString() != "audio/pcm"
            || format.GetProperty("rate").GetInt32() != 24000
            || input.GetProperty("turn_detection").ValueKind != JsonValueKind.Null)
            throw new InvalidDataException("OpenAI did not confirm the requested transcription model and client speech boundaries.");
    }

    private void SignalDrained()
    {
        if (Volatile.Read(ref finishRequested) != 0 && !transcript.HasPending) drained.TrySetResult();
    }

    private void Fail(Exception error)
    {
        // Only the first error is kept; later ones are dropped.
        Interlocked.CompareExchange(ref failure, error, null);
        ready.TrySetException(error);
        drained.TrySetResult();
    }

    internal static string NormalizeLanguage(string language)
    {
        language = language.Trim().ToLowerInvariant();
        if (language == "auto") return language;
        if (language is "zh-cn" or "zh-tw") return language;
        // Regional tags are reduced to the primary subtag: " EN-us " becomes "en", while "zh-cn"
        // and "zh-tw" stay whole; an empty string or "e" throws.
        var primary = language.Split('-')[0];
        if (primary.Length is < 2 or > 3 || !primary.All(character => character is >= 'a' and <= 'z'))
            throw new ArgumentException("Select an ISO language code or Auto for OpenAI transcription.", nameof(language));
        return primary;
    }

    internal static string BuildSessionUpdate(string language)
    {
        language = NormalizeLanguage(language);
        var transcription = new Dictionary<string, object> { ["model"] = Model, ["delay"] = "low" };
        // Languages are omitted for auto detection.
        if (language != "auto") transcription["languages"] = new[] { language };
        return JsonSerializer.Serialize(new
        {
            type = "session.update",
            session = new
            {
                type = "transcription",
                audio = new
                {
                    input = new
                    {
                        format = new { type = "audio/pcm", rate = 24000 },
                        transcription,
                        turn_detection = (object?)null
                    }
                }
            }
        });
    }

    private void StopConnection()
    {
        // Runs once even if Finish and Dispose both call it.
        if (Interlocked.Exchange(ref connectionStopped, 1) != 0) return;
        lifetime.Cancel();
        connection!.Dispose();
        // The reader gets five seconds to end; a wait error is recorded only if nothing failed
        // earlier.
        try { reader.WaitAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult(); }
        catch (Exception error) { if (Failure is null) Fail(error); }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        StopConnection();
        lifetime.Dispose();
    }
}
