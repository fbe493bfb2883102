/*
 * Carries a service error code with its message, and whether the failure counts as an
 * authoritative denial.
 */
namespace Ixdano.Licensing;

public sealed class LicenseServiceException : Exception
{
    public LicenseServiceException(string code, string message, bool isAuthoritativeDenial = false) : base(message) { Code = code; IsAuthoritativeDenial = isAuthoritativeDenial; }
    public string Code { get; }
    public bool IsAuthoritativeDenial { get; }
}
