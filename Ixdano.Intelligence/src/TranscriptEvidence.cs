/*
 * The finalized speech that notes are drawn from: numbered turns and a fingerprint that ties notes
 * to one transcript. FromRecording runs the recording through the saved-transcript parser, so a
 * recording and its saved file give the same evidence.
 */
using System.Security.Cryptography;
using System.Text;

namespace Ixdano.Intelligence;

public sealed record TranscriptEvidence(IReadOnlyList<TranscriptTurn> Turns, string Fingerprint)
{
    public int SegmentCount => Turns.Count;

    /// <summary>The turn texts, one per line, as searched for context matches.</summary>
    public string Text => string.Join("\n", Turns.Select(turn => turn.Text));

    public static string Digest(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    public static TranscriptEvidence FromRecording(Core.RecordingResult recording) =>
        SavedConversation.Parse(string.Empty, Core.MarkdownTranscript.Generate(recording)).Evidence;
}

/// <summary>
/// One turn of speech, cited by its Id ("T1") or by its Reference such as "[Host | 10:02:00]"; a
/// turn without a speaker label is referenced as "Speaker".
/// </summary>
public sealed record TranscriptTurn(string Id, string Time, string Text, string? Speaker)
{
    public string Reference => $"[{Speaker ?? "Speaker"} | {Time}]";

    public string EvidenceText => Reference + "\n" + Text;
}
