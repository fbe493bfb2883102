/*
 * Declares three packaging forms: single file, zip archive, or bzip2-compressed tar.
 */
namespace Ixdano.Services;

public enum ModelPackage
{
    File,
    Zip,
    TarBzip2
}
