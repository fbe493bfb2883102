using Ixdano.Core;

namespace Ixdano.Services;

/// <summary>
/// Compared by value across all five fields; Error defaults to null.
/// </summary>
public sealed partial record TranslationUpdate;
