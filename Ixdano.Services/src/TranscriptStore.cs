/*
 * Reads Markdown meeting transcripts from .md files and writes copies of them with added notes.
 * ListAsync enumerates the directory's top-level files, parses each through ReadAsync and filters
 * by a case-insensitive query. ReadAsync decodes strict UTF-8 and uses Split to separate the fixed
 * header, the optional notes, the timestamped rows and the footer. It then rebuilds caption
 * updates and translations from the rows and checks their count against the header. SaveNotesAsync
 * runs Split on a loaded conversation's text and writes a new sibling file with the notes placed
 * before the transcript, leaving the source untouched. The generated regexes fix the exact layout
 * that all of this parsing depends on.
 */
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Ixdano.Core;

namespace Ixdano.Services;

public sealed partial class TranscriptStore
{
    /// <summary>
    /// Separates a leading notes section from the transcript; Split accepts exactly one occurrence
    /// after notes, so SaveNotesAsync refuses notes containing it.
    /// </summary>
    private const string TranscriptDivider = "---\n\n## Transcript\n\n";
    /// <summary>
    /// Emits no BOM and throws on invalid bytes, so ReadAsync reports bad encoding instead of
    /// silently substituting replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private readonly string directory;

    public TranscriptStore(string directory) => this.directory = directory;

    public async Task<IReadOnlyList<SavedConversation>> ListAsync(
        string query = "", CancellationToken cancellationToken = default)
    {
        // A missing directory yields an empty list rather than an exception.
        if (!Directory.Exists(directory)) return [];
        var entries = new List<SavedConversation>();
        foreach (var path in Directory.EnumerateFiles(
            directory, "*.md", SearchOption.TopDirectoryOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Files failing with I/O, access or format errors are dropped from the list;
            // cancellation and other exceptions still propagate.
            try
            {
                var entry = await ReadAsync(path, cancellationToken);
                // A blank query matches every file; otherwise the query is searched in the full
                // text or the title, which is the file name without extension.
                if (string.IsNullOrWhiteSpace(query)
                    || entry.Markdown.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                    || entry.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase))
                {
                    entries.Add(entry);
                }
            }
            catch (Exception exception) when (exception is IOException
                or InvalidDataException or UnauthorizedAccessException)
            {
            }
        }

        return entries.OrderByDescending(entry => entry.StartedAt).ToArray();
    }

    public async Task<SavedConversation> ReadAsync(
        string path, CancellationToken cancellationToken = default)
    {
        // The full path is hashed into each segment id below, so relative and absolute spellings
        // of one file give the same ids.
        path = Path.GetFullPath(path);
        byte[] bytes;
        await using (var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read,
            4096, FileOptions.SequentialScan | FileOptions.Asynchronous))
        {
            // The 64 MiB cap also keeps the int cast below in range.
            if (stream.Length > 64L * 1024 * 1024)
                throw new InvalidDataException("This transcript is too large to open.");
            bytes = new byte[(int)stream.Length];
            await stream.ReadExactlyAsync(bytes, cancellationToken);
            // A file that grew during the read is rejected; one that shrank makes ReadExactlyAsync
            // throw EndOfStreamException, an IOException.
            if (stream.Length != bytes.Length)
                throw new InvalidDataException("This transcript changed while it was being read.");
        }
        string markdown;
        try { markdown = StrictUtf8.GetString(bytes); }
        catch (DecoderFallbackException exception) 
        { 
            throw new InvalidDataException(
                "This transcript is not valid UTF-8 text.", exception); 
        }

