/*
 * Declares five categories that a model can be tagged with.
 */
namespace Ixdano.Services;

public enum ModelKind
{
    Speech,
    Translation,
    Notes,
    Runtime,
    Speakers
}
