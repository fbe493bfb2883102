/*
 * Runs the offline speaker diarizer on real two-voice audio and on hand-made speaker segments, and
 * checks how it labels captions. Captured recording samples flow from SpeakerAudioSource into
 * Analyze, and the segments it returns go to AssignSpeakers. AssignSpeakers also takes the caption
 * list and the total recording length. The theory cases pin down when a caption gets one speaker,
 * several speakers or none.
 */
using Ixdano.Core;
using Ixdano.Native;
using Ixdano.Services;

namespace Ixdano.Tests.Native;

public sealed class SpeakerDiarizationTests
{
    /// <summary>
    /// Writes both model files into the test folder and builds a diarizer from their paths; each
    /// caller disposes the folder and the diarizer with using.
    /// </summary>
    private static OfflineSpeakerDiarizer Diarizer(NativeTestFolder folder)
    {
        File.WriteAllText(folder.File("segmentation.onnx"), "stand-in");
        File.WriteAllText(folder.File("embedding.onnx"), "stand-in");
        return new OfflineSpeakerDiarizer(folder.File("segmentation.onnx"), folder.File("embedding.onnx"));
    }

    [Fact]
    public async Task SpeakerLabelsNameEachVoiceOfTheRecording()
    {
        using var folder = new NativeTestFolder();
        // Wrapping the test audio in SpeakerAudioSource keeps a copy of every sample the session
        // consumes, so the same audio can be analysed once recognition ends.
        var speakerAudio = new SpeakerAudioSource(new NativeTestAudioSource(NativeTestFolder.TwoVoices()));
        await using var session = new RecordingSession(speakerAudio, new NemotronSpeechRecognizer(folder.WriteModel(), "en"));
        await session.StartAsync();
        var result = await session.Completion;

        // Taken only after Completion has been awaited, so the buffer holds the whole recording.
        var samples = speakerAudio.TakeSamples();
        using var diarizer = Diarizer(folder);
        // The recording length is derived at 16,000 samples per second; for example, 48,000
        // samples give 3 s.
        var labeled = OfflineSpeakerDiarizer.AssignSpeakers(
            result.Captions, diarizer.Analyze(samples), TimeSpan.FromSeconds(samples.Length / 16000.0));

        Assert.Equal(["Speaker 1", "Speaker 2"], labeled.Select(caption => caption.Speaker));
        // The labelled captions replace the originals through a record copy, and the Markdown
        // shows the speaker name on the heading line above the caption text.
        Assert.Contains("— Speaker 2**  \nword2", MarkdownTranscript.Generate(result with { Captions = labeled }));
    }

    [Theory]
    [InlineData(float.NaN)]
    [InlineData(float.PositiveInfinity)]
    [InlineData(1.5f)]
    public void AnalyzeRefusesSamplesOutsideNormalizedAudio(float sample)
    {
        using var folder = new NativeTestFolder();
        using var diarizer = Diarizer(folder);
        // One second of silence with a single bad value in the middle is enough for Analyze to
        // throw.
        var samples = new float[16000];
        samples[8000] = sample;

        Assert.Throws<ArgumentException>(() => diarizer.Analyze(samples));
    }

    /// <summary>
    /// One 2 s caption; speaker id 4 talks from 0 s to firstEnd, speaker id 1 from secondStart to
    /// secondEnd. Labels count speakers in order of first appearance.
    /// </summary>
    [Theory]
    [InlineData(1.0, 1.0, 1.5, "Multiple speakers")]
    [InlineData(1.0, 1.0, 1.14, "Speaker 1")]
    [InlineData(2.0, 1.7, 2.0, "Speaker 1")]
    [InlineData(0.1, 1.0, 2.0, "Speaker 2")]
    [InlineData(0.1, 1.9, 2.0, null)]
    public void CaptionTakesTheSpeakerWhoHoldsAtLeast015SecondsAnd15Percent(
        double firstEnd, double secondStart, double secondEnd, string? expected)
    {
        // The caption starts at zero, and the 2 s passed to AssignSpeakers sets its end.
        var caption = new CaptionUpdate(Guid.NewGuid(), TimeSpan.Zero, "hello", true);
        SpeakerSegment[] segments =
        [
            new(TimeSpan.Zero, TimeSpan.FromSeconds(firstEnd), 4),
            new(TimeSpan.FromSeconds(secondStart), TimeSpan.FromSeconds(secondEnd), 1)
        ];

        // Worked rows: 1.0 s against 0.5 s gives two qualifying speakers; 0.14 s falls under 0.15
        // s; 0.3 s beside a speaker holding all 2 s is still not enough; 0.1 s against 1.0 s
        // leaves id 1 as Speaker 2, because id 4 appeared first even though it gets no label; 0.1
        // s each leaves the caption unlabelled.
        var labeled = OfflineSpeakerDiarizer.AssignSpeakers([caption], segments, TimeSpan.FromSeconds(2));

        Assert.Equal(expected, Assert.Single(labeled).Speaker);
    }
}
