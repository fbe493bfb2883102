/*
 * Declares four states a translation can be in, from updating to skipped.
 */
namespace Ixdano.Services;

public enum TranslationStatus
{
    Updating,
    Ready,
    Failed,
    Skipped
}
