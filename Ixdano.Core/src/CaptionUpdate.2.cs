namespace Ixdano.Core;

/// <summary>
/// One recognized turn; updates sharing a TurnId revise the same caption.
/// </summary>
public sealed partial record CaptionUpdate;
