/*
 * Reports wall time as Unix seconds with millisecond precision, and uptime in seconds from
 * GetTickCount64, which changing the system clock does not alter.
 */
using System.Runtime.InteropServices;

namespace Ixdano.Licensing;

/// <summary>Wall clock and monotonic tick count of the local system.</summary>
public sealed class WindowsLicenseClock : ILicenseClock
{
    [DllImport("kernel32.dll", EntryPoint = "GetTickCount64", ExactSpelling = true)]
    private static extern ulong GetTickCount64();

    public double WallSeconds => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
    public double ContinuousSeconds
    {
        get
        {
            // The kernel32 call exists only on Windows.
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
            return GetTickCount64() / 1000.0;
        }
    }
}
