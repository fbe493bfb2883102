/*
 * Renders a recording to Markdown and writes it as a new UTF-8 file whose name comes from the
 * start time. On a name collision it picks a unique name, and it deletes the file it created if
 * writing fails. FormatDuration renders a span as hours, minutes and seconds.
 */
using System.Globalization;
using System.Text;

namespace Ixdano.Core;

public static partial class MarkdownTranscript
{
    public static async Task<string> SaveAsync(RecordingResult recording, string directory,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);

        var markdown = Generate(recording);
        cancellationToken.ThrowIfCancellationRequested();
        directory = Path.GetFullPath(directory);
        Directory.CreateDirectory(directory);
        // A fixed, culture-invariant stamp keeps names the same on every locale, so names sort in
        // start order.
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

        // If the write or flush throws or is cancelled, complete stays false and the file this
        // call created is deleted, so no truncated transcript remains.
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
    /// Whole seconds only: 3725 seconds gives 1h 2m 5s, 125 gives 2m 5s, 45 gives 45s. A negative
    /// duration (an end before the start) is shown as 0s.
    /// </summary>
    public static string FormatDuration(TimeSpan duration)
    {
        // The cast truncates, so 59.9 seconds gives 59s.
        var seconds = Math.Max(0, (long)duration.TotalSeconds);
        if (seconds < 3600)
        {
            return seconds < 60 ? $"{seconds}s" : $"{seconds / 60}m {seconds % 60}s";
        }
        // Hours are not capped: 90000 seconds gives 25h 0m 0s.
        return $"{seconds / 3600}h {(seconds % 3600) / 60}m {seconds % 60}s";
    }
}
