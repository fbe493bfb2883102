/*
 * Keeps the caption window alive by turning every close into a hide request. The Hide button and
 * the Closing handler both raise HideRequested, and subscribers do the actual hiding. Only
 * CloseForShutdown lets a real close through. The constructor centres the window horizontally near
 * the bottom of the work area.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace Ixdano.Windows;

/// <summary>The floating caption window. Dragging the header moves the window; closing it hides it
/// unless the app is shutting down.</summary>
public partial class CaptionWindow : Window
{
    public event Action? HideRequested;

    /// <summary>True once the user explicitly quits: the window really closes instead of hiding.</summary>
    private bool _allowClose;

    public CaptionWindow()
    {
        InitializeComponent();
        WindowPlacement.FitOnFirstShow(this, true);
        var area = SystemParameters.WorkArea;
        // Math.Max keeps the left edge inside the work area. For example, width 760 in a 1920-wide
        // area gives area.Left + 580.
        Left = area.Left + Math.Max(0, (area.Width - Width) / 2);
        // With a work-area bottom of 1040 and Height 260, Top is 732.
        Top = area.Bottom - Height - 48;
    }

    public void ScrollToLatest() => CaptionScroll.ScrollToEnd();

    /// <summary>Closes the window during app shutdown.</summary>
    public void CloseForShutdown()
    {
        // Must be set before Close, because Window_Closing reads it during that call.
        _allowClose = true;
        Close();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void Hide_Click(object sender, RoutedEventArgs e) => HideRequested?.Invoke();

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_allowClose) return;
        // Cancelling keeps the window object reusable after it is hidden.
        e.Cancel = true;
        HideRequested?.Invoke();
    }
}
