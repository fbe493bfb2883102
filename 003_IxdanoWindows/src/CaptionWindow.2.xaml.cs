using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Ixdano.Core;
using Ixdano.Services;

namespace Ixdano.Windows;

public partial class CaptionWindow : Window
{
    private bool _allowClose;
    public event Action? HideRequested;

    public CaptionWindow()
    {
        InitializeComponent();
        WindowPlacement.FitOnFirstShow(this, resizable: true);
        var area = SystemParameters.WorkArea;
        // Centres horizontally on the work area, clamped so a window wider than the area starts at
        // its left edge; it sits 48 pixels above the bottom.
        Left = area.Left + Math.Max(0, (area.Width - Width) / 2.0);
        Top = area.Bottom - Height - 48;
    }

    public void ScrollToLatest() => CaptionScroll.ScrollToEnd();

    public void CloseForShutdown()
    {
        _allowClose = true;
        Close();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void Hide_Click(object sender, RoutedEventArgs e) => HideRequested?.Invoke();

    /// <summary>
    /// Closing is turned into a hide request so the window survives; only CloseForShutdown lets a
    /// real close through.
    /// </summary>
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_allowClose) return;
        e.Cancel = true;
        HideRequested?.Invoke();
    }
}
