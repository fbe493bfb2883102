namespace Ixdano.Services;

using System.Threading.Channels;

using Ixdano.Core;

/// <summary>Translates each caption's latest committed text one at a time.</summary>
public sealed partial class CaptionTranslationQueue : IAsyncDisposable;
