namespace Ixdano.Windows;

/// <summary>
/// Owns the tray icon, the global hotkey and the window hook on the main window's handle; Dispose
/// undoes all three.
/// </summary>
internal sealed partial class DesktopIntegration : IDisposable
{
}
