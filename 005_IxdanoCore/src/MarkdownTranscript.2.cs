using System.Globalization;
using System.Text;

namespace Ixdano.Core;

public static class MarkdownTranscript
{
    /// <summary>
    /// Renders a recording as Markdown; blank captions are skipped and not counted in the segment
    /// total.
    /// </summary>
    public static string Generate(RecordingResult recording)
    {
        ArgumentNullException.ThrowIfNull(recording);

        var captions = recording.Captions
            .Where(static c => !string.IsNullOrWhiteSpace(c.Text))
            .ToArray();
        var duration = recording.EndedAt - recording.StartedAt;
        // A clock that moved backwards would give a negative span, which is shown as zero.
        if (duration < TimeSpan.Zero)
        {
            duration = TimeSpan.Zero;
        }

        var markdown = new StringBuilder("# Meeting Transcription\n\n");
        markdown.Append("**Date:** ").Append(recording.StartedAt.ToString(
            "MMMM d, yyyy 'at' HH:mm zzz", CultureInfo.InvariantCulture)).Append("\n\n");
        markdown.Append("**Duration:** ").Append(FormatDuration(duration)).Append("\n\n");
        markdown.Append("**Total segments:** ").Append(captions.Length.ToString(
            CultureInfo.InvariantCulture)).Append("\n\n---\n\n");

        foreach (var caption in captions)
        {
            // Each timestamp is wall-clock time, start plus offset, so 09:58:30 plus 00:03:05
            // prints 10:01:35.
            markdown.Append("**").Append((recording.StartedAt + caption.Offset).ToString(
                "HH:mm:ss", CultureInfo.InvariantCulture));
            if (!string.IsNullOrWhiteSpace(caption.Speaker))
            {
                markdown.Append(" — ").Append(caption.Speaker);
            }
            markdown.Append("**  \n");
            // Normalizes CR and CRLF to LF so every line of a multi-line caption gets its own
            // quote prefix.
            var original = caption.Text.Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace('\r', '\n');
            // Prefer the newest translation for this exact utterance; the source-text
            // check skips translations made for another text under the same turn id.
            var translation = recording.Translations?.LastOrDefault(t =>
                t.TurnId == caption.TurnId && t.SourceText == caption.Text);
            // A translation identical to the original apart from surrounding whitespace is not
            // repeated.
            if (translation is not null && !string.IsNullOrWhiteSpace(translation.Text) &&
                translation.Text.Trim() != caption.Text.Trim())
            {
                // Source-dominant Markdown: the recognized utterance is the
                // primary line and its translation is a concise secondary (readable in any
                // renderer/editor, no HTML required).
                markdown.Append("> ").Append(original.Replace(
                    "\n", "\n> ", StringComparison.Ordinal)).Append("\n\n");
                markdown.Append(translation.Text
                    .Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n'))
                    .Append("\n\n");
            }
            else
            {
                markdown.Append(original).Append("\n\n");
            }
        }

        markdown.Append("---\n\n*Transcribed by Ixdano*\n");
        return markdown.ToString();
    }

    /// <summary>
    /// Writes the Markdown beside any existing transcripts and returns the path actually used.
    /// </summary>
    public static async Task<string> SaveAsync(RecordingResult recording, string directory,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);

        var markdown = Generate(recording);
        // Rendering happens first so a cancelled save creates no file or directory.
        cancellationToken.ThrowIfCancellationRequested();
        directory = Path.GetFullPath(directory);
        Directory.CreateDirectory(directory);
        // Names sort by start time, for example transcript_2024-03-05_091500.md.
        var baseName = "transcript_" + recording.StartedAt.ToString("yyyy-MM-dd_HHmmss",
            CultureInfo.InvariantCulture);
        var destination = Path.Combine(directory, baseName + ".md");
        var bytes = Encoding.UTF8.GetBytes(markdown);

        FileStream? stream;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Create-new avoids a time-of-check window; on a name collision,
            // retry with a unique suffix.
            try
            {
                // CreateNew fails if the name is taken, so an existing transcript is never
                // overwritten.
                stream = new FileStream(destination, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, bufferSize: 4096, FileOptions.Asynchronous);
                break;
            }
            catch (IOException) when (File.Exists(destination) || Directory.Exists(destination))
            {
                destination = Path.Combine(directory, baseName + "_" + Guid.NewGuid().ToString(
                    "N") + ".md");
            }
        }

        // Set only after the full write and flush, so a cancelled or failed write deletes the
        // partial file.
        var complete = false;
        try
        {
            await using (stream)
            {
                await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            complete = true;
            return destination;
        }
        finally
        {
            if (!complete)
            {
                File.Delete(destination);
            }
        }
    }

    /// <summary>
    /// Whole seconds only: 3725 seconds gives 1h 2m 5s, 125 gives 2m 5s, 45 gives 45s.
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        var seconds = (long)duration.TotalSeconds;
        if (seconds < 3600)
        {
            return seconds < 60 ? $"{seconds}s" : $"{seconds / 60}m {seconds % 60}s";
        }
        return $"{seconds / 3600}h {(seconds % 3600) / 60}m {seconds % 60}s";
    }
}
