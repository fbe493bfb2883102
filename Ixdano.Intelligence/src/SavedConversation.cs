/*
 * Parses a saved markdown transcript into strictly validated evidence turns, and writes a new copy
 * with generated notes placed between its header and its transcript. Parse folds line endings,
 * matches the fixed header and removes any existing notes section. It then requires a known footer
 * and checks the row count against the header's declared total before it builds turns. The matched
 * header and the body after any notes are kept, so MarkdownWithNotes can rebuild the file around
 * fresh notes. SaveNotesAsync hands that result to Persistence, which creates the file exclusively
 * and deletes partial output on failure.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixdano.Intelligence;

public sealed class SavedConversation
{
    /// <summary>
    /// Anchored at the start of the normalised text. Group 1 is the declared segment count that
    /// Parse later compares with the number of rows it finds, and any change in labels or blank
    /// lines rejects the file.
    /// </summary>
    private static readonly Regex HeaderPattern = new(
        @"\A# Meeting Transcription\n\n\*\*Date:\*\* [^\n]+\n\n\*\*Duration:\*\* [^\n]+\n\n\*\*Total segments:\*\* ([0-9]+)\n\n---\n\n",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches one row heading per line: an HH:MM:SS stamp, an optional speaker after an em dash
    /// (group 2), an optional backtick-bracketed tag (group 3, not read here), and the two trailing
    /// spaces plus newline of a markdown line break. The stamp's shape is checked here and its
    /// range in Parse.
    /// </summary>
    private static readonly Regex RowPattern = new(
        @"(?m)^\*\*(\d{2}:\d{2}:\d{2})(?: — ([^\r\n]*?))?\*\*(?: `\[([^\]\r\n]+)\]`)?  \n",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Header text exactly as matched, with \n endings, reused verbatim as the start of any notes
    /// file.
    /// </summary>
    private readonly string header;
    /// <summary>
    /// Everything after the header and after any old notes section, footer included, so a rebuilt
    /// file keeps the original transcript rows and footer unchanged.
    /// </summary>
    private readonly string body;

    public string Path { get; }
    public string OriginalMarkdown { get; }
    public TranscriptEvidence Evidence { get; }
    public string? ExistingNotes { get; }

    private SavedConversation(
        string path,
        string markdown,
        string header,
        string body,
        TranscriptEvidence evidence,
        string? notes)
    {
        Path = path;
        OriginalMarkdown = markdown;
        this.header = header;
        this.body = body;
        Evidence = evidence;
        ExistingNotes = notes;
    }

    public static async Task<SavedConversation> LoadAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        // The stored Path is absolute, so notes files land beside the source even if the working
        // directory changes later.
        var fullPath = System.IO.Path.GetFullPath(path);
        var markdown = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
        return Parse(fullPath, markdown);
    }

    /// <summary>
    /// Runs a finished recording through the same markdown generator and parser, so in-memory and
    /// loaded transcripts give identical evidence and fingerprints.
    /// </summary>
    public static SavedConversation FromRecording(Core.RecordingResult recording, string path) =>
        Parse(System.IO.Path.GetFullPath(path), Core.MarkdownTranscript.Generate(recording));

    internal static SavedConversation Parse(string path, string markdown)
    {
        // CRLF is folded to LF so the patterns only need \n. A lone \r left after that means mixed
        // endings, and the file is rejected rather than guessed at.
        var text = markdown.Replace("\r\n", "\n", StringComparison.Ordinal);
        if (text.Contains('\r'))
        {
            throw new FormatException("The transcript has unsupported line endings.");
        }

        var headerMatch = HeaderPattern.Match(text);
        if (!headerMatch.Success)
        {
            throw new FormatException("This file is not a supported Ixdano transcript.");
        }

        var headerValue = headerMatch.Value;
        var remaining = text[headerValue.Length..];
        string? notes = null;
        // A previously saved notes file has its notes captured in ExistingNotes and skipped, so
        // parsing it yields the same rows as parsing the plain transcript.
        if (remaining.StartsWith("## Meeting Notes\n\n", StringComparison.Ordinal))
        {
            var transcriptMarker = remaining.IndexOf("---\n\n## Transcript\n\n", StringComparison.Ordinal);
            if (transcriptMarker < 0)
            {
                throw new FormatException("The saved notes have no original transcript section.");
            }

            notes = remaining[..transcriptMarker];
            remaining = remaining[(transcriptMarker + "---\n\n## Transcript\n\n".Length)..];
        }

        // Accepts either footer name, with or without a final newline, which gives four
        // candidates. A missing footer is treated as a truncated save.
        var footer = new[] { "Ixdano", "MeetingWhisper" }
            .SelectMany(name => new[] { $"---\n\n*Transcribed by {name}*\n", $"---\n\n*Transcribed by {name}*" })
            .FirstOrDefault(ending => remaining.EndsWith(ending, StringComparison.Ordinal));
        if (footer is null)
        {
            throw new FormatException("The transcript is incomplete.");
        }

        var transcriptBody = remaining[..^footer.Length];
        var matches = RowPattern.Matches(transcriptBody);
        var expected = int.Parse(headerMatch.Groups[1].Value, CultureInfo.InvariantCulture);
        // The three checks together show that nothing was lost or added. The row count must equal
        // the header's total, the first row must start at offset 0 so no stray text comes before
        // it, and a zero-row transcript must have an empty body. Example: the header says 3 but
        // only 2 headings match, so Parse throws.
        if (matches.Count != expected || (matches.Count > 0 && matches[0].Index != 0) || (matches.Count == 0 && transcriptBody.Length != 0))
        {
            throw new FormatException("Transcript segment count does not match its original speech.");
        }

        var turns = new List<TranscriptTurn>(matches.Count);
        for (var i = 0; i < matches.Count; i++)
        {
            var match = matches[i];
            // Rejects stamps such as 25:10:00 or 12:61:00, which the regex's \d{2} groups would
            // accept.
            if (!TimeOnly.TryParseExact(
                match.Groups[1].Value,
                "HH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out _))
            {
                throw new FormatException("The transcript contains an invalid timestamp.");
            }

            // A row's text runs up to the next heading or the end of the body. It must end with
            // the blank line that separates rows, and those two newlines are then stripped.
            var end = i + 1 < matches.Count ? matches[i + 1].Index : transcriptBody.Length;
            var value = transcriptBody[(match.Index + match.Length)..end];
            if (!value.EndsWith("\n\n", StringComparison.Ordinal))
            {
                throw new FormatException("A transcript row is incomplete.");
            }

            value = value[..^2];
            // For a translated row the evidence keeps only the quoted block with its "> " prefixes
            // removed, so "> Good morning\n\nBuenos días" becomes "Good morning". The block must
            // be followed by an empty separator line and non-blank original speech.
            if (value.StartsWith("> ", StringComparison.Ordinal))
            {
                // The translation payload is the contiguous quoted block that
                // starts the value, not everything that happens to be quoted.
                // The first non-blank line after it starts the original speech.
                var lines = value.Split('\n');
                var translationLines = lines.TakeWhile(line => line.StartsWith("> ", StringComparison.Ordinal)).ToArray();
                if (lines.Length <= translationLines.Length + 1
                    || lines[translationLines.Length] != ""
                    || string.IsNullOrWhiteSpace(string.Join('\n', lines.Skip(translationLines.Length + 1))))
                {
                    throw new FormatException("A translated row has no complete original speech and translation.");
                }

                value = string.Join('\n', translationLines.Select(line => line[2..]));
            }

            // Blank rows are dropped without using up an ID, so turn IDs have no gaps: rows 1,
            // blank and 3 become T1 and T2.
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            turns.Add(new TranscriptTurn($"T{turns.Count + 1}", match.Groups[1].Value, value, match.Groups[2].Success ? match.Groups[2].Value : null));
        }

        // The fingerprint input is a fixed prefix, the exact header and every turn's evidence
        // text. Notes tied to it therefore match only a transcript with the same header and the
        // same turn content.
        var evidenceText = string.Join("\n\n", turns.Select(turn => turn.EvidenceText));
        var evidence = new TranscriptEvidence(
            turns.AsReadOnly(),
            TranscriptEvidence.Digest("saved-transcript\n" + headerValue + "\n" + evidenceText));
        return new SavedConversation(path, markdown, headerValue, remaining, evidence, notes);
    }

    public string MarkdownWithNotes(MeetingNotes notes)
    {
        // Notes are accepted only when both their fingerprint and their segment count match this
        // transcript's evidence.
        if (notes.TranscriptFingerprint != Evidence.Fingerprint || notes.SegmentCount != Evidence.SegmentCount)
        {
            throw new InvalidOperationException("These notes belong to a different transcript.");
        }

        // Output order is header, notes banner and notes, the optional source list, then the
        // separator and heading that Parse searches for, then the kept body. Re-parsing the result
        // therefore finds the notes section and the original rows.
        var builder = new StringBuilder(header)
            .Append("## Meeting Notes\n\n")
            .Append("*Generated on device with Qwen3.5 4B. Review decisions, owners, and dates against the transcript.*\n\n")
            .Append(notes.Markdown)
            .Append("\n\n");
        if (notes.ContextSources.Count > 0)
        {
            builder.Append("### Context Sources\n\n");
            foreach (var match in notes.ContextSources)
            {
                // Brackets in the display path are backslash-escaped so they cannot close the link
                // text. The target is an absolute file URI inside angle brackets.
                builder.Append("- [")
                    .Append(match.RelativePath.Replace("[", "\\[", StringComparison.Ordinal).Replace("]", "\\]", StringComparison.Ordinal))
                    .Append("](<")
                    .Append(new Uri(System.IO.Path.GetFullPath(match.FilePath)).AbsoluteUri)
                    .Append(">)")
                    .Append(match.IsPartial ? " (partial file)" : "")
                    .Append('\n');
            }
            builder.Append('\n');
        }

        builder.Append("---\n\n## Transcript\n\n").Append(body);
        // The rebuilt text uses \n internally and is converted back to CRLF only when the loaded
        // markdown contained CRLF, matching the source file.
        return OriginalMarkdown.Contains("\r\n", StringComparison.Ordinal)
            ? builder.ToString().Replace("\n", "\r\n", StringComparison.Ordinal)
            : builder.ToString();
    }

    public async Task<string> SaveNotesAsync(MeetingNotes notes, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(Path))
        {
            throw new InvalidOperationException("Save this recording's transcript before attaching notes.");
        }

        var directory = System.IO.Path.GetDirectoryName(Path)!;
        // A random hex suffix makes every save a new file, so talk.md gives talk_notes_ followed
        // by 32 hex digits and .md. Existing transcripts and earlier notes are never overwritten.
        var destination = System.IO.Path.Combine(
            directory,
            System.IO.Path.GetFileNameWithoutExtension(Path) + "_notes_" + Guid.NewGuid().ToString("N") + ".md");
        await Persistence.WriteNewAsync(destination, MarkdownWithNotes(notes), cancellationToken).ConfigureAwait(false);
        return destination;
    }
}

/// <summary>
/// Writes files so that a failed write never leaves partial content at the target path.
/// </summary>
internal static class Persistence
{
    public static async Task WriteNewAsync(string path, string text, CancellationToken cancellationToken)
    {
        // CreateNew throws if the file already exists. The stream is opened before the try block,
        // so that failure never reaches the delete in finally and cannot remove a file this call
        // did not create.
        var stream = new FileStream(
            path,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 4096,
            options: FileOptions.Asynchronous);
        var complete = false;
        try
        {
            await using (stream)
            {
                await stream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(text), cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            complete = true;
        }
        finally
        {
            // Any failure or cancellation after creation deletes the half-written file, so the
            // path either holds the full text or does not exist.
            if (!complete)
            {
                File.Delete(path);
            }
        }
    }

    public static async Task SaveJsonAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // Writes a uniquely named sibling temp file first and then moves it over the target, so
        // the target holds either the old JSON or the complete new JSON. The finally block removes
        // the temp file if the move never happened.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await WriteNewAsync(temporary, System.Text.Json.JsonSerializer.Serialize(value), cancellationToken).ConfigureAwait(false);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}
