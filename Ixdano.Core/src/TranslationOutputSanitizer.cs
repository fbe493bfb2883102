/*
 * Clean trims the model output, strips known leading labels, and removes stray quote marks only
 * when the source text contains no quote characters.
 */
namespace Ixdano.Core;

/// <summary>
/// Removes structural noise a local model sometimes adds around an otherwise good
/// translation: a leading label, or wrapping quotes the source utterance had none of.
/// </summary>
public static class TranslationOutputSanitizer
{
    private static readonly string[] LabelPrefixes =
        ["Translation:", "English translation:", "Translated text:"];

    private static readonly HashSet<char> QuoteChars =
        ['"', '“', '”', '«', '»'];

    public static string Clean(string? translated, string? source)
    {
        var cleaned = (translated ?? "").Trim();
        if (cleaned.Length == 0)
        {
            return "";
        }
        // Labels are checked in array order on the already-stripped text, so "Translation:
        // Translated text: Hi" becomes "Hi".
        foreach (var label in LabelPrefixes)
        {
            if (!cleaned.StartsWith(label, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var stripped = cleaned[label.Length..].Trim();
            // A label with nothing after it is kept, so cleaning never empties a label-only
            // output.
            if (stripped.Length > 0)
            {
                cleaned = stripped;
            }
        }
        // Quotes in the source mean quotes in the output may be genuine, so they are then left
        // untouched.
        var sourceHasQuotes = (source ?? "").Trim().Any(QuoteChars.Contains);
        if (!sourceHasQuotes)
        {
            // Removes one wrapping pair: "“Hello”" becomes "Hello".
            if (cleaned.Length >= 2 &&
                QuoteChars.Contains(cleaned[0]) &&
                QuoteChars.Contains(cleaned[^1]))
            {
                cleaned = cleaned[1..^1].Trim();
            }
            // A single remaining quote is dropped only at the end or, failing that, the start; one
            // in the middle stays.
            if (cleaned.Count(QuoteChars.Contains) == 1)
            {
                if (QuoteChars.Contains(cleaned[^1]))
                {
                    cleaned = cleaned[..^1].Trim();
                }
                else if (QuoteChars.Contains(cleaned[0]))
                {
                    cleaned = cleaned[1..].Trim();
                }
            }
        }
        return cleaned;
    }
}
