/*
 * Defines the immutable records that carry context into a translation request.
 */
using System.Text.Json;

namespace Ixdano.Core;

/// <summary>
/// A completed caption turn paired with its English translation. Pairs form a rolling
/// window the next translation request uses as continuity context.
/// </summary>
public sealed record TranslationTurnPair(string Source, string Translated);

/// <summary>
/// Context sent with a translation request: recent turn pairs (for continuity), glossary
/// terms to keep as-is (proper names, jargon), and a short free-text domain description.
/// </summary>
public sealed record TranslationContext(
    IReadOnlyList<TranslationTurnPair> PreviousPairs,
    IReadOnlyList<string> GlossaryTerms,
    string DomainContext = "")
{
    /// <summary>
    /// A shared instance with no pairs, no terms and blank domain text, for which IsEmpty is true.
    /// </summary>
    public static TranslationContext Empty { get; } =
        new([], [], "");

    /// <summary>
    /// Whitespace-only domain text counts as empty, so such a context behaves like Empty.
    /// </summary>
    public bool IsEmpty =>
        PreviousPairs.Count == 0 &&
        GlossaryTerms.Count == 0 &&
        string.IsNullOrWhiteSpace(DomainContext);
}
