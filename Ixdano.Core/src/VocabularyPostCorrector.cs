/*
 * Rewrites misheard rare words in caption text into the user's own spellings. ParseTerms turns a
 * raw settings string into a capped list of terms. Apply turns those terms into targets and splits
 * the text into tokens with character offsets. At each position it tries windows of three, two and
 * then one token against every target, by exact key, by edit-distance similarity and by a phonetic
 * skeleton. Accepted matches are collected as non-overlapping character ranges and spliced in from
 * the end backwards. The only shared state is the static read-only word sets, so calls are
 * independent of each other.
 */
using System.Globalization;
using System.Text;

namespace Ixdano.Core;

/// <summary>
/// Deterministic, opt-in correction of rare words from Settings vocabulary.
///
/// This is exact and fuzzy matching over bounded candidate phrases. Sentence boundaries
/// (`,`, `.`, `!`, `?`, `:`, `;` and line breaks) clamp spans, so fuzzy phrase expansion cannot
/// cross a sentence boundary or mutate an unrelated neighbouring word.
/// </summary>
public static class VocabularyPostCorrector
{
    /// <summary>
    /// A vocabulary entry as typed, its accent-free lowercase key for exact and spelling
    /// comparison, and its phonetic skeleton, built once per Apply call.
    /// </summary>
    private sealed record Target(string Original, string Norm, string Phonetic);

    /// <summary>
    /// Offsets into the input text of a word's core, excluding surrounding punctuation, with its
    /// normalized key and whether a sentence-boundary mark follows the core within the same
    /// whitespace-delimited chunk, or a line break follows the chunk.
    /// </summary>
    private sealed record Token(int CoreStart, int CoreEnd, string Norm, bool HasTrailingSentencePunctuation);

    /// <summary>
    /// Very common French/English/German words that can coincidentally fuzzy-match longer
    /// unrelated vocabulary entries. This is a small guard for the one-token fuzzy path; the
    /// exact path still applies if a user deliberately asks for that spelling. It also prevents
    /// common transcribed names/words from being overwritten by a longer custom entry that
    /// merely shares some trigrams (for example “noel” becoming “Noah” or a phrase around it).
    /// </summary>
    private static readonly HashSet<string> Stopwords = new(StringComparer.Ordinal)
    {
        "the", "and", "for", "that", "this", "with", "from", "have", "were", "they", "them",
        "your", "about", "there", "their", "would", "could", "should", "which", "when", "what",
        "les", "des", "une", "pour", "avec", "dans", "mais", "comme", "plus", "tout", "vous",
        "nous", "sont", "cette", "elle", "alors", "donc", "sur", "par", "pas", "est",
        "der", "die", "das", "und", "mit", "von", "für", "nicht", "sind", "eine", "einem",
    };

    /// <summary>
    /// Everyday words that a single-token window never replaces, by exact or fuzzy match; windows
    /// of two or three tokens made only of these and stopwords are skipped too.
    /// </summary>
    private static readonly HashSet<string> ProtectedCommonWords = new(StringComparer.Ordinal)
    {
        "noel", "nous", "vous", "tout", "tous", "bien", "mais", "avec", "dans", "pour",
        "alors", "donc", "comme", "cette", "celui", "celle", "autres", "autre", "meme",
        "avant", "apres", "entre", "encore", "toujours", "jamais", "merci", "bonjour",
        "hello", "thanks", "please", "really", "actually", "maybe", "about", "other",
        "their", "there", "where", "which", "would", "could", "should", "people",
        "think", "going", "today", "tomorrow", "week", "month", "year", "time",
        "good", "great",
    };

    /// <summary>
    /// Short particles consulted only when a multi-word window begins with a stopword.
    /// </summary>
    private static readonly HashSet<string> ParticleWords = new(StringComparer.Ordinal)
    {
        "de", "du", "le", "la", "un", "a", "au", "en", "in", "on", "to", "do", "da",
        "di", "te", "se", "ce",
    };

    /// <summary>
    /// Normalize one comma/newline-separated Settings entry into 0-64 unique trimmed
    /// terms. Empty, 1-character or >80-character terms are ignored; the first accepted
    /// instance preserves user order and case.
    /// </summary>
    public static IReadOnlyList<string> ParseTerms(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return [];
        }

