/*
 * Puts the app's icon in the Windows notification area, registers a global recording shortcut and
 * turns a per-user start-at-sign-in entry on or off. The constructor adds the icon and hooks the
 * window's message loop. From then on, WindowMessage turns tray clicks, the hotkey and two
 * registered messages into the show, toggle-recording and menu callbacks that the caller supplied.
 * One NotifyIconData value is kept and passed by reference to every shell call, so status updates
 * and re-adding the icon after the taskbar is rebuilt reuse the same icon handle and ID. Dispose
 * undoes all of this once.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Ixdano.Windows;

/// <summary>
/// Owns the tray icon, the global hotkey and the window hook on the main window's handle; Dispose
/// undoes all three.
/// </summary>
internal sealed partial class DesktopIntegration : IDisposable
{
    /// <summary>
    /// CallbackMessage lies in the WM_APP range, and the shell sends it to the window for icon
    /// mouse events. HotkeyId tags the hotkey in RegisterHotKey and UnregisterHotKey, and in the
    /// wParam of the hotkey message.
    /// </summary>
    private const int CallbackMessage = 0x8001,
        HotkeyId = 0x534F;

    /// <summary>
    /// Mirrors the shell's NOTIFYICONDATAW layout field for field. The order, types and fixed
    /// string lengths must stay as they are, because Size comes from Marshal.SizeOf and the shell
    /// reads the buffer by offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public int Size;
        public nint Window;
        public uint Id;
        public uint Flags;
        public uint Callback;
        public nint Icon;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Tooltip;

        public uint State;
        public uint StateMask;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Info;

        public uint Timeout;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string InfoTitle;

        public uint InfoFlags;
        public Guid GuidItem;
        public nint BalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(uint message, ref NotifyIconData data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(
        nint instance,
        string name,
        uint type,
        int width,
        int height,
        uint flags
    );

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string message);

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(
        nint hwnd,
        int id,
        uint modifiers,
        uint key
    );

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hwnd, int id);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hwnd, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    private readonly nint _window;
    private readonly HwndSource _source;
    private readonly uint _taskbarCreated;
    private readonly uint _showMessage;
    private readonly Action _show,
        _toggleRecording;
    private readonly Func<ContextMenu> _menu;
    /// <summary>
    /// Mutable copy that every Shell_NotifyIcon call takes by reference. The tray text changes by
    /// updating Tooltip here and sending the struct again.
    /// </summary>
    private NotifyIconData _icon;
    private bool _hotkey,
        _disposed;

    public DesktopIntegration(
        Window window,
        Action show,
        Action toggleRecording,
        Func<ContextMenu> menu
    )
    {
        // Precondition: the window already has a native handle. Before that, Handle is zero and
        // FromHwnd returns null, which the null-forgiving operator hides.
        _window = new WindowInteropHelper(window).Handle;
        _source = HwndSource.FromHwnd(_window)!;
        _show = show;
        _toggleRecording = toggleRecording;
        _menu = menu;
        // The taskbar broadcasts TaskbarCreated when it is rebuilt. The other registered message
        // lets any process that posts it bring this window forward.
        _taskbarCreated = RegisterWindowMessage("TaskbarCreated");
        _showMessage = RegisterWindowMessage(ShowMessageName);
        // Flags 7 marks Callback, Icon and Tooltip as valid fields. LoadImage reads the .ico from
        // the app's Assets folder as a 32×32 icon loaded from file.
        _icon = new()
        {
            Size = Marshal.SizeOf<NotifyIconData>(),
            Window = _window,
            Id = 1,
            Flags = 7,
            Callback = CallbackMessage,
            Tooltip = "Ixdano · Ready",
            Icon = LoadImage(
                0,
                Path.Combine(AppContext.BaseDirectory, "Assets", "Ixdano.ico"),
                1,
                32,
                32,
                0x10
            ),
            Info = "",
            InfoTitle = ""
        };
        if (_icon.Icon == 0)
        {
            throw new InvalidOperationException(
                "The Ixdano tray icon could not be loaded."
            );
        }
        // Adds the icon to the tray. If that fails, the loaded icon handle is released before
        // throwing, so a failed constructor leaves no icon handle behind.
        if (!Shell_NotifyIcon(0, ref _icon))
        {
            DestroyIcon(_icon.Icon);
            throw new InvalidOperationException(
                "The Windows system tray is unavailable."
            );
        }
        // Hooked last, so no message is handled before the icon exists.
        _source.AddHook(WindowMessage);
    }

    private const string ShowMessageName = "Ixdano.Windows.ShowMainWindow.v1";

    /// <summary>
    /// Called by a second launch: posts the show message to every top-level window, hidden ones
    /// included, so the running instance's hook brings its window forward, which this foreground
    /// process allows.
    /// </summary>
    public static void ShowRunningInstance()
    {
        AllowSetForegroundWindow(-1);
        PostMessage(0xffff, RegisterWindowMessage(ShowMessageName), 0, 0);
    }

    public void UpdateStatus(string status)
    {
        // Caps the tooltip at 127 characters so it fits the 128-character field with its
        // terminator, then sends a modify to the shell.
        _icon.Tooltip =
            ("Ixdano · " + status)[
                ..Math.Min(
                    127,
                    status.Length + 9
                )
            ];
        Shell_NotifyIcon(1, ref _icon);
    }

    public void SetHotkey(bool enabled)
    {
        // Any existing registration is always dropped first, so calling with true twice does not
        // fail against its own earlier registration.
        if (_hotkey)
        {
            UnregisterHotKey(_window, HotkeyId);
            _hotkey = false;
        }
        if (!enabled)
        {
            return;
        }
        // The error names the combination as Ctrl + Alt + S. When another process already holds
        // it, registration fails and _hotkey stays false.
        if (!RegisterHotKey(_window, HotkeyId, 0x4003, 0x53))
        {
            throw new InvalidOperationException(
                "Ctrl + Alt + S is already used by another application. The shortcut was not registered."
            );
        }
        _hotkey = true;
    }

    public static void SetLaunchAtSignIn(bool enabled)
    {
        // Writes under the current user's Run key. The command quotes the executable path so
        // spaces survive, and adds --background. Removal passes false, so a missing value is not
        // an error.
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Run",
            true
        )!;
        if (enabled)
        {
            var executable =
                Environment.ProcessPath
                ?? throw new InvalidOperationException(
                    "The Ixdano executable could not be located."
                );
            key.SetValue("Ixdano", $"\"{executable}\" --background");
        }
        else
        {
            key.DeleteValue("Ixdano", false);
        }
    }

    private nint WindowMessage(
        nint hwnd,
        int message,
        nint wParam,
        nint lParam,
        ref bool handled
    )
    {
        // The taskbar was rebuilt, so the icon is added again from the kept data. The message is
        // not marked handled and falls through.
        if (message == _taskbarCreated)
        {
            Shell_NotifyIcon(0, ref _icon);
        }
        if (message == _showMessage)
        {
            _show();
            handled = true;
            return 0;
        }
        // A hotkey message carrying our ID toggles recording, then reaches the non-callback return
        // below.
        if (
            message == 0x0312
            && wParam.ToInt32() == HotkeyId
        )
        {
            _toggleRecording();
            handled = true;
        }
        if (message != CallbackMessage)
        {
            return 0;
        }
        // The low word of lParam holds the mouse message. A double-click shows the window; a
        // right-button release or the context-menu message opens the menu at the pointer.
        var mouse = (int)(lParam.ToInt64() & 0xffff);
        if (mouse == 0x0203)
        {
            _show();
        }
        if (mouse is 0x7b or 0x0205)
        {
            // The window is brought forward first so the popup can take focus and close when the
            // user clicks elsewhere. An empty message is posted to the window when the menu
            // closes.
            SetForegroundWindow(_window);
            var menu = _menu();
            menu.Placement =
                System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.Closed += (_, _) => PostMessage(_window, 0, 0, 0);
            menu.IsOpen = true;
        }
        // Every tray callback is marked handled, including mouse events that trigger nothing.
        handled = true;
        return 0;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // The flag is set first, so a second Dispose does nothing. The icon is removed from the
        // tray before its handle is destroyed, and the hook is removed last.
        _disposed = true;
        if (_hotkey)
        {
            UnregisterHotKey(_window, HotkeyId);
        }
        Shell_NotifyIcon(2, ref _icon);
        DestroyIcon(_icon.Icon);
        _source.RemoveHook(WindowMessage);
    }
}