        var parts = Split(markdown);
        var date = RecordingDate(parts.Date, path);
        var matches = TurnHeading().Matches(parts.Rows);
        // Rows must start with a heading at offset zero, and the heading count must equal "Total
        // segments". With zero segments, the rows text must be empty. For example, a header saying
        // 3 with only two headings fails.
        if (matches.Count != parts.SegmentCount || (matches.Count > 0 ? matches[0].Index != 0 : parts.Rows.Length != 0))
            throw new InvalidDataException(
                "The transcript segment count does not match its original speech.");
        var updates = new List<CaptionUpdate>();
        var translations = new List<CaptionTranslation>();
        var last = TimeSpan.Zero;
        for (var index = 0; index < matches.Count; index++)
        {
            var match = matches[index];
            // A row body runs from the end of its heading to the next heading, or to the end of
            // the rows.
            var end = index + 1 < matches.Count
                ? matches[index + 1].Index : parts.Rows.Length;
            var body = parts.Rows[(match.Index + match.Length)..end];
            // Every row, including the last, must end with a blank line, which is stripped on the
            // next line.
            if (!body.EndsWith("\n\n", StringComparison.Ordinal))
                throw new InvalidDataException("A transcript row is incomplete.");
            var speech = body[..^2];
            string? translated = null;
            // A translated row is quoted original lines, a blank line, then the translation. For
            // example, "> Hola\n\nHello" gives speech "Hola" and translation "Hello".
            if (speech.StartsWith("> ", StringComparison.Ordinal))
            {
                var lines = speech.Split('\n');
                var quoted = lines.TakeWhile(
                    line => line.StartsWith("> ", StringComparison.Ordinal)).ToArray();
                if (lines.Length <= quoted.Length + 1 || lines[quoted.Length] != "" || string.IsNullOrWhiteSpace(
                    string.Join('\n', lines.Skip(quoted.Length + 1))))
                {
                    throw new InvalidDataException(
                        "A translated row has no complete original speech and translation.");
                }

                speech = string.Join('\n', quoted.Select(line => line[2..]));
                translated = string.Join('\n', lines.Skip(quoted.Length + 1));
            }

            // Headings hold wall-clock times, which are turned into offsets from the recording
            // start.
            if (!TimeOnly.TryParseExact(
                match.Groups[1].Value, "HH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var clock))
                throw new InvalidDataException("The transcript contains an invalid timestamp.");
            var offset = clock.ToTimeSpan() - date.TimeOfDay;
            // Whole days are added when an offset would be negative or would fall more than one
            // second before the previous row, which handles midnight crossings. For example, a
            // start at 23:59:50 and a row at 00:00:05 gives -23:59:45, then 15 s after one day is
            // added.
            while (offset < TimeSpan.Zero || offset + TimeSpan.FromSeconds(1) < last)
                offset += TimeSpan.FromDays(1);
            last = offset;
            // Blank-speech rows produce no update but still advance the index and the last offset.
            if (!string.IsNullOrWhiteSpace(speech))
            {
                // The id is the first 16 bytes of SHA-256 over path, NUL and row index. Rereading
                // the same file gives the same ids, while a moved or renamed file gets new ones.
                var id = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(path + "\0" + index))[..16]);
                // The backtick-bracketed label falls back to "unknown", and the dash-separated
                // label falls back to null.
                updates.Add(new(id, offset, speech, true,
                    match.Groups[3].Success ? match.Groups[3].Value : "unknown",
                    match.Groups[2].Success ? match.Groups[2].Value : null));
                if (translated is not null)
                {
                    // Each translation reuses its row's id, which ties it to the matching update.
                    translations.Add(new(
                        id, speech, translated, "unknown"));
                }
            }
        }

        // The duration is raised to at least the last row's offset.
        var duration = ParseDuration(parts.Duration, last);
        DateTimeOffset ended;
        try
        {
            // Adding a huge duration can pass the maximum DateTimeOffset, which throws
            // ArgumentOutOfRangeException.
            ended = date + duration;
        }
        catch (ArgumentOutOfRangeException exception)
        {
            throw new InvalidDataException("The transcript duration is out of range.", exception);
        }

