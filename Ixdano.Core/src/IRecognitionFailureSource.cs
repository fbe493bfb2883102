/*
 * Recognizers implementing this expose, through a nullable Failure property, an exception
 * describing why a completed stream produced no utterances.
 */
namespace Ixdano.Core;

/// <summary>
/// Optional capability for recognizers that can diagnose a successful stream with zero
/// utterances. The failure identifies the retained container window that started but did
/// not finish, so diagnostics can distinguish "container never completed" from "model ran
/// but recognized nothing".
/// </summary>
public interface IRecognitionFailureSource
{
    Exception? Failure { get; }
}
