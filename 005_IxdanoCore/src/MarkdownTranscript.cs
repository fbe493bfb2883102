/*
 * Renders a recording as Markdown and writes it to a uniquely named file. Generate builds a
 * header, one block per non-blank caption and a footer. SaveAsync calls it, claims a file name
 * with an exclusive create, and deletes the file again if writing does not finish.
 */
using System.Globalization;
using System.Text;

namespace Ixdano.Core;

public static class MarkdownTranscript
{
    public static string Generate(RecordingResult recording)
    {
        ArgumentNullException.ThrowIfNull(recording);
        // Blank captions are skipped and are left out of the segment count.
        var captions = recording.Captions.Where(static c => !string.IsNullOrWhiteSpace(c.Text)).ToArray();
        var duration = recording.EndedAt - recording.StartedAt;
        // An end before the start is shown as 0s instead of a negative duration.
        if (duration < TimeSpan.Zero) duration = TimeSpan.Zero;

        var sb = new StringBuilder("# Meeting Transcription\n\n");
        sb.Append("**Date:** ")
          .Append(recording.StartedAt.ToString("MMMM d, yyyy 'at' HH:mm zzz", CultureInfo.InvariantCulture))
          .Append("\n\n");
        sb.Append("**Duration:** ").Append(FormatDuration(duration)).Append("\n\n");
        sb.Append("**Total segments:** ").Append(captions.Length.ToString(CultureInfo.InvariantCulture)).Append("\n\n");
        sb.Append("---\n\n");

        foreach (var caption in captions)
        {
            // Caption offsets are relative to StartedAt, so each timestamp is wall-clock time in
            // the start's UTC offset.
            sb.Append("**")
              .Append((recording.StartedAt + caption.Offset).ToString("HH:mm:ss", CultureInfo.InvariantCulture));
            if (!string.IsNullOrWhiteSpace(caption.Speaker))
            {
                sb.Append(" — ").Append(caption.Speaker);
            }

            sb.Append("**  \n");
            var source = caption.Text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
            // Matching on SourceText as well as turn ignores translations made for an earlier
            // hypothesis; the last match wins.
            var translation = recording.Translations?.LastOrDefault(t =>
                t.TurnId == caption.TurnId && t.SourceText == caption.Text);
            // A translation that equals the caption apart from surrounding whitespace is treated
            // as absent.
            if (translation is not null && !string.IsNullOrWhiteSpace(translation.Text) &&
                translation.Text.Trim() != caption.Text.Trim())
            {
                // Prefixing every line keeps multi-line source text inside the quote.
                sb.Append("> ").Append(source.Replace("\n", "\n> ", StringComparison.Ordinal)).Append("\n\n");
                sb.Append(translation.Text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n')).Append("\n\n");
            }
            else
            {
                sb.Append(source).Append("\n\n");
            }
        }

        sb.Append("---\n\n");
        sb.Append("*Transcribed by Ixdano*\n");
        return sb.ToString();
    }

    public static async Task<string> SaveAsync(RecordingResult recording, string directory,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        var markdown = Generate(recording);
        // Checked after rendering, so a cancelled save creates no directory or file.
        cancellationToken.ThrowIfCancellationRequested();

        directory = Path.GetFullPath(directory);
        Directory.CreateDirectory(directory);
        // Use a timestamp plus an atomic exclusive create. Existence checks are
        // not sufficient because two completing recordings can pass the same
        // check and separately open the same second-level filename.
        var baseName = $"transcript_{recording.StartedAt.ToString("yyyy-MM-dd_HHmmss",
            CultureInfo.InvariantCulture)}";
        var destination = Path.Combine(directory, baseName + ".md");
        FileStream stream;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // CreateNew fails if the name exists, so an earlier transcript is never
                // overwritten.
                stream = new FileStream(destination, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, bufferSize: 4096, FileOptions.Asynchronous);
                break;
            }
            catch (IOException) when (File.Exists(destination) || Directory.Exists(destination))
            {
                // Another save already holds this name. Preserve its artifact
                // and retry with a unique suffix.
                destination = Path.Combine(directory, $"{baseName}_{Guid.NewGuid():N}.md");
            }
        }

        var complete = false;
        try
        {
            // The stream is disposed before the finally block runs, so the delete is not blocked
            // by this handle.
            await using (stream)
            {
                await stream.WriteAsync(Encoding.UTF8.GetBytes(markdown), cancellationToken)
                    .ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            complete = true;
            return destination;
        }
        finally
        {
            // Cancellation, disk, permission, or encoder faults must not leave a
            // valid-looking empty/partial transcript as a committed artifact.
            if (!complete) File.Delete(destination);
        }
    }

    private static string FormatDuration(TimeSpan duration)
    {
        // Fractions of a second are truncated. Example: 3725.9 seconds gives 1h 2m 5s, and 59.9
        // gives 59s.
        var totalSeconds = (long)duration.TotalSeconds;
        if (totalSeconds < 3600)
        {
            return totalSeconds < 60
                ? $"{totalSeconds}s"
                : $"{totalSeconds / 60}m {totalSeconds % 60}s";
        }

        return $"{totalSeconds / 3600}h {totalSeconds % 3600 / 60}m {totalSeconds % 60}s";
    }
}