        var result = new RecordingResult(
            date, ended,
            updates, null, translations);
        // The digest covers the raw bytes, so line endings or a BOM change it.
        var digest = Convert.ToHexStringLower(SHA256.HashData(bytes));
        return new(path, Path.GetFileNameWithoutExtension(path),
            date, result, markdown, digest, parts.Notes);
    }

    /// <summary>
    /// Returns the path of a newly created file; the original file is never modified.
    /// </summary>
    public async Task<string> SaveNotesAsync(
        SavedConversation original, string notesMarkdown,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentException.ThrowIfNullOrWhiteSpace(notesMarkdown);
        cancellationToken.ThrowIfCancellationRequested();
        var parts = Split(original.Markdown);
        // Normalize rejects lone carriage returns before any heading checks run.
        var notes = Normalize(notesMarkdown).Trim();
        if (notes.Contains(TranscriptDivider, StringComparison.Ordinal))
            throw new InvalidDataException("Notes must not include a second transcript section.");
        // A heading is added only when the notes do not already begin with one; a heading they
        // bring gets the blank line after it that Split expects.
        if (!notes.StartsWith("## Meeting Notes\n", StringComparison.Ordinal)
            && notes != "## Meeting Notes")
        {
            notes = "## Meeting Notes\n\n" + notes;
        }
        else if (!notes.StartsWith("## Meeting Notes\n\n", StringComparison.Ordinal))
        {
            notes = notes.Insert("## Meeting Notes".Length, "\n");
        }

        // Body ends at the footer, so any earlier notes, whether leading or trailing, are replaced
        // by the new ones.
        var combined = parts.Header + notes
            + "\n\n---\n\n## Transcript\n\n" + parts.Body;
        // CRLF endings are restored if the original used any.
        if (original.Markdown.Contains("\r\n", StringComparison.Ordinal))
            combined = combined.Replace("\n", "\r\n", StringComparison.Ordinal);
        // A random suffix plus FileMode.CreateNew means an existing file is never overwritten.
        var path = Path.Combine(
            Path.GetDirectoryName(original.Path)!,
            Path.GetFileNameWithoutExtension(original.Path)
            + "_notes_" + Guid.NewGuid().ToString("N") + ".md");
        // The stream is opened before the try, so a failed open deletes nothing.
        var stream = new FileStream(
            path, FileMode.CreateNew, FileAccess.Write,
            FileShare.None, 4096, FileOptions.Asynchronous);
        var complete = false;
        try
        {
            await using (stream)
            {
                // Encoding.UTF8.GetBytes writes no BOM.
                await stream.WriteAsync(
                    Encoding.UTF8.GetBytes(combined), cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }
            complete = true;
            return path;
        }
        finally
        {
            // A write or flush that fails or is cancelled removes the partial file.
            if (!complete) File.Delete(path);
        }
    }

    /// <summary>
    /// Returns the header text and the transcript text up to the footer end (Body) or footer start
    /// (Rows). It also returns the notes, the raw date and duration strings, and the segment count.
    /// </summary>
    private static Parts Split(string markdown)
    {
        // NumberStyles.None below accepts only digits; a count that overflows int is rejected as
        // unsupported.
        var text = Normalize(markdown).TrimStart('\uFEFF');
        var header = Header().Match(text);
        if (!header.Success
            || !int.TryParse(header.Groups[3].Value,
                NumberStyles.None, CultureInfo.InvariantCulture,
                out var segmentCount))
            throw new InvalidDataException("This is not a supported Ixdano transcript.");

        var rest = text[header.Length..];
        string? notes = null;
        if (rest.StartsWith("## Meeting Notes\n\n", StringComparison.Ordinal))
        {
            var split = rest.IndexOf(TranscriptDivider, StringComparison.Ordinal);
            if (split < 0 || rest.IndexOf(TranscriptDivider, split + TranscriptDivider.Length, StringComparison.Ordinal) >= 0)
                throw new InvalidDataException("The saved notes have no unambiguous original transcript section.");
            notes = rest[..split].TrimEnd();
            rest = rest[(split + TranscriptDivider.Length)..];
        }

        // Footers are tried from the last one back. The first footer followed by nothing, or by a
        // trailing notes section when there are no leading notes, ends the rows. Footer-like lines
        // inside rows therefore do not cut them short.
        foreach (Match match in Footer().Matches(rest).Reverse())
        {
            var after = rest[(match.Index + match.Length)..].Trim();
            if (after.Length == 0
                || (notes is null && after.StartsWith("## Meeting Notes\n", StringComparison.Ordinal)))
            {
                notes ??= after.Length > 0 ? after : null;
                return new(
                    header.Value,
                    rest[..(match.Index + match.Length)],
                    rest[..match.Index],
                    notes,
                    header.Groups[1].Value,
                    header.Groups[2].Value,
                    segmentCount);
            }
        }

        throw new InvalidDataException("The transcript is incomplete.");
    }

    private static string Normalize(string text)
    {
        // CRLF becomes LF; any remaining lone CR is rejected.
        var normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal);
        if (normalized.Contains('\r'))
            throw new InvalidDataException(
                "The transcript has unsupported line endings.");
        return normalized;
    }

    /// <summary>
    /// Tries the header date with " at " removed, first under the invariant culture and then the
    /// current culture. Next it tries a file name shaped transcript_yyyy-MM-dd_HHmmss, read as
    /// local time. The file's last write time is the final fallback.
    /// </summary>
    private static DateTimeOffset RecordingDate(string text, string path)
    {
        var normalized = text.Replace(" at ", " ", StringComparison.Ordinal);
        if (DateTimeOffset.TryParse(
            normalized, CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces, out var parsed)
            || DateTimeOffset.TryParse(
                normalized, CultureInfo.CurrentCulture,
                DateTimeStyles.AllowWhiteSpaces, out parsed))
        {
            return parsed;
        }
        var name = Path.GetFileNameWithoutExtension(path);
        if (name.StartsWith("transcript_", StringComparison.Ordinal)
            && name.Length >= 28
            && DateTime.TryParseExact(name.Substring(11, 17), "yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var fileDate))
            return new DateTimeOffset(fileDate);
        return new DateTimeOffset(File.GetLastWriteTime(path));
    }

    /// <summary>
    /// Hours and minutes are optional; seconds are required. For example, "1h 2m 3s" gives 3600 +
    /// 120 + 3 = 3723 seconds.
    /// </summary>
    private static TimeSpan ParseDuration(string text, TimeSpan last)
    {
        var match = Duration().Match(text);
        long Unit(int index) => match.Groups[index].Success
            ? long.Parse(match.Groups[index].Value, CultureInfo.InvariantCulture)
            : 0;
        if (!match.Success) throw new InvalidDataException("The transcript duration is invalid.");
        try
        {
            // The checked arithmetic, like long.Parse on overlong digits, turns oversized values
            // into an exception that is reported as InvalidDataException.
            var ticks = checked((Unit(1) * 3600 + Unit(2) * 60 + Unit(3)) * TimeSpan.TicksPerSecond);
            return TimeSpan.FromTicks(Math.Max(last.Ticks, ticks));
        }
        catch (Exception exception) when (exception is OverflowException or FormatException)
        {
            throw new InvalidDataException(
                "The transcript duration is out of range.", exception);
        }
    }

    private sealed record Parts(
        string Header, string Body, string Rows,
        string? Notes, string Date, string Duration, int SegmentCount);

    /// <summary>
    /// Groups hold the date, the duration and the segment count; the match also consumes the
    /// divider after the header.
    /// </summary>
    [GeneratedRegex(@"\A# Meeting Transcription\n\n\*\*Date:\*\* ([^\n]+)\n\n\*\*Duration:\*\* ([^\n]+)\n\n\*\*Total segments:\*\* ([0-9]+)\n\n---\n\n")]
    private static partial Regex Header();
    [GeneratedRegex(@"\A(?:(\d+)h )?(?:(\d+)m )?(\d+)s\z")]
    private static partial Regex Duration();
    /// <summary>
    /// A row heading is a bold HH:mm:ss with an optional " — label", then an optional
    /// backtick-bracketed tag, then two trailing spaces and a newline.
    /// </summary>
    [GeneratedRegex(@"^\*\*(\d{2}:\d{2}:\d{2})(?: — ([^\r\n]*?))?\*\*(?: `\[([^\]\r\n]+)\]`)?  \n", RegexOptions.Multiline)]
    private static partial Regex TurnHeading();
    /// <summary>
    /// Accepts either credit name. The footer must end the text or be followed by a newline.
    /// </summary>
    [GeneratedRegex(@"^---\n\n\*Transcribed by (?:Ixdano|MeetingWhisper)\*(?:\n|\z)", RegexOptions.Multiline)]
    private static partial Regex Footer();
}