        var terms = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Semicolons and carriage returns also separate terms, besides commas and newlines.
        foreach (var part in raw.Split(['\r', '\n', ',', ';'], StringSplitOptions.RemoveEmptyEntries))
        {
            // Collapses any run of inner whitespace to one space, so "New   York" and "New York"
            // become the same term before the length test.
            var trimmed = string.Join(' ', part.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries)).Trim();
            if (trimmed.Length is < 2 or > 80)
            {
                continue;
            }
            // Duplicates are found ignoring case, so a later "new york" is dropped and the first
            // "New York" is kept.
            if (seen.Add(trimmed))
            {
                terms.Add(trimmed);
                if (terms.Count >= 64)
                {
                    break;
                }
            }
        }

        return terms;
    }

    /// <summary>
    /// Returns the text unchanged when it is blank, when no phrases are given, when no target
    /// survives filtering or when no window matches. Otherwise each matched window is replaced by
    /// the target's original spelling, and the text between windows, trailing punctuation included,
    /// stays as it was.
    /// </summary>
    public static string Apply(string? text, IReadOnlyList<string> customPhrases)
    {
        if (string.IsNullOrWhiteSpace(text) || customPhrases.Count == 0)
        {
            return text!;
        }

        // Targets keep the order of customPhrases, which decides ties between equally scored fuzzy
        // matches.
        var targets = new List<Target>();
        var seenTargets = new HashSet<string>(StringComparer.Ordinal);
        foreach (var phrase in customPhrases)
        {
            var original = phrase.Trim();
            var norm = NormalizeKey(original);
            // Normalize first so that duplicate spellings differing only by accents/case
            // (e.g. "Émilie" and "Emilie") collapse into one target instead of the second
            // silently overwriting the first in the exact-match dictionary lookup.
            if (norm.Length >= 4 && !Stopwords.Contains(norm) && seenTargets.Add(norm))
            {
                targets.Add(new Target(original, norm, PhoneticKey(original)));
            }
        }
        if (targets.Count == 0)
        {
            return text;
        }

        var tokens = Tokenize(text);
        if (tokens.Count == 0)
        {
            return text;
        }

        // Edits are appended in increasing, non-overlapping character order, because start only
        // moves forward past each accepted window.
        var edits = new List<(int Start, int End, string Replacement)>();
        for (var start = 0; start < tokens.Count; start++)
        {
            // Longest windows come first, so a name the recognizer split into pieces ("Emi lie")
            // is matched as one phrase before its parts are tried alone.
            for (var span = Math.Min(3, tokens.Count - start); span >= 1; span--)
            {
                var window = tokens.GetRange(start, span);
                if (!WindowIsEligible(window, span))
                {
                    continue;
                }
                // Token keys are joined without spaces, which matches how NormalizeKey drops
                // spaces from multi-word targets: "Emi lie" gives "emilie", the same key as
                // "Émilie".
                var phrase = string.Concat(window.Select(t => t.Norm));
                if (phrase.Length < 4 || (span == 1 && ProtectedCommonWords.Contains(phrase)))
                {
                    continue;
                }
                // Multi-word windows made only of common words are skipped; a single
                // common-word token is handled by the guard above.
                if (span > 1 && window.All(t => Stopwords.Contains(t.Norm) || ProtectedCommonWords.Contains(t.Norm)))
                {
                    continue;
                }
                // The slice runs from the first core start to the last core end, so it includes
                // the whitespace and inner punctuation between tokens; PhoneticKey strips those
                // again.
                var originalPhrase = text[window[0].CoreStart..window[^1].CoreEnd];
                var phoneticPhrase = PhoneticKey(originalPhrase);

                Target? best = null;
                var bestSimilarity = 0.0;
                foreach (var target in targets)
                {
                    // An exact key match ends the target search. It becomes an edit only when the
                    // visible spelling differs in accents, case or spacing; if the text already
                    // has the exact spelling, no edit is recorded for this window.
                    if (phrase == target.Norm)
                    {
                        if (originalPhrase != target.Original)
                        {
                            best = target;
                            bestSimilarity = 1;
                        }
                        break;
                    }
                    // Generic functional words/connectors must not be rewritten into an
                    // unrelated custom phrase.
                    if (span > 1 && Stopwords.Contains(window[0].Norm))
                    {
                        if (!ParticleWords.Contains(window[0].Norm) ||
                            target.Norm.Length == 0 ||
                            window[0].Norm.Length == 0 ||
                            target.Norm[0] != window[0].Norm[0])
                        {
                            continue;
                        }
                    }
                    // A trailing stopword likewise keeps a multi-word window from fuzzy matching.
                    if (span > 1 && Stopwords.Contains(window[^1].Norm))
                    {
                        continue;
                    }
                    // Example: "emili" (5 letters) against "emilie" (6) gives 5/6 ≈ 0.83 and
                    // passes. A 4-letter phrase against a 7-letter target gives 0.57 and is
                    // skipped before any edit distance is computed.
                    var lengthRatio = (double)Math.Min(phrase.Length, target.Norm.Length) /
                        Math.Max(phrase.Length, target.Norm.Length);
                    if (lengthRatio < 0.65)
                    {
                        continue;
                    }
                    var sim = Similarity(phrase, target.Norm);
                    var phoneticSimilarity = Similarity(phoneticPhrase, target.Phonetic);
                    // Takes the spelling score alone or a sound-weighted blend, whichever is
                    // higher. Example: "emili" against "emilie" has spelling 1 − 1/6 ≈ 0.83, and
                    // both phonetic keys are "amala", so the blend is 0.35·0.83 + 0.65·1 ≈ 0.94.
                    var eligibility = Math.Max(sim, (0.35 * sim) + (0.65 * phoneticSimilarity));
                    // Longer targets get a lower bar because one or two edits cost them less in
                    // the score; "emilie" (6 letters) needs 0.80.
                    var threshold = target.Norm.Length switch
                    {
                        >= 8 => 0.78,
                        >= 6 => 0.80,
                        _ => 0.84,
                    };
                    // “Cépété -> CPT” and “Neufteligne -> NafTeline” have strong sound
                    // evidence; bare “CPT ->Chekhov” still fails this branch.
                    var consonantSkeletonMatch = phoneticSimilarity >= 0.95 && sim >= 0.50;

                    // Clearing the threshold is not enough: the spelling score or the sound score
                    // must also reach 0.80 on its own, so a blend of two middling scores is
                    // rejected.
                    if ((eligibility >= threshold && (phoneticSimilarity >= 0.80 || sim >= 0.80)) ||
                        consonantSkeletonMatch)
                    {
                        // A skeleton match scores at least 0.92 so it outranks weaker accepted
                        // candidates; the "emili" case scores 0.94 either way.
                        var effective = consonantSkeletonMatch ? Math.Max(eligibility, 0.92) : eligibility;
                        // The strict comparison keeps the earliest target on a tie.
                        if (effective > bestSimilarity)
                        {
                            bestSimilarity = effective;
                            best = target;
                        }
                    }
                }

                if (best is not null)
                {
                    edits.Add((window[0].CoreStart, window[^1].CoreEnd, best.Original));
                    // Skips past the tokens the accepted window covered; the loop's own increment
                    // then moves to the next token, and the break stops shorter spans from being
                    // tried at this start.
                    start += span - 1;
                    break;
                }
            }
        }
        if (edits.Count == 0)
        {
            return text;
        }

        var result = new StringBuilder(text);
        // Splicing from the last edit backwards keeps the offsets of earlier edits valid even when
        // a replacement changes the text length.
        for (var i = edits.Count - 1; i >= 0; i--)
        {
            var (start, end, replacement) = edits[i];
            result.Remove(start, end - start);
            result.Insert(start, replacement);
        }
        return result.ToString();
    }

    /// <summary>
    /// A replacement window never crosses sentence/line boundaries. In the common case the
    /// current token itself is the terminal punctuation (`this.`), so retain `span == 1`.
    /// Otherwise a middle token with terminal punctuation makes the window ineligible; it
    /// never consumes the next sentence.
    /// </summary>
    private static bool WindowIsEligible(List<Token> window, int span)
    {
        // A single token is rejected only when it is a stopword; its own trailing punctuation does
        // not matter because the edit covers the core only.
        if (span == 1)
        {
            return !Stopwords.Contains(window[0].Norm);
        }
        // The last token is not checked, so in "neuf teligne." the window can still be replaced
        // and the period stays after the new spelling.
        for (var i = 0; i < window.Count - 1; i++)
        {
            if (window[i].HasTrailingSentencePunctuation)
            {
                return false;
            }
        }
        return true;
    }

    // Word characters and transparent punctuation form a token core. Sentence boundary
    // punctuation is represented as metadata attached to the preceding token; every other
    // inner symbol stays inside the core so edits remove the exact original spelling.
    private static List<Token> Tokenize(string text)
    {
        var result = new List<Token>();
        var index = 0;
        while (index < text.Length)
        {
            while (index < text.Length && char.IsWhiteSpace(text[index])) index++;
            if (index >= text.Length) break;
            // Each whitespace-delimited chunk is one candidate token.
            var tokenStart = index;
            while (index < text.Length && !char.IsWhiteSpace(text[index])) index++;
            var tokenEnd = index;
            // Non-letter, non-digit characters are trimmed from both ends of the core, so in
            // "(Émilie)," the core is "Émilie"; a chunk with no letter or digit, such as "--",
            // yields no token.
            var start = tokenStart;
            while (start < tokenEnd && !char.IsLetterOrDigit(text[start])) start++;
            var end = tokenEnd;
            while (end > start && !char.IsLetterOrDigit(text[end - 1])) end--;
            if (start < end)
            {
                var norm = NormalizeKey(text[start..end]);
                if (norm.Length > 0)
                {
                    // Punctuation is metadata on its token, not a separate empty token.
                    // This keeps window sizes and byte coalescing deterministic.
                    var hasBoundary = false;
                    // The characters after the core and the whitespace after the chunk are scanned,
                    // so the ")," in that example still sets the flag once the comma is reached,
                    // and a line break after the chunk sets it too.
                    for (var i = end; i < text.Length && (i < tokenEnd || char.IsWhiteSpace(text[i])); i++)
                    {
                        switch (text[i])
                        {
                            case ',':
                            case '.':
                            case ';':
                            case ':':
                            case '!':
                            case '?':
                            case '\n':
                                hasBoundary = true;
                                break;
                        }
                        if (hasBoundary) break;
                    }
                    result.Add(new Token(start, end, norm, hasBoundary));
                }
            }
        }
        return result;
    }

    internal static string NormalizeKey(string text)
    {
        // Decomposing to FormD splits an accented letter into a base letter plus a non-spacing
        // mark, which the loop then drops: "Émilie" becomes "emilie".
        var decomposed = text.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (var rune in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(rune) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }
            // Lowercase after removing common accents. Composed forms we keep (œ/æ) are
            // phonetic equivalents in French ASR spelling and must not be dropped as accents.
            var lower = char.ToLowerInvariant(rune);
            // Only letters and digits are kept, so spaces, hyphens and apostrophes vanish:
            // "Jean-Pierre" becomes "jeanpierre".
            if (char.IsLetterOrDigit(lower))
            {
                builder.Append(lower);
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// A coarse, language-soft phonetic skeleton for brand words. Digraphs are mapped before
    /// vowels; vowels are collapsed to one placeholder because ASR often changes them freely
    /// (“é/a/французский”) while preserving stress, length and consonant texture. This is
    /// intentionally a tie-breaker, not a substitute for conservative threshold tests.
    /// </summary>
    internal static string PhoneticKey(string text)
    {
        // Replacement order matters. œ and æ are expanded first so their vowels collapse later,
        // and two-letter groups run before the single-letter c→k, so "ch" becomes "s" rather than
        // "kh". Example: "Philippe" becomes "filippe".
        var key = NormalizeKey(text)
            .Replace("œ", "oe", StringComparison.Ordinal)
            .Replace("æ", "ae", StringComparison.Ordinal)
            .Replace("ph", "f", StringComparison.Ordinal)
            .Replace("gh", "g", StringComparison.Ordinal)
            .Replace("gn", "n", StringComparison.Ordinal)
            .Replace("sc", "s", StringComparison.Ordinal)
            .Replace("ck", "k", StringComparison.Ordinal)
            .Replace("qu", "k", StringComparison.Ordinal)
            .Replace("ch", "s", StringComparison.Ordinal)
            .Replace("sh", "s", StringComparison.Ordinal)
            .Replace("th", "t", StringComparison.Ordinal)
            .Replace('c', 'k')
            .Replace('q', 'k')
            .Replace('z', 's')
            .Replace('x', 's')
            .Replace('y', 'i')
            .Replace('w', 'v');

        var builder = new StringBuilder(key.Length);
        var previous = '\0';
        foreach (var rune in key)
        {
            // Continuing the example, every vowel becomes a and equal neighbours collapse, so
            // "filippe" yields "falapa".
            var mapped = rune is 'a' or 'e' or 'i' or 'o' or 'u' ? 'a' : rune;
            // Collapse repeated vowel placeholders and repeated adjacent consonants.
            // Speech engines often express the same stress as “tel/teille” or “ch/sh”.
            if (mapped == previous)
            {
                continue;
            }
            builder.Append(mapped);
            previous = mapped;
        }
        return builder.ToString();
    }

    private static double Similarity(string a, string b)
    {
        // An empty key scores zero, so a phrase whose phonetic key is empty never gains sound
        // evidence.
        if (a.Length == 0 || b.Length == 0)
        {
            return 0;
        }
        if (a == b) return 1;
        var distance = Levenshtein(a, b);
        // The score is one minus edits over the longer length: "kitten" against "sitting" needs 3
        // edits over 7 characters, about 0.57.
        return 1.0 - ((double)distance / Math.Max(a.Length, b.Length));
    }

    private static int Levenshtein(string a, string b)
    {
        // Keeps only two rows of the edit-distance table and swaps them after each character of a,
        // so memory grows with b's length only; after the final swap the finished row is in
        // previous.
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) previous[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
            }
            (previous, current) = (current, previous);
        }
        return previous[b.Length];
    }
}
