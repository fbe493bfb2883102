using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.IO;

namespace Ixdano.Windows;

/// <summary>
/// Owns the tray icon, the global hotkey and the window hook on the main window's handle; Dispose
/// undoes all three.
/// </summary>
internal sealed class DesktopIntegration : IDisposable
{
    private const int CallbackMessage = 0x8001;
    private const int HotkeyId = 0x534F;
    private readonly IntPtr _window;
    private readonly HwndSource _source;
    private readonly uint _taskbarCreated;
    private readonly uint _showMessage;
    private readonly Action _show;
    private readonly Action _toggleRecording;
    private readonly Func<ContextMenu> _menu;
    private NotifyIconData _icon;
    private bool _hotkey;
    private bool _disposed;

    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", CharSet = CharSet.Unicode)]
    private static extern bool ShellNotifyIcon(uint message, ref NotifyIconData data);
    [DllImport("user32.dll", EntryPoint = "LoadImageW", CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadImage(IntPtr instance, string name, uint type, int width, int height, uint flags);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr icon);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string message);
    [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hwnd, int id);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam);

    public DesktopIntegration(Window window, Action show, Action toggleRecording, Func<ContextMenu> menu)
    {
        // The window must already have a handle, otherwise there is nothing to attach the tray
        // callback and hook to.
        _window = new WindowInteropHelper(window).Handle;
        _source = HwndSource.FromHwnd(_window)!;
        _show = show; _toggleRecording = toggleRecording; _menu = menu;
        // Explorer broadcasts this message when the taskbar is recreated; the icon is added again
        // when it arrives.
        _taskbarCreated = RegisterWindowMessage("TaskbarCreated");
        // A message registered under a fixed name, so another process can ask this one to show its
        // main window.
        _showMessage = RegisterWindowMessage("Ixdano.Windows.ShowMainWindow.v1");
        _icon = new NotifyIconData {
            Size = Marshal.SizeOf<NotifyIconData>(),
            Window = _window,
            Id = 1,
            Flags = 0x04 | 0x01 | 0x02, // TIP | MESSAGE | ICON
            Callback = CallbackMessage,
            Tooltip = "Ixdano · Ready",
            Icon = LoadImage(IntPtr.Zero, Path.Combine(AppContext.BaseDirectory, "Assets", "Ixdano.ico"), 1, 32, 32, 0x00000010),
            Info = "",
            InfoTitle = ""
        };
        // Fail before adding the icon so no empty tray entry is created.
        if (_icon.Icon == IntPtr.Zero) throw new InvalidOperationException("The Ixdano tray icon could not be loaded.");
        // The loaded icon handle is released here because Dispose will never run for a failed
        // constructor.
        if (!ShellNotifyIcon(0x0000, ref _icon)) { DestroyIcon(_icon.Icon); throw new InvalidOperationException("The Windows system tray is unavailable."); }
        _source.AddHook(WindowMessage);
    }

    public void UpdateStatus(string status)
    {
        // The tooltip buffer holds 128 characters including the terminator, so the text is cut to
        // 127; the 10 covers the "Ixdano · " prefix.
        _icon.Tooltip = ("Ixdano · " + status).Substring(0, Math.Min(127, status.Length + 10));
        ShellNotifyIcon(0x0001, ref _icon);
    }

    public void SetHotkey(bool enabled)
    {
        // Any earlier registration is dropped first, so calling this again never registers the
        // same id twice.
        if (_hotkey) { UnregisterHotKey(_window, HotkeyId); _hotkey = false; }
        if (!enabled) return;
        // MOD_ALT | MOD_CONTROL | MOD_NOREPEAT: Control+Alt+S.
        if (!RegisterHotKey(_window, HotkeyId, 0x0001 | 0x0002 | 0x4000, 0x53))
            throw new InvalidOperationException("Ctrl + Alt + S is already used by another application. The shortcut was not registered.");
        _hotkey = true;
    }

    public static void SetLaunchAtSignIn(bool enabled)
    {
        using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)!;
        // The path is quoted so spaces survive; --background is passed on each sign-in launch.
        if (enabled) run.SetValue("Ixdano", "\"" + (Environment.ProcessPath ?? throw new InvalidOperationException("The Ixdano executable could not be located.")) + "\" --background", RegistryValueKind.String);
        else run.DeleteValue("Ixdano", false);
    }

    private nint WindowMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // No return here, so the same message can still reach the checks below.
        if (message == _taskbarCreated) ShellNotifyIcon(0x0000, ref _icon);
        if (message == _showMessage) { _show(); handled = true; return IntPtr.Zero; }
        // 0x0312 is WM_HOTKEY; the id check ignores hotkeys registered under other ids.
        if (message == 0x0312 && wParam.ToInt32() == HotkeyId) { _toggleRecording(); handled = true; }
        if (message != CallbackMessage) return IntPtr.Zero;
        // The low word of lParam carries the mouse or keyboard event of the tray icon.
        var eventCode = (int)(lParam.ToInt64() & 0xffff);
        // 0x0203 is a left double-click.
        if (eventCode == 0x0203) _show();
        // 0x0205 is right button up and 0x007b is WM_CONTEXTMENU, raised when the menu is opened
        // from the keyboard.
        if (eventCode is 0x007b or 0x0205)
        {
            // The window is brought forward first so the menu closes when the user clicks
            // elsewhere.
            SetForegroundWindow(_window);
            var menu = _menu();
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            // A null message is posted after closing so the menu does not reappear when the tray
            // is used next.
            menu.Closed += (_, _) => PostMessage(_window, 0, IntPtr.Zero, IntPtr.Zero);
            menu.IsOpen = true;
        }
        handled = true;
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Unregistering first stops hotkey messages from arriving while the hook is being removed.
        if (_hotkey) UnregisterHotKey(_window, HotkeyId);
        ShellNotifyIcon(0x0002, ref _icon);
        DestroyIcon(_icon.Icon);
        _source.RemoveHook(WindowMessage);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public int Size; public IntPtr Window; public uint Id, Flags, Callback; public IntPtr Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string? Tooltip;
        public uint State, StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string? Info;
        public uint Timeout;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string? InfoTitle;
        public uint InfoFlags; public Guid GuidItem; public IntPtr BalloonIcon;
    }
}
