/*
 * Renders a recording as Markdown and writes it to a uniquely named file. Generate builds a
 * header, one block per non-blank caption and a footer. SaveAsync calls it, claims a file name
 * with an exclusive create, and deletes the file again if writing does not finish.
 */
using System.Globalization;
using System.Text;

namespace Ixdano.Core;

public static partial class MarkdownTranscript
{
    public static string Generate(RecordingResult recording)
    {
        ArgumentNullException.ThrowIfNull(recording);
        // Blank captions are skipped and are left out of the segment count.
        var captions = recording.Captions.Where(static c => !string.IsNullOrWhiteSpace(c.Text)).ToArray();

        var sb = new StringBuilder("# Meeting Transcription\n\n");
        sb.Append("**Date:** ")
          .Append(recording.StartedAt.ToString("MMMM d, yyyy 'at' HH:mm zzz", CultureInfo.InvariantCulture))
          .Append("\n\n");
        sb.Append("**Duration:** ").Append(FormatDuration(recording.EndedAt - recording.StartedAt)).Append("\n\n");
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
}
