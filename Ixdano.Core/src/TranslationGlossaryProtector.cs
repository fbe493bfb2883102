/*
 * Protect replaces whole-word glossary matches with numbered placeholders and returns them with
 * the originals; Restore swaps them back in the translated text and returns null when any
 * placeholder is missing, so callers can retry without protection.
 */
using System.Text.RegularExpressions;

namespace Ixdano.Core;

/// <summary>
/// Swaps glossary terms for opaque placeholder tokens before a translation request, so a
/// small model can't translate/transliterate "protected" words like proper names.
/// <see cref="Restore"/> puts the original terms back afterward — and returns null if the
/// model dropped any placeholder, so the caller can fall back to an unprotected request.
/// </summary>
public static class TranslationGlossaryProtector
{
    public sealed record Replacement(string Placeholder, string Original);

    public sealed record ProtectedText(
        string Text,
        IReadOnlyList<Replacement> Replacements)
    {
        public bool HasProtections => Replacements.Count > 0;
    }

    public static ProtectedText Protect(string text, IReadOnlyList<string> glossaryTerms)
    {
        if (string.IsNullOrEmpty(text) || glossaryTerms.Count == 0)
        {
            return new ProtectedText(text, []);
        }
        // Terms shorter than four characters are dropped, and longest come first so a long term is
        // replaced before a shorter term inside it can split it.
        var orderedTerms = glossaryTerms
            .Select(term => term.Trim())
            .Where(term => term.Length >= 4)
            .OrderByDescending(term => term.Length)
            .ToArray();
        if (orderedTerms.Length == 0)
        {
            return new ProtectedText(text, []);
        }
        var protectedText = text;
        var replacements = new List<Replacement>();
        var seenTerms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var term in orderedTerms)
        {
            // Duplicates are skipped ignoring case.
            if (!seenTerms.Add(term))
            {
                continue;
            }
            // The lookarounds reject a letter or digit on either side, so "Rossi" matches in
            // "Rossi said" but not in "Rossini".
            var expression = new Regex(
                @"(?<![\p{L}\p{N}])" + Regex.Escape(term) + @"(?![\p{L}\p{N}])",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            if (!expression.IsMatch(protectedText))
            {
                continue;
            }
            // Indexed by replacements made, so the first is ZXQTERM0X.
            var placeholder = $"ZXQTERM{replacements.Count}X";
            // A term whose placeholder already appears in the text is skipped.
            if (protectedText.Contains(placeholder, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // The evaluator returns the placeholder literally, so no substitution syntax is
            // interpreted.
            protectedText = expression.Replace(protectedText, _ => placeholder);
            replacements.Add(new Replacement(placeholder, term));
            // At most twelve terms are protected per text.
            if (replacements.Count >= 12)
            {
                break;
            }
        }
        return new ProtectedText(protectedText, replacements);
    }

    /// <summary>
    /// Restores original terms. Returns null if any expected placeholder is missing from
    /// the translation (the model dropped it) — the caller should retry unprotected.
    /// </summary>
    public static string? Restore(string translated, ProtectedText protectedText)
    {
        if (!protectedText.HasProtections)
        {
            return translated;
        }
        var result = translated;
        foreach (var replacement in protectedText.Replacements)
        {
            // Case-insensitive because the model may change a placeholder's case.
            var expression = new Regex(
                Regex.Escape(replacement.Placeholder),
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            // The first missing placeholder fails the whole restore.
            if (!expression.IsMatch(result))
            {
                return null;
            }
            // Replaces every occurrence; the evaluator keeps a "$" in the original term literal.
            result = expression.Replace(result, _ => replacement.Original);
        }
        return result;
    }
}
