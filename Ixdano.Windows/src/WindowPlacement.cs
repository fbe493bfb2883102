/*
 * Keeps a window inside the work area the first time it is shown: a resizable window is shrunk to
 * the work area, and every window is moved so that its top-left corner and as much of it as fits
 * stay on screen.
 */
using System.Windows;

namespace Ixdano.Windows;

internal static class WindowPlacement
{
    public static void FitOnFirstShow(Window window, bool resizable)
    {
        void Fit(object sender, RoutedEventArgs e)
        {
            window.Loaded -= Fit;
            var area = SystemParameters.WorkArea;
            var width = resizable ? Math.Min(window.ActualWidth, area.Width) : window.ActualWidth;
            var height = resizable ? Math.Min(window.ActualHeight, area.Height) : window.ActualHeight;
            if (width < window.ActualWidth) window.Width = width;
            if (height < window.ActualHeight) window.Height = height;
            window.Left = Math.Max(area.Left, Math.Min(window.Left, area.Right - width));
            window.Top = Math.Max(area.Top, Math.Min(window.Top, area.Bottom - height));
        }
        window.Loaded += Fit;
    }
}
